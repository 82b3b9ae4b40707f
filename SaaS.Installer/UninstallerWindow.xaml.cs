/*
 * Uninstalls a desktop application for the current user. The constructor chooses the install
 * folder and shows it. The Uninstall button then kills running instances and deletes shortcuts and
 * per-user registry entries. If the user asked for it, it also deletes the local data folder after
 * copying its database to the desktop, and finally it deletes the install folder. These steps run
 * on a thread-pool task, so every control read or update inside it goes through Dispatcher.Invoke.
 * Each step swallows its own exceptions so later steps still run, and a hidden cmd process removes
 * what is left of the folder after a short delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SaaS.Installer
{
    public partial class UninstallerWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and shown in the window; both the in-process deletion and
        /// the delayed rmdir use this value.
        /// </summary>
        private readonly string _targetDirectory;

        public UninstallerWindow(string? customPath = null)
        {
            InitializeComponent();

            // Resolution order is an existing custom path, then the running folder if it holds
            // SAcc.exe, then the default location under LocalApplicationData. A custom path that
            // does not exist falls through to the other two checks.
            if (!string.IsNullOrEmpty(customPath) && Directory.Exists(customPath))
            {
                _targetDirectory = customPath;
            }
            else
            {
                // BaseDirectory normally ends with a separator; trimming it keeps this path in the
                // same form as the other two choices.
                string executablePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                if (File.Exists(Path.Combine(executablePath, "SAcc.exe")))
                {
                    _targetDirectory = executablePath;
                }
                else
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    _targetDirectory = Path.Combine(localAppData, "Programs", "QuavoBex", "SAcc");
                }
            }
            TxtInstallPath.Text = _targetDirectory;
        }

        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            // Written inside the task through Dispatcher.Invoke, because the checkbox can only be
            // read on the UI thread.
            bool wipeData = false;

            // Disabling both buttons stops a second run or a cancel while the task runs; only the
            // outer catch enables them again.
            BtnUninstall.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            PanelProgress.Visibility = Visibility.Visible;
            ProgressBar.Value = 10;
            TxtStatus.Text = "Terminating running application instances...";

            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // Each instance gets up to 3 seconds to exit so its files are unlocked
                        // before deletion. A process that cannot be killed is skipped.
                        foreach (var proc in Process.GetProcessesByName("SAcc"))
                        {
                            try
                            {
                                proc.Kill();
                                proc.WaitForExit(3000);
                            }
                            catch { }
                        }
                    }
                    catch { }

                    this.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = 30;
                        TxtStatus.Text = "Removing Windows shortcuts...";
                    });

                    // 1. Remove desktop shortcut
                    try
                    {
                        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SAcc ERP.lnk");
                        if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
                    }
                    catch { }

                    // 2. Remove Start Menu shortcut folder
                    try
                    {
                        string startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuavoBex");
                        if (Directory.Exists(startMenuFolder)) Directory.Delete(startMenuFolder, true);
                    }
                    catch { }

                    this.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = 50;
                        TxtStatus.Text = "Removing Windows Control Panel uninstall registry...";
                    });

                    // 3. Remove uninstall registry
                    try
                    {
                        // The false argument means an absent entry is not an error.
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SAccAccounting", false);
                    }
                    catch { }

                    // 4. Remove the stored session value
                    try
                    {
                        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionCache", true))
                        {
                            // key is null when SessionCache does not exist, and DeleteValue with
                            // false ignores a missing value, so both cases do nothing.
                            key?.DeleteValue("SecPayload_v2", false);
                        }
                    }
                    catch { }

                    this.Dispatcher.Invoke(() => wipeData = ChkRemoveData.IsChecked == true);

                    if (wipeData)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            ProgressBar.Value = 70;
                            TxtStatus.Text = "Creating emergency safety backup on Desktop and removing data...";
                        });

                        try
                        {
                            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SaaSAccounting");
                            string dbFile = Path.Combine(appDataFolder, "SaaSAccounting_Local.db");

                            // Only a non-empty database is copied, to a name carrying the local
                            // time as yyyyMMdd_HHmmss; overwrite is allowed. The copy and the
                            // delete share one try block, so if the copy throws, the data folder
                            // is kept.
                            if (File.Exists(dbFile) && new FileInfo(dbFile).Length > 0)
                            {
                                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                string backupPath = Path.Combine(desktop, $"SAcc_Emergency_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                                File.Copy(dbFile, backupPath, true);
                            }

                            if (Directory.Exists(appDataFolder))
                            {
                                Directory.Delete(appDataFolder, true);
                            }
                        }
                        catch { }
                    }

                    this.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = 85;
                        TxtStatus.Text = "Deleting application binary files...";
                    });

                    if (Directory.Exists(_targetDirectory))
                    {
                        try
                        {
                            // A recursive delete fails if any file is locked, such as the
                            // uninstaller's own executable when it runs from this folder.
                            Directory.Delete(_targetDirectory, true);
                        }
                        catch
                        {
                            // As a fallback, every file except the running executable is deleted
                            // one by one, so one locked file does not stop the rest. The path
                            // comparison ignores case.
                            string currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                            var files = Directory.GetFiles(_targetDirectory, "*.*", SearchOption.AllDirectories);
                            foreach (var file in files)
                            {
                                if (!string.Equals(file, currentExe, StringComparison.OrdinalIgnoreCase))
                                {
                                    try { File.Delete(file); } catch { }
                                }
                            }

                            // A child path is always longer than its parent's, so sorting by
                            // descending length deletes the deepest folders first.
                            // Directory.Delete with false removes only empty folders, so any
                            // folder still holding a file stays.
                            var dirs = Directory.GetDirectories(_targetDirectory, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length);
                            foreach (var dir in dirs)
                            {
                                try { Directory.Delete(dir, false); } catch { }
                            }
                        }
                    }
                });

                // After the await this code runs on the UI thread again, so controls are set
                // directly.
                ProgressBar.Value = 100;
                TxtStatus.Text = "✅ SAcc ERP has been uninstalled successfully!";
                TxtStatus.Foreground = Brushes.MediumSeaGreen;
                // The message waits for the user before the delayed removal starts, so the
                // uninstaller closes within the removal's one-second delay.
                MessageBox.Show("SAcc Accounting ERP has been successfully removed from your computer.", "Uninstall Complete", MessageBoxButton.OK, MessageBoxImage.Information);

                try
                {
                    // The path is placed inside double quotes on a cmd command line. A path
                    // containing a quote or percent sign is not passed to cmd, and any remaining
                    // files stay in place.
                    if (_targetDirectory.IndexOfAny(new[] { '"', '%' }) < 0)
                    {
                        // cmd waits one second, then removes the whole folder, including files
                        // this process had locked.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c timeout /t 1 /nobreak > nul & rmdir /s /q \"{_targetDirectory}\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                    }
                }
                catch { }

                this.Close();
            }
            catch (Exception ex)
            {
                // Reached by exceptions that the individual steps do not catch, such as the
                // fallback's GetFiles failing. Steps already done are not undone, and the progress
                // panel stays visible.
                MessageBox.Show("Uninstall error: " + ex.Message, "Uninstall Error", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnUninstall.IsEnabled = true;
                BtnCancel.IsEnabled = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without removing anything.
            this.Close();
        }
    }
}
