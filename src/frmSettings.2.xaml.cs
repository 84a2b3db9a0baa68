/*
 * Backs a settings window that keeps every option in the current user's registry. Per-folder
 * settings live under a Folders subkey named by the SHA-256 hex of the folder path, while the
 * auto-close slider value sits directly on the application key. The constructor seeds the 'All
 * Folders' entry, fills the folder ComboBox from the stored FolderPath values, and loads that
 * entry's subfolder flag and ignore list; selecting another folder reloads both through the same
 * loaders. Each ignore-list edit changes the ListBox first and then writes the whole list back as
 * one semicolon-joined string under the selected folder's key. Checkboxes add or delete Explorer
 * context-menu keys that launch this executable, and a version check downloads a zipped installer,
 * runs its setup.exe and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace qb2
{
    public partial class frmSettings : Window
    {
        private int checkVersionClickCount = 0;
        /// <summary>
        /// Only the presence of the key decides the result; its values are not read. OpenSubKey
        /// returns null for a missing key, so the absent case gives false without an exception.
        /// </summary>
        private bool IsContextMenuEntryPresent(string registryPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Filled in the constructor from the process main module and used to build the
        /// context-menu command and Icon values; it stays null if the module can't be read.
        /// </summary>
        public string exePath;
        private const string WinverUrl = "https://qbackupper.example/qb2/winver.txt";
        private const string UpdateZipUrl = "https://qbackupper.example/qb2/qb2_setup.zip";
        /// <summary>
        /// Starting folder for both folder-picker dialogs; the constructor replaces it with the
        /// third command-line element when one is given.
        /// </summary>
        public string ActiveFolder = "C:\\";

        public frmSettings()
        {
            InitializeComponent();

            // Call the function to ensure "All Folders" is in the registry
            EnsureAllFoldersInRegistry();

            // Element 0 is the executable path, so args[2] is the value after the first switch.
            // For the registered command "exe" --folder "D:\Work" the array is [exe, --folder,
            // D:\Work] and ActiveFolder becomes D:\Work.
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length > 2)
            {
                ActiveFolder = args[2];
            }

            // EnsureAllFoldersInRegistry has already run, so the enumeration finds the 'All
            // Folders' key and the ComboBox can select it.
            PopulateComboBoxFromRegistry();
            UpdateCheckboxFromRegistry("All Folders");

            // This entry is shown only until LoadIgnoreListFromRegistry runs, which clears the
            // ListBox and refills it from the stored value, or leaves it empty when the key is
            // missing.
            lstIgnore.Items.Add("Folder: Qbackups");
            LoadIgnoreListFromRegistry("All Folders");

            // MainModule can be null, in which case exePath stays null and the label turns red.
            var processModule = Process.GetCurrentProcess().MainModule;

            if (processModule != null)
            {
                exePath = processModule.FileName;
                lblExePath.Content = "Using: " + exePath;
            }
            else
            {
                lblExePath.Content = "Executable path could not be determined.";
                lblExePath.Foreground = System.Windows.Media.Brushes.Red;
            }

            cmbFolders.SelectedItem = "All Folders";

            // Setting IsChecked to true raises the Checked handler when the box was unchecked, so
            // an existing context-menu entry is rewritten with the current exePath each time the
            // window opens.
            chkContextFolder.IsChecked = IsContextMenuEntryPresent(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper");
            chkContext.IsChecked = IsContextMenuEntryPresent(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper");

            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    int sliderValue = 10; // Default value in case registry key doesn't exist

                    if (registryKey != null)
                    {
                        // The boxed default keeps the cast valid when the value is absent;
                        // sldAutoClose_ValueChanged stores a DWORD, and any other stored type
                        // makes the cast throw into the catch below.
                        sliderValue = (int)registryKey.GetValue("AutoCloseSliderValue", 10);
                    }

                    // Assigning a different Value raises sldAutoClose_ValueChanged, which sets the
                    // same label and writes the value back; the branches below still set the label
                    // when the assignment changes nothing.
                    sldAutoClose.Value = sliderValue;

                    // Update the label based on the slider value
                    if (sliderValue == 10)
                    {
                        // Ten means never closing; a value outside 0 to 10 matches no branch and
                        // leaves the label as it was.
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
                MessageBox.Show("Error loading slider value from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creates the 'All Folders' entry with defaults only when its key is missing, so later
        /// changes to that entry survive restarts. IncludeSubFolders is written as the string
        /// "True", which UpdateCheckboxFromRegistry parses back with bool.TryParse.
        /// </summary>
        private void EnsureAllFoldersInRegistry()
        {
            try
            {
                string registryKeyPath = GenerateRegistryKey("All Folders");

                // Check directly if the registry key exists
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper\Folders\" + registryKeyPath))
                {
                    // If registry key doesn't exist, set default values
                    if (registryKey == null)
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\belvimex.net.qbackupper\Folders\" + registryKeyPath))
                        {
                            if (key != null)
                            {
                                key.SetValue("FolderPath", "All Folders", RegistryValueKind.String);
                                key.SetValue("IncludeSubFolders", true, RegistryValueKind.String);
                                key.SetValue("IgnoreList", "Folder: Qbackups", RegistryValueKind.String);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error ensuring 'All Folders' in registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Registry value names are case-insensitive, so reading "IncludeSubfolders" finds the
        /// value written as "IncludeSubFolders". The box ends checked only when the value exists
        /// and its text parses as true: "True" checks it, while a missing value, "1" or other text
        /// leaves it unchecked.
        /// </summary>
        private void UpdateCheckboxFromRegistry(string folderPath)
        {
            try
            {

                string registryKey = GenerateRegistryKey(folderPath);
                // Check if the IncludeSubFolders setting exists in the registry
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper\Folders\" + registryKey))
                {
                    if (key != null)
                    {
                        object includeSubFolders = key.GetValue("IncludeSubfolders");
                        chkSubFolders.IsChecked = includeSubFolders != null && bool.TryParse(includeSubFolders.ToString(), out bool result) && result;
                    }
                    else
                    {
                        chkSubFolders.IsChecked = false; // Default to unchecked if not set
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error retrieving checkbox state from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Items come from each subkey's FolderPath value rather than the subkey name, since the
        /// name is a hash that can't be turned back into a path. Subkeys without a FolderPath are
        /// skipped, and the order follows the registry's subkey enumeration.
        /// </summary>
        private void PopulateComboBoxFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper\Folders"))
                {
                    if (key != null)
                    {
                        cmbFolders.Items.Clear(); // Clear existing items

                        foreach (string subKeyName in key.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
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

                        // Select "All Folders" by default
                        cmbFolders.SelectedItem = "All Folders";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error populating ComboBox from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes a shell verb. The key's default value is the menu text, Icon holds "path,index"
        /// pointing at an icon inside the executable, and the command subkey's default value is the
        /// command line Explorer runs. CreateSubKey opens an existing key, so a repeat call
        /// overwrites the values in place.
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
                        key.SetValue("Icon", $"{exePath},{iconIndex}");

                        using (RegistryKey subKey = key.CreateSubKey("command"))
                        {
                            if (subKey != null)
                            {
                                subKey.SetValue("", command ?? "");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error adding context menu entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The existence check only decides between deleting and showing an information box; the
        /// delete itself tolerates a missing key. DeleteSubKeyTree also removes the command subkey
        /// created by AddContextMenuEntry.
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
                    Registry.CurrentUser.DeleteSubKeyTree(registryPath, throwOnMissingSubKey: false);
                }
                else
                {
                    MessageBox.Show($"Registry key '{registryPath}' does not exist.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error removing context menu entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Explorer replaces %1 with the right-clicked folder. The quotes keep paths with spaces as
        /// single arguments, so the program receives --folder and the path as args[1] and args[2].
        /// </summary>
        private void chkContextFolder_Checked(object sender, RoutedEventArgs e)
        {
            AddContextMenuEntry(
                @"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper",
                "QBackup selected folder(s)",
                $"\"{exePath}\" --folder \"%1\"", // Wrap the exe path and placeholder in quotes
                0
            );
        }

        private void chkContextFolder_Unchecked(object sender, RoutedEventArgs e)
        {
            RemoveContextMenuEntry(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper");
        }

        /// <summary>
        /// %V is the folder whose empty background was right-clicked, passed after --background in
        /// the same argument position the constructor reads.
        /// </summary>
        private void chkContext_Checked(object sender, RoutedEventArgs e)
        {
            AddContextMenuEntry(
                @"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper",
                "Qbackup this folder", $"\"{exePath}\" --background \"%V\"", // Wrap the exe path and placeholder in quotes
                0
            );
        }

        private void chkContext_Unchecked(object sender, RoutedEventArgs e)
        {
            RemoveContextMenuEntry(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper");
        }
        /// <summary>
        /// Runs for every SelectedItem assignment as well as for user picks, so the constructor,
        /// btnAddFolder_Click and btnRemove_Click all reload the checkbox and ignore list through
        /// it. The Remove button is disabled for 'All Folders', so that entry can't be removed.
        /// </summary>
        private void cmbFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbFolders.SelectedItem != null)
            {
                string selectedFolder = cmbFolders.SelectedItem.ToString();

                // Hide or show the warning label based on selection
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

                UpdateCheckboxFromRegistry(selectedFolder); // Update checkbox state
                LoadIgnoreListFromRegistry(selectedFolder); // Load the ignore list for the selected folder
            }
        }

        // Returns the executing assembly's version; falls back to 0.0.0.0
        private static Version GetLocalVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        }

        // Fetches remote version string, returns null on failure
        private static async Task<Version?> GetOnlineVersionAsync()
        {
            try
            {
                // Creates a new HttpClient for each call with a 20-second limit. A timeout,
                // network error or non-success response throws, and the catch turns it into null.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                string txt = await http.GetStringAsync(WinverUrl);
                Version? v;
                // Trimming stops a trailing newline from breaking the parse, and text that isn't a
                // dotted number yields null. A two-part value such as 2.1 leaves its unset parts
                // at -1, so it compares lower than a local 2.1.0.0.
                return Version.TryParse(txt.Trim(), out v) ? v : null;
            }
            catch { return null; }
        }

        // Downloads a file to a path, returns path on success
        private static async Task<string?> DownloadFileAsync(string url, string targetPath)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered whole. EnsureSuccessStatusCode throws for a non-2xx
                // status, and the catch turns that into null.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();

                // Creates the temp folder if needed; the null-forgiving operator assumes
                // targetPath has a directory part. FileMode.Create truncates a zip left by an
                // earlier run.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                await using var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                await resp.Content.CopyToAsync(fs);
                return targetPath;
            }
            catch { return null; }
        }

        // Extracts a zip to a fresh temp dir and returns that dir
        private static string ExtractZipToTemp(string zipPath)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call extracts into a new
            // folder and never mixes files with an earlier package.
            string outDir = Path.Combine(Path.GetTempPath(), "qb2_update_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            ZipFile.ExtractToDirectory(zipPath, outDir, overwriteFiles: true);
            return outDir;
        }

        // Looks for setup.exe at root or any nested folder
        private static string? FindSetupExe(string rootDir)
        {
            // The root is checked first so a top-level installer wins. Otherwise the first match
            // the recursive enumeration yields is used, and null comes back when there is none.
            string direct = Path.Combine(rootDir, "setup.exe");
            if (File.Exists(direct)) return direct;

            return Directory.EnumerateFiles(rootDir, "setup.exe", SearchOption.AllDirectories)
                            .FirstOrDefault();
        }

        // The button's click handler
        private async void btnCheckVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ask the user first
                var local = GetLocalVersion();
                // Awaiting keeps the window responsive. Because the handler is async void, the
                // outer catch is the only place its exceptions are reported.
                var remote = await GetOnlineVersionAsync();

                // Both branches ask before downloading. A null or not-newer remote version still
                // offers an install or repair, a newer one offers the upgrade, and answering No
                // returns without downloading.
                if (remote == null || remote <= local)
                {
                    var msg = remote == null
                        ? "Could not read online version. Install/repair anyway?"
                        : $"Already up to date ({local}). Install/repair anyway?";
                    if (MessageBox.Show(msg, "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return; // up-to-date, user declined
                }
                else
                {
                    if (MessageBox.Show($"New version {remote} available (you have {local}). Install now?",
                        "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return; // update available, but user declined
                }

                // Download the package
                string tempZip = Path.Combine(Path.GetTempPath(), "qb2_setup.zip");
                // DownloadFileAsync returns null on any failure, and the File.Exists test also
                // covers a returned path that isn't on disk.
                string? zipPath = await DownloadFileAsync(UpdateZipUrl, tempZip);

                if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
                {
                    MessageBox.Show("Download failed.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Extract and search
                string extractDir;
                // Extraction has its own catch, so a corrupt or locked archive reports 'Extract
                // failed' instead of the generic update message.
                try
                {
                    extractDir = ExtractZipToTemp(zipPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Extract failed: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string? setupExe = FindSetupExe(extractDir);
                if (string.IsNullOrEmpty(setupExe))
                {
                    MessageBox.Show("setup.exe not found in the package.", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Run the installer with shell execute
                Process.Start(new ProcessStartInfo(setupExe) { UseShellExecute = true });

                // Shutdown runs only after Process.Start returns. If starting setup.exe throws,
                // control jumps to the outer catch and the application stays open.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed: " + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The (int) cast truncates the slider's double, so 3.7 becomes 3 and shows 'Auto Close in
        /// 3 Seconds'. Every change, including the one the constructor causes by assigning Value,
        /// is written at once as a DWORD, the type the constructor's cast expects.
        /// </summary>
        private void sldAutoClose_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Get the current slider value
            int sliderValue = (int)e.NewValue;

            // Update the label based on slider value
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

            // Save the slider value to the registry
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("AutoCloseSliderValue", sliderValue, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving slider value to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// CreateSubKey makes the hashed key if needed. FolderPath is written first and each option
        /// after it, so an option named FolderPath would replace it. SetValue with an object stores
        /// an int as a DWORD and a bool as its text, so true becomes "True".
        /// </summary>
        private void SaveFolderOptionsToRegistry(string folderPath, Dictionary<string, object> options)
        {
            try
            {
                // Generate a unique registry key for the folder
                string registryKey = GenerateRegistryKey(folderPath);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}"))
                {
                    if (key != null)
                    {
                        key.SetValue("FolderPath", folderPath); // Store the actual folder path

                        foreach (var option in options)
                        {
                            key.SetValue(option.Key, option.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving folder options to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the path with SHA-256 and formats them as 64 lowercase hex
        /// characters, giving a fixed-length key name without backslashes. The same path always
        /// maps to the same name, but the hash is case-sensitive, so C:\Data and c:\data get
        /// separate keys.
        /// </summary>
        private string GenerateRegistryKey(string folderPath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Convert the folder path into a consistent SHA256 key
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(folderPath));
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower(); // Ensures consistency
            }
        }

        /// <summary>
        /// Copies every value under the folder's key into a dictionary by value name. A missing key
        /// gives an empty dictionary, and so does a read error after showing its message.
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
                        foreach (string valueName in key.GetValueNames())
                        {
                            options[valueName] = key.GetValue(valueName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error retrieving folder options from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return options;
        }

        /// <summary>
        /// Deletes the folder's hashed key with all its values; a key that doesn't exist is
        /// ignored.
        /// </summary>
        private void DeleteFolderOptionsFromRegistry(string folderPath)
        {
            try
            {
                string registryKey = GenerateRegistryKey(folderPath);
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\belvimex.net.qbackupper\Folders\{registryKey}", throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting folder options from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The dialog starts at ActiveFolder, so after a launch from the context menu it opens on
        /// the right-clicked folder.
        /// </summary>
        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Open the folder selection dialog
            VistaFolderBrowserDialog folderDialog = new VistaFolderBrowserDialog()
            {
                Description = "Select a folder to add to settings:",
                UseDescriptionForTitle = true,
                SelectedPath = ActiveFolder
            };

            // ShowDialog returns a nullable bool; only an explicit true, meaning a folder was
            // confirmed, continues.
            if (folderDialog.ShowDialog() == true)
            {
                string folderPath = folderDialog.SelectedPath;

                // A folder already in the list keeps its saved options and is only selected.
                if (cmbFolders.Items.Contains(folderPath))
                {
                    // Contains uses string equality, so only an exact, same-case path counts as
                    // already listed.
                    cmbFolders.SelectedItem = folderPath;
                    return;
                }

                // Add folder to ComboBox
                cmbFolders.Items.Add(folderPath);

                // Explicitly store default settings in registry
                var folderOptions = new Dictionary<string, object>
                {
                    { "IgnoreList", "Folder: Qbackups" },
                    { "IncludeSubFolders", true }
                };

                // Save these settings to the registry
                SaveFolderOptionsToRegistry(folderPath, folderOptions);

                // Select the newly added folder
                cmbFolders.SelectedItem = folderPath;
            }
        }

        /// <summary>
        /// The registry key is deleted before the ComboBox item. Removing the selected item clears
        /// the selection, and assigning 'All Folders' then fires SelectionChanged to reload that
        /// entry's settings.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (cmbFolders.SelectedItem != null)
            {
                string selectedFolder = cmbFolders.SelectedItem.ToString();

                MessageBoxResult result = MessageBox.Show(
                    $"Are you sure you want to remove \"{selectedFolder}\" from the list?",
                    "Confirm Removal",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.Yes)
                {
                    DeleteFolderOptionsFromRegistry(selectedFolder);
                    cmbFolders.Items.Remove(selectedFolder);
                    cmbFolders.SelectedItem = "All Folders"; // Select default after removal
                }
            }
            else
            {
                MessageBox.Show("Please select an item to remove.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Bound to Click rather than Checked, so it runs only on user toggles, and the IsChecked
        /// assignments in UpdateCheckboxFromRegistry never write back. The value is stored as the
        /// text "True" or "False", which the loader parses.
        /// </summary>
        private void chkSubFolders_Click(object sender, RoutedEventArgs e)
        {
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
                            key.SetValue("IncludeSubfolders", chkSubFolders.IsChecked ?? false, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving checkbox status to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Please select a folder from the ComboBox before changing the checkbox status.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes the settings tree and both context-menu keys, skipping missing keys without
        /// error. The open window's lists and checkboxes aren't refreshed, and
        /// EnsureAllFoldersInRegistry recreates the 'All Folders' defaults the next time the window
        /// is constructed.
        /// </summary>
        private void btnRemoveAllRegistryData_Click(object sender, RoutedEventArgs e)
        {
            // Confirm the deletion with a message box
            MessageBoxResult result = MessageBox.Show(
                "Are you sure you want to delete all registry data related to QBackupper, including context menu items?",
                "Confirm Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            // Proceed if the user confirms
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Delete the main settings key and its contents
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\belvimex.net.qbackupper", throwOnMissingSubKey: false);

                    // Remove the "Folder" context menu entry
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\Directory\shell\belvimex.net.qbackupper", throwOnMissingSubKey: false);

                    // Remove the "Folder Background" context menu entry
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\Directory\Background\shell\belvimex.net.qbackupper", throwOnMissingSubKey: false);

                    MessageBox.Show("All registry data has been successfully deleted.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error deleting registry data: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The stored value is one semicolon-separated string, so "Folder: Qbackups;File: C:\a.txt"
        /// becomes two ListBox entries. A path that itself contains a semicolon comes back as
        /// separate entries on reload.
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
                        // Retrieve the stored ignore list
                        object ignoreList = key.GetValue("IgnoreList");

                        if (ignoreList != null)
                        {
                            // Clear existing items and populate from registry
                            lstIgnore.Items.Clear();
                            string[] ignoreItems = ignoreList.ToString()?.Split(';') ?? Array.Empty<string>();

                            foreach (var item in ignoreItems)
                            {
                                lstIgnore.Items.Add(item);
                            }
                        }
                        else
                        {
                            // If no ignore list is found, clear the ListBox
                            lstIgnore.Items.Clear();
                        }
                    }
                    else
                    {
                        // If no entry exists for this folder, clear the ListBox
                        lstIgnore.Items.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading ignore list from registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void lstIgnore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The first entry can't be removed through the button; with the default lists this
            // class writes, that entry is 'Folder: Qbackups'.
            btnRemoveFromIgnoreList.IsEnabled = lstIgnore.SelectedItem != null && lstIgnore.SelectedIndex != 0;

        }
        /// <summary>
        /// Each ignore-list handler works in the same order: add to the ListBox, then rewrite the
        /// whole list as one semicolon-joined string under the selected folder's key. Without a
        /// selected folder the entry is shown but not saved, and it disappears on the next reload.
        /// </summary>
        private void btnAddIgnoreFolder_Click(object sender, RoutedEventArgs e)
        {
            // Open the folder selection dialog
            VistaFolderBrowserDialog folderDialog = new VistaFolderBrowserDialog()
            {
                Description = "Select a folder to add to the ignore list:",
                UseDescriptionForTitle = true,
                SelectedPath = ActiveFolder
            };

            if (folderDialog.ShowDialog() == true)
            {
                string folderPath = folderDialog.SelectedPath;

                // Add folder to ListBox
                lstIgnore.Items.Add("Folder: " + folderPath);

                // Update registry with the new ignore list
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
                                // Concatenate ListBox items to create a string for the ignore list
                                string ignoreList = string.Join(";", lstIgnore.Items.Cast<string>());
                                key.SetValue("IgnoreList", ignoreList, RegistryValueKind.String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error saving ignore list to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

          /// <summary>
          /// Several files can be picked at once; each becomes its own 'File: ' entry, and the list
          /// is saved once afterwards.
          /// </summary>
          private void btnAddIgnoreFiles_Click(object sender, RoutedEventArgs e)
        {
            // Open the file selection dialog
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = "Select files to add to the ignore list",
                Multiselect = true, // Allow multiple file selection
                Filter = "All Files (*.*)|*.*"
            };

            if (fileDialog.ShowDialog() == true)
            {
                foreach (string filePath in fileDialog.FileNames)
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
                                string ignoreList = string.Join(";", lstIgnore.Items.Cast<string>());
                                key.SetValue("IgnoreList", ignoreList, RegistryValueKind.String);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error saving ignore list to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// The window is dimmed while the modal pattern dialog is open. ShowDialog blocks until
        /// that dialog closes, and the opacity is then restored whatever the result.
        /// </summary>
        private void btnAddIgnoredFiletype_Click(object sender, RoutedEventArgs e)
        {
            // Dim the main window to indicate it's paused
            this.Opacity = 0.8;

            // Open the pattern input window
            frmInputPattern patternWindow = new frmInputPattern { Owner = this };
            bool? result = patternWindow.ShowDialog();

            // Restore the main window opacity
            this.Opacity = 1.0;

            if (result == true)
            {
                // The pattern is read from the dialog's Tag; a null, non-string or empty Tag adds
                // nothing.
                string pattern = patternWindow.Tag as string;

                if (!string.IsNullOrEmpty(pattern))
                {
                    lstIgnore.Items.Add("Pattern: " + pattern);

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
                                    string ignoreList = string.Join(";", lstIgnore.Items.Cast<string>());
                                    key.SetValue("IgnoreList", ignoreList, RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error saving ignore list to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please select a folder from the ComboBox before adding to the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Items.Remove takes out the first entry equal to the selected text, so with duplicate
        /// entries the earliest one goes. The list is saved only after the user confirms.
        /// </summary>
        private void btnRemoveFromIgnoreList_Click(object sender, RoutedEventArgs e)
        {
            // Check if an item is selected in the ListBox
            if (lstIgnore.SelectedItem != null)
            {
                string selectedItem = lstIgnore.SelectedItem.ToString();

                // Confirm the removal with the user
                MessageBoxResult result = MessageBox.Show(
                    $"Are you sure you want to remove \"{selectedItem}\" from the ignore list?",
                    "Confirm Removal",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.Yes)
                {
                    lstIgnore.Items.Remove(selectedItem);

                    // Update the registry to reflect the removal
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
                                    // Concatenate updated ListBox items to save back to the registry
                                    string ignoreList = string.Join(";", lstIgnore.Items.Cast<string>());
                                    key.SetValue("IgnoreList", ignoreList, RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error saving updated ignore list to registry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please select a folder from the ComboBox before removing from the ignore list.", "No Folder Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                MessageBox.Show("Please select an item to remove from the ignore list.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
