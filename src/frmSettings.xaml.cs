/*
 * Backs the settings window. It keeps per-folder backup options, auto-close behaviour and Explorer
 * context-menu entries under the current user's registry, and it can download and launch a newer
 * installer. Each folder's options live under a subkey named by the SHA-256 hex of its path, so
 * every per-folder read or write first runs the path through GenerateRegistryKey. The combo box
 * selection decides which folder's subkey the subfolder checkbox and ignore-list handlers read and
 * write. Ignore entries are kept as one semicolon-joined string, and each edit rewrites it in full
 * from the list box.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Diagnostics;
using System.Threading.Tasks;

namespace qb2
{
    public partial class frmSettings : Window
    {
        private int checkVersionClickCount = 0;
        /// <summary>
        /// Executable path used in context-menu commands and icons. EnsureAllFoldersInRegistry may
        /// derive it before the constructor sets it from the main module, and the constructor's
        /// value then overwrites it.
        /// </summary>
        public string exePath;
        /// <summary>
        /// Plain-text file whose trimmed content must parse as a Version; GetOnlineVersionAsync
        /// reads it.
        /// </summary>
        private const string WinverUrl = "https://qbackupper.example/qb2/winver.txt";
        /// <summary>
        /// Zip package expected to hold a setup.exe at some depth; the update handler fetches it
        /// into the temp folder.
        /// </summary>
        private const string UpdateZipUrl = "https://qbackupper.example/qb2/qb2_setup.zip";
        /// <summary>
        /// Reports only whether the key can be opened under HKCU. Its values are not checked, so an
        /// entry without its command subkey still counts as present.
        /// </summary>
        private bool IsContextMenuEntryPresent(string registryPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                return key != null;
            }
        }
        /// <summary>
        /// Start folder for both folder pickers; it is replaced when a folder is passed on the
        /// command line.
        /// </summary>
        public string ActiveFolder = @"C:\";
        public frmSettings()
        {
            InitializeComponent();
            // Runs first so that the "All Folders" subkey exists before the combo box, checkbox
            // and ignore list are filled from the registry. On first run it also adds both
            // context-menu entries.
            EnsureAllFoldersInRegistry();

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program path, so the folder is the second argument after it. For
            // example, [exe, --background, C:\Data] sets ActiveFolder to C:\Data, while a single
            // argument leaves C:\ in place.
            if (args.Length > 2)
            {
                ActiveFolder = args[2];
            }

            PopulateComboBoxFromRegistry();
            UpdateCheckboxFromRegistry(@"All Folders");
            // Default entry shown in the list. LoadIgnoreListFromRegistry replaces the whole list
            // with the stored one whenever it reads the registry without an exception.
            lstIgnore.Items.Add("Folder: Qbackups");
            LoadIgnoreListFromRegistry(@"All Folders");

            Process currentProcess = Process.GetCurrentProcess();
            // MainModule can be null. In that case exePath keeps whatever
            // EnsureAllFoldersInRegistry derived, and the label turns red.
            if (currentProcess.MainModule != null)
            {
                exePath = currentProcess.MainModule.FileName;
                lblExePath.Content = "Using: " + exePath;
            }
            else
            {
                lblExePath.Content = "Executable path could not be determined.";
                lblExePath.Foreground = Brushes.Red;
            }

            cmbFolders.SelectedItem = @"All Folders";

            // Each checkbox mirrors whether its shell key exists under HKCU: the first is the menu
            // on a folder, the second the menu on a folder's background.
            chkContextFolder.IsChecked = IsContextMenuEntryPresent(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper");
            chkContext.IsChecked = IsContextMenuEntryPresent(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper");

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    // 10 means never close. It is the value used when the key or the value is
                    // absent.
                    int sliderValue = 10;
                    if (key != null)
                    {
                        // The cast expects a DWORD, as sldAutoClose_ValueChanged writes. A value
                        // of another kind throws and lands in the catch below before the slider is
                        // set.
                        sliderValue = (int)key.GetValue("AutoCloseSliderValue", 10);
                        // Stored as DWORD 1 or 0 by SaveCancelCloseIfErrors; any stored number
                        // other than 1 reads as unchecked.
                        chkCancelCloseIfErrors.IsChecked = (int)key.GetValue("CancelAutoCloseIfErrors", 0) == 1;
                    }

                    sldAutoClose.Value = sliderValue;
                    // Same mapping as sldAutoClose_ValueChanged: 0 is immediate, 1 to 9 are
                    // seconds, 10 is never. A stored value outside 0 to 10 leaves the label text
                    // unchanged.
                    if (sliderValue == 10)
                    {
                        lblAutoClose.Content = "Never Auto Close";
                    }
                    else if (sliderValue == 1)
                    {
                        lblAutoClose.Content = "Auto Close in 1 Second";
                    }
                    else if (sliderValue >= 2 && sliderValue <= 9)
                    {
                        lblAutoClose.Content = $"Auto Close in {sliderValue} Seconds";
                    }
                    else if (sliderValue == 0)
                    {
                        lblAutoClose.Content = "Auto Close Immediately";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading slider value from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            lblLocalVersion.Content = $"Local Version: {GetLocalVersion()}";
        }
        private void lblWebPage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address with the default browser rather
                // than trying to run it as a file.
                Process.Start(new ProcessStartInfo("https://qbackupper.example") { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open web page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates the "All Folders" subkey with defaults only when it is missing, so existing
        /// settings survive each start. The context-menu entries are added only in that same
        /// first-run branch.
        /// </summary>
        private void EnsureAllFoldersInRegistry()
        {
            try
            {
                string folderPath = "All Folders";
                string registryKey = GenerateRegistryKey(folderPath);
                string fullPath = $@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(fullPath))
                {
                    if (key == null)
                    {
                        using (RegistryKey newKey = Registry.CurrentUser.CreateSubKey(fullPath))
                        {
                            if (newKey != null)
                            {
                                newKey.SetValue("FolderPath", folderPath, RegistryValueKind.String);
                                // SetValue with a String kind stores the text "True", which
                                // UpdateCheckboxFromRegistry parses with bool.TryParse.
                                newKey.SetValue("IncludeSubFolders", true, RegistryValueKind.String);
                                // Entries in IgnoreList are joined by semicolons; the default
                                // holds just the backup-folder entry.
                                newKey.SetValue("IgnoreList", "Folder: Qbackups", RegistryValueKind.String);
                            }
                        }
                        // Derive exe path if missing (needed for context menu commands)
                        if (exePath == null)
                        {
                            // Tries each source in turn until one is non-null. The assembly
                            // locations can be empty in single-file deployments, and the
                            // whitespace check below catches that.
                            exePath = Environment.ProcessPath
                                      ?? Process.GetCurrentProcess().MainModule?.FileName
                                      ?? Assembly.GetEntryAssembly()?.Location
                                      ?? Assembly.GetExecutingAssembly().Location;
                        }
                        // Add context menu entries for all folders and current folder if exePath exists
                        if (!string.IsNullOrWhiteSpace(exePath))
                        {
                            // The shell replaces %1 with the clicked folder and %V with the folder
                            // whose background was clicked. Both the executable and the argument
                            // are quoted so paths with spaces stay whole.
                            AddContextMenuEntry(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper", "QBackup selected folder(s)", $"\"{exePath}\" --folder \"%1\"", 0);
                            AddContextMenuEntry(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper", "Qbackup this folder", $"\"{exePath}\" --background \"%V\"", 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error ensuring 'All Folders' in registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Leaves the box unchecked when the subkey is missing, the value is missing, or the value
        /// does not parse as a boolean; "True" checks it and "yes" does not. Registry value names
        /// ignore case, so "IncludeSubfolders" here and "IncludeSubFolders" elsewhere name the same
        /// value.
        /// </summary>
        private void UpdateCheckboxFromRegistry(string folderPath)
        {
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                {
                    if (key != null)
                    {
                        object checkBoxStatus = key.GetValue("IncludeSubfolders");
                        bool boolValue;
                        chkSubFolders.IsChecked = checkBoxStatus != null && bool.TryParse(checkBoxStatus.ToString(), out boolValue) && boolValue;
                    }
                    else
                    {
                        chkSubFolders.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error retrieving checkbox state from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Rebuilds the combo box from the FolderPath value of each subkey under Folders, skipping
        /// subkeys without one. When the Folders key itself is missing, the existing items stay
        /// untouched.
        /// </summary>
        private void PopulateComboBoxFromRegistry()
        {
            try
            {
                using (RegistryKey foldersKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper\Folders"))
                {
                    if (foldersKey != null)
                    {
                        cmbFolders.Items.Clear();
                        foreach (var subKeyName in foldersKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = foldersKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    string folderPath = subKey.GetValue("FolderPath") as string;
                                    if (!string.IsNullOrEmpty(folderPath))
                                    {
                                        cmbFolders.Items.Add(folderPath);
                                    }
                                }
                            }
                        }
                        cmbFolders.SelectedItem = "All Folders";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error populating ComboBox from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates or reopens a shell verb key under HKCU. The key's default value is the menu
        /// text, Icon points at the executable's icon number iconIndex, and the command subkey's
        /// default value is the command line. CreateSubKey opens an existing key, so a repeated
        /// call just rewrites the same values.
        /// </summary>
        private void AddContextMenuEntry(string registryPath, string menuName, string command, int iconIndex)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (key != null)
                    {
                        key.SetValue("", menuName);
                        key.SetValue("Icon", $@"{exePath},{iconIndex}");
                        using (RegistryKey commandKey = key.CreateSubKey("command"))
                        {
                            if (commandKey != null)
                            {
                                commandKey.SetValue("", command ?? "");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding context menu entry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Checks for the key in its own using block, then deletes it together with its command
        /// subkey. A missing key only produces an information message.
        /// </summary>
        private void RemoveContextMenuEntry(string registryPath)
        {
            try
            {
                bool keyExists;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    keyExists = key != null;
                }
                if (keyExists)
                {
                    Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);
                }
                else
                {
                    MessageBox.Show($"Registry key '{registryPath}' does not exist.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error removing context menu entry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The four checkbox handlers map onto the two shell keys. Checking rewrites an entry with
        /// the current exePath, and unchecking deletes that entry's whole key tree.
        /// </summary>
        private void chkContextFolder_Checked(object sender, RoutedEventArgs e)
        {
            AddContextMenuEntry(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper", "QBackup selected folder(s)", $"\"{exePath}\" --folder \"%1\"", 0);
        }
        private void chkContextFolder_Unchecked(object sender, RoutedEventArgs e)
        {
            RemoveContextMenuEntry(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper");
        }
        private void chkContext_Checked(object sender, RoutedEventArgs e)
        {
            AddContextMenuEntry(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper", "Qbackup this folder", $"\"{exePath}\" --background \"%V\"", 0);
        }
        private void chkContext_Unchecked(object sender, RoutedEventArgs e)
        {
            RemoveContextMenuEntry(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper");
        }
        /// <summary>
        /// The selection is null while items are cleared or the selected item is removed, and
        /// nothing is loaded then. "All Folders" hides the per-folder warning and disables Remove;
        /// any other folder shows the warning and enables Remove.
        /// </summary>
        private void cmbFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbFolders.SelectedItem != null)
            {
                string selectedFolder = cmbFolders.SelectedItem.ToString();
                if (selectedFolder == "All Folders")
                {
                    lblFolderSettingWarning.Visibility = Visibility.Collapsed;
                    btnRemove.IsEnabled = false;
                }
                else
                {
                    lblFolderSettingWarning.Visibility = Visibility.Visible;
                    btnRemove.IsEnabled = true;
                }
                // Reloads the checkbox and the ignore list from the newly selected folder's
                // subkey, so both show that folder's stored values.
                UpdateCheckboxFromRegistry(selectedFolder);
                LoadIgnoreListFromRegistry(selectedFolder);
            }
        }

        static Version GetLocalVersion()
            => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

        static async Task<Version?> GetOnlineVersionAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                string txt = (await http.GetStringAsync(WinverUrl)).Trim();
                return Version.TryParse(txt, out var v) ? v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Streams the body to disk once the headers arrive instead of buffering it in memory, and
        /// FileMode.Create truncates an earlier download at the same path. Any failure returns
        /// null, including a non-success status from EnsureSuccessStatusCode or the two-minute
        /// timeout.
        /// </summary>
        static async Task<string?> DownloadFileAsync(string url, string targetPath)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                using var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                await resp.Content.CopyToAsync(fs);
                return targetPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers setup.exe at the top of the extracted tree, then falls back to the first match
        /// at any depth; returns null when none exists.
        /// </summary>
        static string? FindSetupExe(string rootDir)
        {
            var direct = Path.Combine(rootDir, "setup.exe");
            if (File.Exists(direct)) return direct;
            return Directory.EnumerateFiles(rootDir, "setup.exe", SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>
        /// Deleting the Zone.Identifier alternate data stream removes the
        /// downloaded-from-the-internet mark Windows attaches, so the extracted setup does not
        /// raise the downloaded-file prompt. A missing stream or any failure is ignored.
        /// </summary>
        static void UnblockFile(string path)
        {
            try { if (OperatingSystem.IsWindows()) File.Delete(path + ":Zone.Identifier"); } catch { }
        }

        /// <summary>
        /// Unblocks each file below dir. An enumeration error ends the walk silently, and files not
        /// yet reached keep their mark.
        /// </summary>
        static void UnblockDirectory(string dir)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    UnblockFile(f);
            }
            catch { }
        }

        /// <summary>
        /// Deletes and recreates the qb2inst folder under LocalAppData on each call, so files from
        /// an earlier package do not mix with the new extract. If the delete fails, the old
        /// contents stay and extraction overwrites matching names.
        /// </summary>
        static string GetShortExtractDir()
        {
            // Short path under LocalAppData
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qb2inst");
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Detects an installation by any qb2*.appref-ms shortcut anywhere below the user's Start
        /// menu Programs folder. An enumeration failure counts as not installed.
        /// </summary>
        static bool IsClickOnceInstalled()
        {
            try
            {
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return Directory.EnumerateFiles(programs, "qb2*.appref-ms", SearchOption.AllDirectories).Any();
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts rundll32 with the ClickOnce maintenance entry point in dfshim.dll. Failures are
        /// swallowed because WaitUntilUninstalledAsync decides the outcome.
        /// </summary>
        static void OpenClickOnceMaintenanceUi()
        {
            try { Process.Start(new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShArpMaintain") { UseShellExecute = false }); }
            catch { }
        }

        /// <summary>
        /// Polls until the shortcut is gone or the timeout passes, then checks once more after the
        /// deadline. With 3 minutes and 2 seconds that is about 90 checks. Awaiting Task.Delay
        /// keeps the window responsive in the meantime.
        /// </summary>
        static async Task<bool> WaitUntilUninstalledAsync(TimeSpan timeout, TimeSpan poll)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                if (!IsClickOnceInstalled()) return true;
                await Task.Delay(poll);
            }
            return !IsClickOnceInstalled();
        }

        /// <summary>
        /// Returns true as soon as either launch attempt gets through Process.Start without
        /// throwing. It neither waits for setup nor checks its exit code.
        /// </summary>
        static bool RunSetupLikeExplorer(string setupExePath)
        {
            // 1) normal ShellExecute
            try
            {
                Process.Start(new ProcessStartInfo(setupExePath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setupExePath)!
                });
                return true;
            }
            catch { }

            // 2) fall back to cmd.exe /c start
            try
            {
                // start takes its first quoted argument as the window title, hence the empty ""
                // before the path. CreateNoWindow hides the cmd console.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c start \"\" \"{setupExePath}\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(setupExePath)!,
                    CreateNoWindow = true
                });
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs the whole update in order: check and confirm the version, download, extract, locate
        /// setup.exe, remove an existing ClickOnce install if there is one, launch setup, then shut
        /// down. Each failed step shows a message and returns, so later steps never run on a
        /// partial result. As an async void handler, its outer catch is where any other exception
        /// surfaces.
        /// </summary>
        private async void btnCheckVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var localVersion = GetLocalVersion();
                var onlineVersion = await GetOnlineVersionAsync();

                // An unreadable or not-newer version still offers an install or repair. Only a
                // strictly newer version gets the plain update prompt.
                if (onlineVersion is null || onlineVersion <= localVersion)
                {
                    var msg = onlineVersion is null
                        ? "Could not read online version. Install/repair anyway?"
                        : $"Already up to date ({localVersion}). Install/repair anyway?";
                    if (MessageBox.Show(msg, "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }
                else
                {
                    if (MessageBox.Show($"New version {onlineVersion} available (you have {localVersion}). Install now?",
                                        "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }

                // Download ZIP to %TEMP%
                var zipPath = Path.Combine(Path.GetTempPath(), "qb2_setup.zip");
                var downloadedZip = await DownloadFileAsync(UpdateZipUrl, zipPath);
                // Checks the file as well as the returned path, since DownloadFileAsync reports
                // failure only as null.
                if (string.IsNullOrEmpty(downloadedZip) || !File.Exists(downloadedZip))
                {
                    MessageBox.Show("Download failed.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Extract to short dir
                var extractDir = GetShortExtractDir();
                try
                {
                    // The overwrite flag lets extraction replace files left behind in a folder
                    // that GetShortExtractDir could not clear.
                    ZipFile.ExtractToDirectory(downloadedZip, extractDir, true);
                    UnblockDirectory(extractDir);
                }
                catch (Exception exZip)
                {
                    MessageBox.Show("Extract failed: " + exZip.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Locate setup.exe
                string? setupExe = FindSetupExe(extractDir);
                if (string.IsNullOrEmpty(setupExe))
                {
                    MessageBox.Show("setup.exe not found in the package.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Unblocked once more on its own, in case UnblockDirectory stopped before reaching
                // it.
                UnblockFile(setupExe);

                // If ClickOnce already installed, delegate to ClickOnce Uninstall UI
                if (IsClickOnceInstalled())
                {
                    // Declining ends the update here, and the downloaded and extracted files stay
                    // where they are.
                    if (MessageBox.Show(
                            "An existing ClickOnce installation was found. It must be uninstalled before installing from this package.\n\n" +
                            "Open uninstall dialog now?",
                            "Update", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                        return;

                    // Try to open ClickOnce uninstall UI
                    OpenClickOnceMaintenanceUi();

                    // Wait for removal (poll every 2 seconds, up to 3 minutes)
                    var removed = await WaitUntilUninstalledAsync(TimeSpan.FromMinutes(3), TimeSpan.FromSeconds(2));
                    // If the shortcut is still present after the three-minute wait, setup is not
                    // started.
                    if (!removed)
                    {
                        MessageBox.Show("Uninstall not detected. Please remove the existing installation and try again.",
                                        "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Launch like Explorer would
                if (!RunSetupLikeExplorer(setupExe))
                {
                    MessageBox.Show("Could not start setup.exe.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Close the app; the packaged setup will replace it
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Truncates the slider's double, so 2.7 becomes 2 and shows "Auto Close in 2 Seconds";
        /// values outside 0 to 10 keep the previous label. Each change is saved at once as a DWORD,
        /// which the constructor reads back with an int cast.
        /// </summary>
        private void sldAutoClose_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int sliderValue = (int)e.NewValue;
            if (sliderValue == 10)
            {
                lblAutoClose.Content = "Never Auto Close";
            }
            else if (sliderValue == 1)
            {
                lblAutoClose.Content = "Auto Close in 1 Second";
            }
            else if (sliderValue >= 2 && sliderValue <= 9)
            {
                lblAutoClose.Content = $"Auto Close in {sliderValue} Seconds";
            }
            else if (sliderValue == 0)
            {
                lblAutoClose.Content = "Auto Close Immediately";
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    if (key != null)
                    {
                        key.SetValue("AutoCloseSliderValue", sliderValue, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving slider value to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates or opens the folder's hashed subkey, stores the readable path in FolderPath for
        /// PopulateComboBoxFromRegistry, then writes each option. SetValue infers the kind: strings
        /// and ints keep their type, while a bool such as true is stored as the string "True".
        /// </summary>
        private void SaveFolderOptionsToRegistry(string folderPath, Dictionary<string, object> options)
        {
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                {
                    if (key != null)
                    {
                        key.SetValue("FolderPath", folderPath);
                        foreach (var option in options)
                        {
                            key.SetValue(option.Key, option.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving folder options to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the path with SHA-256 and renders the 32 bytes as 64 lowercase
        /// hex digits, giving a name without backslashes that fits in a single registry key. The
        /// hash is exact, so "C:\Data", "c:\data" and "C:\Data\" map to three different subkeys.
        /// </summary>
        private string GenerateRegistryKey(string folderPath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(folderPath);
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
        /// <summary>
        /// Copies every value of the folder's subkey into a dictionary, FolderPath included. A
        /// missing subkey or an error yields an empty dictionary rather than null.
        /// </summary>
        private Dictionary<string, object> GetFolderOptionsFromRegistry(string folderPath)
        {
            Dictionary<string, object> options = new Dictionary<string, object>();
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                {
                    if (key != null)
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            options[valueName] = key.GetValue(valueName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error retrieving folder options from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return options;
        }
        /// <summary>
        /// Deletes the hashed subkey and everything below it. With throwOnMissingSubKey false, a
        /// folder that has no stored options is a no-op.
        /// </summary>
        private void DeleteFolderOptionsFromRegistry(string folderPath)
        {
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}", false);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting folder options from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Adds a new folder with default options that exclude the backup folder and include
        /// subfolders, then selects it so those defaults load into the checkbox and the list.
        /// </summary>
        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog commonFolderDialog = new VistaFolderBrowserDialog
            {
                Description = "Select a folder to add to settings:",
                UseDescriptionForTitle = true,
                SelectedPath = ActiveFolder
            };

            bool? result = commonFolderDialog.ShowDialog();
            if (result == true)
            {
                string folderPath = commonFolderDialog.SelectedPath;
                // A folder already in the list keeps its saved options and is only selected.
                if (cmbFolders.Items.Contains(folderPath))
                {
                    cmbFolders.SelectedItem = folderPath;
                    return;
                }
                // Added before saving so that selecting it afterwards finds the item.
                cmbFolders.Items.Add(folderPath);
                Dictionary<string, object> defaultOptions = new Dictionary<string, object>
                {
                    {"IgnoreList", "Folder: Qbackups"}, {"IncludeSubFolders", true}
                };
                SaveFolderOptionsToRegistry(folderPath, defaultOptions);
                cmbFolders.SelectedItem = folderPath;
            }
        }
        /// <summary>
        /// Deletes the folder's stored options and its combo entry, then falls back to "All
        /// Folders", whose selection reloads the checkbox and ignore list.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (cmbFolders.SelectedItem != null)
            {
                string selectedFolder = cmbFolders.SelectedItem.ToString();
                MessageBoxResult result = MessageBox.Show($"Are you sure you want to remove \"{selectedFolder}\" from the list?", "Confirm Removal",
                                                          MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    DeleteFolderOptionsFromRegistry(selectedFolder);
                    cmbFolders.Items.Remove(selectedFolder);
                    cmbFolders.SelectedItem = "All Folders";
                }
            }
            else
            {
                MessageBox.Show($"Please select an item to remove.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Click fires for user toggles, not for the IsChecked changes made by
        /// UpdateCheckboxFromRegistry, so loading a folder does not write anything back. The state
        /// is saved as the text "True" or "False", and an indeterminate null saves as False.
        /// </summary>
        private void chkSubFolders_Click(object sender, RoutedEventArgs e)
        {
            if (cmbFolders.SelectedItem != null)
            {
                string folderPath = cmbFolders.SelectedItem.ToString();
                string registryKey = GenerateRegistryKey(folderPath);
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                    {
                        if (key != null)
                        {
                            key.SetValue("IncludeSubfolders", chkSubFolders.IsChecked ?? false, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error saving checkbox status to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show($"Please select a folder from the ComboBox before changing the checkbox status.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Removes the settings tree and both context-menu keys, skipping missing keys without
        /// error. The next time the window opens, EnsureAllFoldersInRegistry recreates "All
        /// Folders" and both menu entries.
        /// </summary>
        private void btnRemoveAllRegistryData_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure you want to delete all registry data related to QBackupper, including context menu items?",
                                                      "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\belvimex.net.qbackupper", false);
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper", false);
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper", false);
                    MessageBox.Show("All registry data has been successfully deleted.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting registry data: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Clears the list when the subkey or the IgnoreList value is missing. Otherwise it splits
        /// the stored string on ';' into one item per part: "Folder: Qbackups;Pattern: *.tmp"
        /// yields two items, and an empty string yields one empty item.
        /// </summary>
        private void LoadIgnoreListFromRegistry(string folderPath)
        {
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                {
                    if (key != null)
                    {
                        object ignoreListValue = key.GetValue("IgnoreList");
                        if (ignoreListValue != null)
                        {
                            lstIgnore.Items.Clear();
                            var ignoreItems = ignoreListValue.ToString()?.Split(';') ?? Array.Empty<string>();
                            foreach (var item in ignoreItems)
                            {
                                lstIgnore.Items.Add(item);
                            }
                        }
                        else
                        {
                            lstIgnore.Items.Clear();
                        }
                    }
                    else
                    {
                        lstIgnore.Items.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading ignore list from registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The first entry is protected: Remove is enabled only when an item past index 0 is
        /// selected.
        /// </summary>
        private void lstIgnore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnRemoveFromIgnoreList.IsEnabled = lstIgnore.SelectedItem != null && lstIgnore.SelectedIndex != 0;
        }
        /// <summary>
        /// Shows the entry at once with a "Folder: " prefix, then joins the whole list, not just
        /// the new item, with ';' and writes it to the selected folder's IgnoreList. With no folder
        /// selected, the item stays only in the list box.
        /// </summary>
        private void btnAddIgnoreFolder_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog commonFolderDialog = new VistaFolderBrowserDialog
            {
                Description = "Select a folder to add to the ignore list:",
                UseDescriptionForTitle = true,
                SelectedPath = ActiveFolder
            };

            bool? result = commonFolderDialog.ShowDialog();
            if (result == true)
            {
                string folderPath = commonFolderDialog.SelectedPath;
                lstIgnore.Items.Add("Folder: " + folderPath);
                if (cmbFolders.SelectedItem != null)
                {
                    string selectedFolder = cmbFolders.SelectedItem.ToString();
                    string registryKey = GenerateRegistryKey(selectedFolder);
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                        {
                            if (key != null)
                            {
                                key.SetValue("IgnoreList", string.Join(";", lstIgnore.Items.Cast<string>()), RegistryValueKind.String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving ignore list to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show($"Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        /// <summary>
        /// Same flow as the folder variant, adding one "File: " item per selected file before a
        /// single save of the joined list.
        /// </summary>
        private void btnAddIgnoreFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Select files to add to the ignore list",
                Multiselect = true,
                Filter = "All Files (*.*)|*.*"
            };

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                foreach (var filePath in openFileDialog.FileNames)
                {
                    lstIgnore.Items.Add("File: " + filePath);
                }
                if (cmbFolders.SelectedItem != null)
                {
                    string selectedFolder = cmbFolders.SelectedItem.ToString();
                    string registryKey = GenerateRegistryKey(selectedFolder);
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                        {
                            if (key != null)
                            {
                                key.SetValue("IgnoreList", string.Join(";", lstIgnore.Items.Cast<string>()), RegistryValueKind.String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving ignore list to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show($"Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        /// <summary>
        /// Dims the window while the pattern dialog is open and restores full opacity after it
        /// closes. The entered text comes back through the dialog's Tag, and an empty or non-string
        /// Tag adds nothing.
        /// </summary>
        private void btnAddIgnoredFiletype_Click(object sender, RoutedEventArgs e)
        {
            Opacity = 0.8;
            frmInputPattern input = new frmInputPattern();
            input.Owner = this;
            bool? result = input.ShowDialog();
            if (result == true)
            {
                string userInput = input.Tag as string;
                if (!string.IsNullOrEmpty(userInput))
                {
                    lstIgnore.Items.Add("Pattern: " + userInput);
                    if (cmbFolders.SelectedItem != null)
                    {
                        string selectedFolder = cmbFolders.SelectedItem.ToString();
                        string registryKey = GenerateRegistryKey(selectedFolder);
                        try
                        {
                            using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                            {
                                if (key != null)
                                {
                                    key.SetValue("IgnoreList", string.Join(";", lstIgnore.Items.Cast<string>()), RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error saving ignore list to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show($"Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            Opacity = 1;
        }
        /// <summary>
        /// Removes the selected text from the list and rewrites the stored list from what remains.
        /// If entries are duplicated, Items.Remove drops the first equal one.
        /// </summary>
        private void btnRemoveFromIgnoreList_Click(object sender, RoutedEventArgs e)
        {
            if (lstIgnore.SelectedItem != null)
            {
                string selectedItem = lstIgnore.SelectedItem.ToString();
                MessageBoxResult result = MessageBox.Show($"Are you sure you want to remove \"{selectedItem}\" from the ignore list?",
                                                          "Confirm Removal", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    lstIgnore.Items.Remove(selectedItem);
                    if (cmbFolders.SelectedItem != null)
                    {
                        string selectedFolder = cmbFolders.SelectedItem.ToString();
                        string registryKey = GenerateRegistryKey(selectedFolder);
                        try
                        {
                            using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                            {
                                if (key != null)
                                {
                                    key.SetValue("IgnoreList", string.Join(";", lstIgnore.Items.Cast<string>()), RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error saving updated ignore list to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show($"Please select a folder from the ComboBox before removing from the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                MessageBox.Show($"Please select an item to remove from the ignore list.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Writes DWORD 1 or 0, the form the constructor compares against 1 when loading.
        /// </summary>
        private void SaveCancelCloseIfErrors(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    key?.SetValue("CancelAutoCloseIfErrors", enabled ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving setting to registry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void chkCancelCloseIfErrors_Checked(object sender, RoutedEventArgs e)
        {
            SaveCancelCloseIfErrors(true);
        }
        private void chkCancelCloseIfErrors_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveCancelCloseIfErrors(false);
        }
    }
}
