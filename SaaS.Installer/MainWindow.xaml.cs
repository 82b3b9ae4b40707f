/*
 * Installs the application into a per-user folder that defaults to a path under local application
 * data. Install stops running app processes and clears the target except database, key and backup
 * files. It then extracts an embedded zip, copies the setup beside it as the uninstaller, and
 * writes a per-user uninstall registry entry and optional shortcuts. The _isCompleted flag, set
 * only after success, turns Install into a close button and disables Browse. Installation reads
 * the path box text rather than the field, so a path typed by hand takes effect.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace SaaS.Installer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Seeds the folder dialog and the path box; Browse updates both, but a path typed into the
        /// box never reaches this field.
        /// </summary>
        private string _targetDirectory;
        /// <summary>
        /// Once true, Install only closes the window and Browse does nothing.
        /// </summary>
        private bool _isCompleted = false;

        public MainWindow()
        {
            InitializeComponent();

            // Default path: %LOCALAPPDATA%\Programs\QuavoBex\SAcc
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _targetDirectory = Path.Combine(localAppData, "Programs", "QuavoBex", "SAcc");
            TxtInstallPath.Text = _targetDirectory;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (_isCompleted) return;

            var dialog = new OpenFolderDialog
            {
                Title = "Select Installation Directory for SAcc ERP:",
                InitialDirectory = _targetDirectory
            };

            if (dialog.ShowDialog() == true)
            {
                _targetDirectory = dialog.FolderName;
                TxtInstallPath.Text = _targetDirectory;
            }
        }

        /// <summary>
        /// Each await resumes on the UI thread, so the status and progress updates between steps
        /// can touch controls directly. Exceptions from any step, including the worker tasks, land
        /// in the final catch, which re-enables the buttons so the user can retry.
        /// </summary>
        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            if (_isCompleted)
            {
                this.Close();
                return;
            }

            // Both buttons stay disabled during the run so a second click cannot start a parallel
            // install or close the window midway.
            BtnInstall.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            PanelProgress.Visibility = Visibility.Visible;
            ProgressBar.Value = 10;
            TxtStatus.Text = "Preparing installation package...";

            try
            {
                // A relative path or forward slashes are resolved to the full path, which the
                // extraction below compares entries against.
                string targetDir = Path.GetFullPath(TxtInstallPath.Text.Trim());

                TxtStatus.Text = "Checking for running instances...";
                ProgressBar.Value = 15;

                // Kill running SAcc.exe processes if any to avoid file locks
                await Task.Run(() =>
                {
                    try
                    {
                        // Runs on a worker thread; each matching process is killed and given up to
                        // 3 seconds to exit, and failures such as denied access or an already
                        // exited process are ignored.
                        foreach (var p in Process.GetProcessesByName("SAcc"))
                        {
                            try { p.Kill(); p.WaitForExit(3000); } catch { }
                        }
                        foreach (var p in Process.GetProcessesByName("SaaS.Desktop"))
                        {
                            try { p.Kill(); p.WaitForExit(3000); } catch { }
                        }
                    }
                    catch { }
                });

                // 1. Clean existing files in target folder but PRESERVE data directory and .db files
                if (Directory.Exists(targetDir))
                {
                    TxtStatus.Text = "Removing previous version files...";
                    ProgressBar.Value = 25;

                    await Task.Run(() =>
                    {
                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(targetDir);
                            // Only top-level files are filtered. Files with extensions .db,
                            // .db-wal, .db-shm or .key, and names starting with "backup", are
                            // kept: "backup_1.zip" survives, "app.dll" is deleted.
                            foreach (FileInfo file in di.GetFiles())
                            {
                                if (!file.Extension.Equals(".db", StringComparison.OrdinalIgnoreCase) &&
                                    !file.Extension.Equals(".db-wal", StringComparison.OrdinalIgnoreCase) &&
                                    !file.Extension.Equals(".db-shm", StringComparison.OrdinalIgnoreCase) &&
                                    !file.Name.StartsWith("backup", StringComparison.OrdinalIgnoreCase) &&
                                    !file.Extension.Equals(".key", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Keeps the running setup from deleting its own executable
                                    // when it is launched from inside the target folder.
                                    string currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                                    if (string.IsNullOrEmpty(currentExe) || !file.FullName.Equals(currentExe, StringComparison.OrdinalIgnoreCase))
                                    {
                                        try { file.Delete(); } catch { }
                                    }
                                }
                            }
                            // Every subfolder except "backups" and "data" is deleted recursively;
                            // a folder that fails to delete is skipped silently, leaving its old
                            // files in place.
                            foreach (DirectoryInfo dir in di.GetDirectories())
                            {
                                if (!dir.Name.Equals("backups", StringComparison.OrdinalIgnoreCase) &&
                                    !dir.Name.Equals("data", StringComparison.OrdinalIgnoreCase))
                                {
                                    try { dir.Delete(true); } catch { }
                                }
                            }
                        }
                        catch { }
                    });
                }
                else
                {
                    Directory.CreateDirectory(targetDir);
                }

                // 2. Extract embedded payload zip
                TxtStatus.Text = "Unpacking ERP components and binaries...";
                ProgressBar.Value = 35;

                await Task.Run(() =>
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // The resource name must match exactly; a missing payload throws, and the user
                    // sees the message in the outer catch.
                    using (Stream resourceStream = assembly.GetManifestResourceStream("app_payload.zip"))
                    {
                        if (resourceStream == null)
                        {
                            throw new InvalidOperationException("Embedded installation payload not found in setup package.");
                        }

                        using (ZipArchive archive = new ZipArchive(resourceStream, ZipArchiveMode.Read))
                        {
                            int total = archive.Entries.Count;
                            int current = 0;

                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                current++;
                                // GetFullPath resolves ".." segments in entry names, so the check
                                // below compares the real destination; entries that fall outside
                                // the target are skipped without notice.
                                string destinationPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                                // Both sides are full paths; the separator keeps a sibling such as
                                // "SAcc2" from passing for "SAcc".
                                if (destinationPath.StartsWith(Path.TrimEndingDirectorySeparator(targetDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                {
                                    // An empty Name means the entry's full name ends in a slash,
                                    // so it describes a folder rather than a file.
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        Directory.CreateDirectory(destinationPath);
                                    }
                                    else
                                    {
                                        string dirName = Path.GetDirectoryName(destinationPath);
                                        if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName))
                                        {
                                            Directory.CreateDirectory(dirName);
                                        }
                                        // Overwrite is on, so a preserved file with the same
                                        // relative path as a zip entry is replaced.
                                        entry.ExtractToFile(destinationPath, true);
                                    }

                                    // Maps extraction onto 35 to 85 percent: with 40 entries, the
                                    // 10th gives 35 + 0.25 × 50 = 47. With zero entries the loop
                                    // never runs, so the division never sees zero.
                                    int progress = 35 + (int)(((double)current / total) * 50);
                                    // Controls can only be changed on the UI thread. Invoke blocks
                                    // the worker until the update is applied, so the captured
                                    // counter still holds this entry's value.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        ProgressBar.Value = progress;
                                        TxtStatus.Text = $"Extracting: {entry.Name} ({current}/{total})";
                                    });
                                }
                            }
                        }
                    }
                });

                // 3. Create Shortcuts & Registry Uninstall Key
                ProgressBar.Value = 90;
                TxtStatus.Text = "Creating Windows desktop & start menu shortcuts...";

                // These paths are built whether or not the files exist; the registry entry and
                // shortcuts point at them unchecked.
                string exePath = Path.Combine(targetDir, "SAcc.exe");
                string uninstallerPath = Path.Combine(targetDir, "SAcc_Setup_v2.4.exe");

                // Save copy of current installer/uninstaller to target directory
                try
                {
                    string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                    // Copies every file beside the running setup that matches the setup name
                    // pattern into the target folder, overwriting older copies.
                    foreach (string file in Directory.GetFiles(currentDir, "SAcc_Setup_v2.4.*"))
                    {
                        string dest = Path.Combine(targetDir, Path.GetFileName(file));
                        File.Copy(file, dest, true);
                    }
                    // The running setup lands under the name the uninstall entry uses, even when
                    // it was renamed on download.
                    if (!File.Exists(uninstallerPath)) File.Copy(Environment.ProcessPath!, uninstallerPath);
                }
                catch { }

                // Register in Control Panel -> Programs & Features
                RegisterControlPanelUninstall(targetDir, exePath, uninstallerPath);

                // IsChecked is a nullable bool; comparing with true treats an indeterminate box as
                // unchecked.
                if (ChkDesktopShortcut.IsChecked == true)
                {
                    string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SAcc ERP.lnk");
                    CreateShortcut(desktopShortcut, exePath, targetDir, "SAcc Enterprise Accounting ERP");
                }

                if (ChkStartMenu.IsChecked == true)
                {
                    // The uninstall shortcut also goes in this start menu folder and passes the
                    // /uninstall flag that App startup looks for.
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuavoBex");
                    if (!Directory.Exists(startMenuDir))
                    {
                        Directory.CreateDirectory(startMenuDir);
                    }
                    string startMenuShortcut = Path.Combine(startMenuDir, "SAcc ERP.lnk");
                    CreateShortcut(startMenuShortcut, exePath, targetDir, "SAcc Enterprise Accounting ERP");

                    string uninstallerShortcut = Path.Combine(startMenuDir, "Uninstall SAcc ERP.lnk");
                    CreateShortcut(uninstallerShortcut, uninstallerPath, targetDir, "Uninstall SAcc Enterprise Accounting ERP", "/uninstall");
                }

                // Completed
                ProgressBar.Value = 100;
                TxtStatus.Text = "✅ SAcc ERP has been installed successfully!";
                TxtStatus.Foreground = System.Windows.Media.Brushes.MediumSeaGreen;
                _isCompleted = true;
                BtnInstall.IsEnabled = true;
                BtnInstall.Content = "✅ Finish & Launch";
                BtnCancel.Visibility = Visibility.Hidden;

                // The window stays open after launching; the Finish button then closes it through
                // the _isCompleted branch.
                if (ChkLaunchAfter.IsChecked == true && File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // Files already extracted stay in place; a retry runs the cleanup again, which
                // removes them except for the preserved kinds.
                MessageBox.Show("Installation encountered an error: " + ex.Message, "Setup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnInstall.IsEnabled = true;
                BtnCancel.IsEnabled = true;
                TxtStatus.Text = "Installation failed. Please retry.";
                TxtStatus.Foreground = System.Windows.Media.Brushes.Crimson;
            }
        }

        /// <summary>
        /// Creates a .lnk file through the WScript.Shell COM object by late binding. If the ProgID
        /// is not registered or any call fails, no shortcut is written and no error is shown. The
        /// icon is taken from the first icon resource of the target file, and arguments are set
        /// only when given.
        /// </summary>
        private void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string description, string arguments = "")
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType);
                    if (shell != null)
                    {
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        shortcut.TargetPath = targetPath;
                        shortcut.WorkingDirectory = workingDirectory;
                        shortcut.Description = description;
                        if (!string.IsNullOrEmpty(arguments))
                        {
                            shortcut.Arguments = arguments;
                        }
                        shortcut.IconLocation = targetPath + ",0";
                        shortcut.Save();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes under HKEY_CURRENT_USER, so no elevation is needed and the entry lists only for
        /// the current user. Both uninstall strings quote the setup path so spaces survive, and add
        /// the /uninstall flag that App startup checks. NoModify and NoRepair hide those options in
        /// the programs list. Any registry failure is swallowed, leaving the install in place but
        /// unlisted.
        /// </summary>
        private void RegisterControlPanelUninstall(string targetDir, string exePath, string uninstallerPath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SAccAccounting"))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "SAcc Accounting ERP", RegistryValueKind.String);
                        key.SetValue("DisplayVersion", "2.4.0", RegistryValueKind.String);
                        key.SetValue("Publisher", "QuavoBex", RegistryValueKind.String);
                        key.SetValue("DisplayIcon", exePath + ",0", RegistryValueKind.String);
                        key.SetValue("InstallLocation", targetDir, RegistryValueKind.String);
                        key.SetValue("UninstallString", "\"" + uninstallerPath + "\" /uninstall", RegistryValueKind.String);
                        key.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" /uninstall", RegistryValueKind.String);
                        key.SetValue("HelpTelephone", "0300-0000000 / 0300-0000001", RegistryValueKind.String);
                        key.SetValue("HelpLink", "mailto:info@vendor.example", RegistryValueKind.String);
                        key.SetValue("URLInfoAbout", "mailto:info@vendor.example", RegistryValueKind.String);
                        key.SetValue("Contact", "QuavoBex Support (0300-0000000)", RegistryValueKind.String);
                        key.SetValue("Comments", "Enterprise Desktop Accounting ERP - Copyrights by QuavoBex", RegistryValueKind.String);
                        key.SetValue("EstimatedSize", 160000, RegistryValueKind.DWord);
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancel is disabled during installation and hidden after success, so it only closes the
        /// window before an install starts or after one fails.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
