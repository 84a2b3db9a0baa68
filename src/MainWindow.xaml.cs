/*
 * Runs a one-shot folder backup driven by the command line and shows its progress in a list. The
 * constructor reads a command (--folder or --background) and a source path, and works out a
 * timestamped destination under a Qbackups folder. It builds the file list from per-folder
 * settings in the current user's registry and queues one Pending row per file. The copy starts on
 * Loaded, and the auto-close setting then decides whether the app exits, counts down or stays
 * open. Rows are FileCopyItem objects whose change notifications let the copy update Status and
 * FileSize in place, and StatusToColorConverter turns those status strings into brushes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace qb2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the ListView's source, so every row added here appears in the list; the copy
        /// step later finds rows again by their Action text.
        /// </summary>
        public ObservableCollection<FileCopyItem> FileCopyItems { get; set; }
        /// <summary>
        /// Null when no countdown is running; both button handlers check it to decide whether a
        /// click cancels the countdown or does its normal action.
        /// </summary>
        private DispatcherTimer? autoCloseTimer;
        public MainWindow()
        {
            InitializeComponent();
            FileCopyItems = new ObservableCollection<FileCopyItem>();
            FileCopyListView.ItemsSource = FileCopyItems;

            // The first element is the program's own path, so a length of 1 means no arguments;
            // args[1] is the command and args[2] the source folder.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length == 1)
            {
                // No command line arguments provided, handle this case
                FileCopyItems.Add(new FileCopyItem { Action = "No command line arguments are provided." });

                FileCopyItems.Add(new FileCopyItem { Action = "Opening Settings...", Status = "OK" });
                // Deferred to Loaded so the settings dialog has a shown owner window to center on.
                // autoCloseTimer is still null here, so the handler opens settings rather than
                // cancelling a countdown.
                this.Loaded += (s, e) =>
                {
                    HamburgerMenuButton_Click(this, new RoutedEventArgs());
                };
            }
            else
            {
                // Any exception from the argument checks or GetDestinationFolder becomes one
                // Failed row; no Loaded handler is attached then, so no copy runs and the window
                // stays open.
                try
                {
                    string command = args[1];

                    // Check that a source path argument is present
                    if (args.Length > 2)
                    {
                        // Process the source path
                        string sourcePath = args[2];
                        // Throws for a missing source folder or an unknown command, before the
                        // file list is built.
                        string destinationFolder = GetDestinationFolder(command, sourcePath);

                        // Add the destination folder to the ListView
                        FileCopyItems.Add(new FileCopyItem
                        {
                            Action = $"Destination Folder: {destinationFolder}",
                            Status = "Created OK",
                        });


                        // GenerateFileList reports its own errors in a message box and returns an
                        // empty list, in which case only the destination row and the summary row
                        // appear.
                        var files = GenerateFileList(sourcePath, command);
                        foreach (var file in files)
                        {
                            FileCopyItems.Add(new FileCopyItem { Action = $"File to Copy: {file}", DestinationFolder = destinationFolder, Status = "Pending" });
                        }

                        // The copy waits for Loaded so the rows are visible while it runs, and
                        // auto-close is decided only after every file has been tried.
                        this.Loaded += async (s, e) =>
                        {
                            await CopyFilesAsync(files, sourcePath, destinationFolder);
                            HandleAutoClose();
                        };
                    }
                    else
                    {
                        throw new ArgumentException("Source path is missing.");
                    }
                }
                catch (Exception ex)
                {
                    FileCopyItems.Add(new FileCopyItem { Action = $"Error: {ex.Message}", Status = $"Failed" });
                }
            }
        }
        /// <summary>
        /// Decides what happens after a copy: 0 exits at once, 1 to 9 starts a countdown of that
        /// many seconds, and any other value, including the default 10 from GetAutoCloseValue,
        /// leaves the window open.
        /// </summary>
        private void HandleAutoClose()
        {
            int autoCloseValue = GetAutoCloseValue();

            // With "Cancel auto close if errors occur" set, a failed row keeps the window open.
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
            {
                // The setting only matches when stored as a 32-bit integer equal to 1. Both the
                // per-file Failed rows and the general Error row count as failures.
                if (key?.GetValue("CancelAutoCloseIfErrors") is 1 && FileCopyItems.Any(i => i.Status == "Error" || i.Status?.StartsWith("Failed") == true))
                {
                    return;
                }
            }

            if (autoCloseValue == 0)
            {
                Application.Current.Shutdown();
            }
            else if (autoCloseValue >= 1 && autoCloseValue <= 9)
            {
                StartCountdown(autoCloseValue);
                FileCopyItems.Add(new FileCopyItem
                {
                    Action = $"Autoclosing in {autoCloseValue} seconds, press menu or x to cancel.",
                    Status = "Pending"
                });
            }
        }

        /// <summary>
        /// Reads the slider value through its string form, so a DWORD or a numeric string both
        /// parse. A missing key, a missing value or unparsable text falls back to 10, which
        /// HandleAutoClose treats as never closing.
        /// </summary>
        private int GetAutoCloseValue()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\belvimex.net.qbackupper"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("AutoCloseSliderValue");
                        if (value != null && int.TryParse(value.ToString(), out int autoCloseValue))
                        {
                            return autoCloseValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error retrieving auto-close value: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Default value if retrieval fails
            return 10;
        }

        /// <summary>
        /// Any running timer is stopped first so two countdowns never tick against the same button.
        /// The Tick handler captures the seconds parameter and counts it down in place.
        /// </summary>
        private void StartCountdown(int seconds)
        {
            // Stop any existing timer
            autoCloseTimer?.Stop();

            autoCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            // The button shows the count from the start, each tick decrements it, and shutdown
            // happens on the tick that reaches 0. For 3, the button shows 3, 2 and 1, and the app
            // exits 3 seconds after start.
            CloseButton.Content = seconds.ToString();
            autoCloseTimer.Tick += (s, e) =>
            {
                if (--seconds > 0)
                {
                    // Update the close button to show the countdown
                    CloseButton.Content = seconds.ToString();
                }
                else
                {
                    // Stopping before Shutdown keeps the tick from firing again while the app
                    // exits.
                    autoCloseTimer.Stop();
                    Application.Current.Shutdown();
                }
            };

            autoCloseTimer.Start();
        }
        /// <summary>
        /// Builds the list of full file paths to back up from path. Settings come from a registry
        /// subkey named by the hash of the exact path text. Only when that key has no IgnoreList
        /// does the shared All Folders key apply, and it then also replaces IncludeSubFolders. Any
        /// failure shows a message box and returns an empty list, since files are added only at the
        /// very end. The command argument is not read here.
        /// </summary>
        public List<string> GenerateFileList(string path, string command)
        {
            var files = new List<string>();

            try
            {
                string baseKey = @"SOFTWARE\belvimex.net.qbackupper\Folders";
                string? ignoreList = null;
                bool subFolders = false;

                // Check the specific folder key
                string registryKey = GenerateRegistryKey(path);
                using (RegistryKey? folderKey = Registry.CurrentUser.OpenSubKey($@"{baseKey}\{registryKey}"))
                {
                    if (folderKey != null)
                    {
                        ignoreList = folderKey.GetValue("IgnoreList") as string;
                        // bool.TryParse needs text such as True or false, so a DWORD 1 reads as
                        // "1" and gives false, as does a missing value.
                        subFolders = bool.TryParse(folderKey.GetValue("IncludeSubFolders")?.ToString(), out bool result) && result;
                    }
                }

                if (ignoreList == null)
                {
                    // Use the default key for all folders
                    using (RegistryKey? allFoldersKey = Registry.CurrentUser.OpenSubKey($@"{baseKey}\{GenerateRegistryKey("All Folders")}"))
                    {
                        if (allFoldersKey != null)
                        {
                            ignoreList = allFoldersKey.GetValue("IgnoreList") as string;
                            subFolders = bool.TryParse(allFoldersKey.GetValue("IncludeSubFolders")?.ToString(), out bool result) && result;
                        }
                    }
                }

                // Thrown into the catch below, which turns it into a message box and an empty
                // list.
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException($"The specified path does not exist: {path}");
                }

                // Backups made with --background land inside the source folder under Qbackups;
                // excluding it keeps earlier backups from being copied into new ones.
                string qbackupsFolder = Path.Combine(path, "Qbackups");
                SearchOption searchOption = subFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                // Returns full paths that begin with path as given, and these are what the Folder:
                // and File: entries are compared against.
                string[] allFiles = Directory.GetFiles(path, "*", searchOption);

                // Parse the IgnoreList
                var ignoreFolders = new List<string>();
                var ignoreFiles = new List<string>();
                var ignorePatterns = new List<string>();

                // IgnoreList is semicolon separated, with each item tagged Folder:, File: or
                // Pattern:; untagged items and empty pieces are skipped. For
                // "Folder:C:\Data\tmp;Pattern:*.log" the tmp subtree and every .log file are
                // dropped.
                if (!string.IsNullOrEmpty(ignoreList))
                {
                    var ignoreItems = ignoreList.Split(';');
                    foreach (var item in ignoreItems)
                    {
                        if (item.StartsWith("Folder:"))
                        {
                            ignoreFolders.Add(item.Replace("Folder:", "").Trim());
                        }
                        else if (item.StartsWith("File:"))
                        {
                            ignoreFiles.Add(item.Replace("File:", "").Trim());
                        }
                        else if (item.StartsWith("Pattern:"))
                        {
                            ignorePatterns.Add(item.Replace("Pattern:", "").Trim());
                        }
                    }
                }

                // Always ignore the Qbackups folder
                ignoreFolders.Add(qbackupsFolder);

                // Filter the files based on the IgnoreList and Qbackups folder
                allFiles = allFiles.Where(file =>
                    !ignoreFolders.Any(folder => file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) && // Match only exact folder names
                    !ignoreFiles.Any(ignoreFile => file.Equals(ignoreFile, StringComparison.OrdinalIgnoreCase)) &&
                    !ignorePatterns.Any(pattern => MatchesPattern(file, pattern))).ToArray();
                // Folder entries match with a trailing separator appended, so C:\Data\tmp excludes
                // C:\Data\tmp\a.txt but not C:\Data\tmp2\a.txt. File entries need the full path,
                // and patterns see only the file name.
                files.AddRange(allFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating file list: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return files;
        }

        /// <summary>
        /// Turns a wildcard into an anchored regex: Escape makes * and ? literal as \* and \?, and
        /// the replacements turn them back into .* and a single-character dot. "*.tmp" becomes
        /// ^.*\.tmp$, matched case-insensitively against the file name only, so directory names in
        /// the path never match a pattern.
        /// </summary>
        private bool MatchesPattern(string filePath, string pattern)
        {
            // Convert the pattern to a regex
            string fileName = Path.GetFileName(filePath);
            string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";

            return System.Text.RegularExpressions.Regex.IsMatch(fileName, regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the text with SHA-256 and returns 64 lowercase hex characters,
        /// giving a fixed-length subkey name for any path. The text is hashed as is, so C:\Data and
        /// C:\Data\, or a different letter case, give different keys.
        /// </summary>
        private string GenerateRegistryKey(string folderPath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(folderPath));
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }
        /// <summary>
        /// Builds the destination path without creating it; CopyFilesAsync creates it later.
        /// </summary>
        private string GetDestinationFolder(string command, string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
            {
                throw new ArgumentException($"Invalid source path: {sourcePath}");
            }

            // Trailing separators are trimmed so "C:\Data\" gives "Data" rather than an empty
            // name, and "C:\" as its parent.
            var trimmedPath = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var backupName = Path.GetFileName(trimmedPath);
            // Second resolution, so two runs on the same folder within one second share a
            // destination, and the later copy overwrites its files.
            var timestamp = DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss");

            switch (command)
            {
                // --folder puts the backup beside the source: C:\Data gives C:\Qbackups\Data
                // followed by a space and the timestamp.
                case "--folder":
                    // Get the parent directory of the source path
                    var parentDirectory = Path.GetDirectoryName(trimmedPath) ?? throw new InvalidOperationException("Parent directory not found");
                    return Path.Combine(parentDirectory, "Qbackups", $"{backupName} {timestamp}");
                // --background puts it inside the source, as C:\Data\Qbackups\Data plus the
                // timestamp, which is why GenerateFileList always skips the Qbackups subfolder.
                case "--background":
                    return Path.Combine(sourcePath, "Qbackups", $"{backupName} {timestamp}");
                default:
                    throw new ArgumentException($"Invalid command: {command}");
            }
        }

        /// <summary>
        /// Copies every listed file on a thread-pool thread and reports each result through the
        /// dispatcher, so the UI stays responsive. A failing file adds a Failed row and the loop
        /// goes on. Only a failure outside the per-file try, such as creating the destination
        /// folder, produces the single Error row.
        /// </summary>
        private async Task CopyFilesAsync(List<string> files, string sourceFolder, string destinationFolder)
        {
            try
            {
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                // Relative paths are taken against the source folder, and that layout is rebuilt
                // under the destination.
                int totalFiles = files.Count;
                int filesCopied = 0;
                long totalSize = 0;

                // filesCopied and totalSize are changed only by this worker. Dispatcher.Invoke
                // blocks until the UI update finishes, so each update sees the counts for the file
                // just copied.
                await Task.Run(() =>
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            // Ensure destination folder exists
                            string relativePath = Path.GetRelativePath(sourceFolder, file);
                            string destinationPath = Path.Combine(destinationFolder, relativePath);
                            string? destinationDir = Path.GetDirectoryName(destinationPath);
                            if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                            {
                                Directory.CreateDirectory(destinationDir);
                            }

                            // Copy the file
                            File.Copy(file, destinationPath, overwrite: true);

                            // Update size and progress
                            long fileSize = new FileInfo(file).Length;
                            // The size is read from the source after copying and counted only when
                            // the copy succeeded.
                            totalSize += fileSize;
                            filesCopied++;

                            Dispatcher.Invoke(() =>
                            {
                                // With 4 files the bar reads 25, 50, 75 and 100 after each copy;
                                // the cast to double avoids integer division giving 0. totalFiles
                                // cannot be 0 here, because the loop would not run.
                                GradientProgressBar.Value = (filesCopied / (double)totalFiles) * 100;

                                // Update status in the ListView
                                var item = FileCopyItems.FirstOrDefault(i => i.Action == $"File to Copy: {file}");
                                // The row is found by its Action text, which matches the text the
                                // constructor wrote for this file.
                                if (item != null)
                                {
                                    item.Status = "Copied OK";
                                    item.FileSize = FormatFileSize(fileSize); // Human-readable size
                                }
                                // Scroll the ListBox to the last item
                                if (FileCopyItems.Count > 0)
                                {
                                    FileCopyListView.ScrollIntoView(FileCopyItems[^1]);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                FileCopyItems.Add(new FileCopyItem
                                {
                                    Action = $"Error copying file: {file}",
                                    Status = $"Failed ({ex.Message})"
                                });
                                // Scroll the ListBox to the last item
                                if (FileCopyItems.Count > 0)
                                {
                                    FileCopyListView.ScrollIntoView(FileCopyItems[^1]);
                                }
                            });
                        }
                    }
                });

                // Runs even when some files failed. Forcing 100 fills the bar when files failed or
                // the list was empty, and filesCopied counts only successes.
                Dispatcher.Invoke(() =>
                {
                    GradientProgressBar.Value = 100;
                    string readableTotalSize = FormatFileSize(totalSize);
                    FileCopyItems.Add(new FileCopyItem
                    {
                        Action = $"{filesCopied} Files Copied:",
                        FileSize = $"{readableTotalSize} Total"
                    });
                    // Scroll the ListBox to the last item
                    if (FileCopyItems.Count > 0)
                    {
                        FileCopyListView.ScrollIntoView(FileCopyItems[^1]);
                    }
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    FileCopyItems.Add(new FileCopyItem
                    {
                        Action = $"Error: {ex.Message}",
                        Status = "Error"
                    });
                    // Scroll the ListBox to the last item
                    if (FileCopyItems.Count > 0)
                    {
                        FileCopyListView.ScrollIntoView(FileCopyItems[^1]);
                    }
                });
            }
        }

        /// <summary>
        /// Divides by 1024 until the size is below 1024 or the suffixes run out: 1536 bytes gives
        /// 1.50 KB, 0 gives 0.00 B, and anything past PB stays in PB with a larger number.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int suffixIndex = 0;

            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:F2} {suffixes[suffixIndex]}";
        }

        /// <summary>
        /// While a countdown runs, the first click only cancels it and restores the X; a later
        /// click exits.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (autoCloseTimer != null && autoCloseTimer.IsEnabled)
            {
                // Cancel the countdown
                autoCloseTimer.Stop();
                autoCloseTimer = null;

                // Reset the Close button content to "X"
                CloseButton.Content = "X";

                // Marks the countdown row added by HandleAutoClose, so the converter shows it in
                // green as Cancelled.
                var autoCloseItem = FileCopyItems.FirstOrDefault(i => i.Action?.Contains("Autoclosing in") == true && i.Status == "Pending");
                if (autoCloseItem != null)
                {
                    autoCloseItem.Status = "Cancelled";
                }
            }
            else
            {
                // Proceed with the default close behavior
                Application.Current.Shutdown();
            }

        }
        /// <summary>
        /// Lets the title area drag the window. DragMove is called only with the left button down,
        /// because WPF throws otherwise.
        /// </summary>
        private void TitleGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Shares the cancel logic with CloseButton_Click, so a click during a countdown does not
        /// open settings; the next click does.
        /// </summary>
        private void HamburgerMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (autoCloseTimer != null && autoCloseTimer.IsEnabled)
            {
                // Cancel the countdown
                autoCloseTimer.Stop();
                autoCloseTimer = null;

                // Reset the Close button content to "X"
                CloseButton.Content = "X";

                var autoCloseItem = FileCopyItems.FirstOrDefault(i => i.Action?.Contains("Autoclosing in") == true && i.Status == "Pending");
                if (autoCloseItem != null)
                {
                    autoCloseItem.Status = "Cancelled";
                }
            }
            else
            {
                // Dim the MainWindow
                this.Opacity = 0.7;

                // Show the Settings window
                var settingsWindow = new frmSettings
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner // Center it relative to the parent
                };

                // ShowDialog blocks until the settings window closes, so the opacity is restored
                // only afterwards.
                settingsWindow.ShowDialog(); // Modal dialog

                // Restore MainWindow opacity after Settings window is closed
                this.Opacity = 1.0;
            }
        }
        /// <summary>
        /// One list row. Every setter raises PropertyChanged, so status and size changes made
        /// during the copy appear in the bound row without re-adding it.
        /// </summary>
        public class FileCopyItem : INotifyPropertyChanged
        {
            private string? _action;
            private string? _destinationFolder;
            private string? _status;
            private string? _fileSize;

            public string? Action
            {
                get => _action;
                set { _action = value; OnPropertyChanged(nameof(Action)); }
            }

            public string? DestinationFolder
            {
                get => _destinationFolder;
                set { _destinationFolder = value; OnPropertyChanged(nameof(DestinationFolder)); }
            }

            public string? Status
            {
                get => _status;
                set { _status = value; OnPropertyChanged(nameof(Status)); }
            }

            public string? FileSize
            {
                get => _fileSize;
                set { _fileSize = value; OnPropertyChanged(nameof(FileSize)); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Maps a row's Status text to a brush. Any text starting with failed, in any case, is red; the
    /// known success texts and Cancelled are green; Error is red; anything else, including Pending
    /// and null, is gray.
    /// </summary>
    public class StatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string status)
            {
                // Any status starting with "failed" is shown in red
                if (status.StartsWith("failed", StringComparison.OrdinalIgnoreCase))
                {
                    return Brushes.Red;
                }

                return status switch
                {
                    "OK" => Brushes.Green,
                    "Created OK" => Brushes.Green,
                    "Copied OK" => Brushes.Green,
                    "Error" => Brushes.Red,
                    "Copying..." => Brushes.Black,
                    "Cancelled"=> Brushes.Green,
                    _ => Brushes.Gray // Default color
                };
            }
            return Brushes.Gray; // Default color for invalid input
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
