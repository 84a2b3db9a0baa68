// Stand-in for the Ookii.Dialogs.Wpf package, which the NuGet registry here does not serve.
// It holds only the members frmSettings calls and hands the work to WPF's OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog { InitialDirectory = SelectedPath };
            if (UseDescriptionForTitle)
            {
                dialog.Title = Description;
            }

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
            }
            return result;
        }
    }
}
