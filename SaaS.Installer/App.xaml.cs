/*
 * Decides at startup whether to open the installer window or the uninstaller window. Uninstall
 * mode is chosen by an uninstall flag in any of three spellings, or by an executable name that
 * contains "uninstall". In that mode, unless it is already the temporary runner, it copies the
 * install folder's top-level files to a new temp folder. It then relaunches the setup copy from
 * there with the temp-runner flag and the install folder as an argument, and shuts down. The
 * relaunched instance skips the copy and passes that folder to UninstallerWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace SaaS.Installer
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Lowercased so the name check ignores case; if the module path is unavailable, the
            // name is empty and only the flags can select uninstall mode.
            string exeName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule?.FileName ?? "").ToLowerInvariant();

            bool uninstallRequested = e.Args.Any(a =>
                a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase));

            if (uninstallRequested || exeName.Contains("uninstall"))
            {
                bool isTempRunner = e.Args.Any(a => a.Equals("/temp_runner", StringComparison.OrdinalIgnoreCase));
                // BaseDirectory ends with a separator; trimming it keeps the quoted relaunch
                // argument from ending in a backslash that would escape the closing quote.
                string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

                // Run the uninstaller from a temporary copy so the installation folder can be cleaned
                if (!isTempRunner && File.Exists(Path.Combine(installDir, "SAcc.exe")))
                {
                    try
                    {
                        string tempDir = Path.Combine(Path.GetTempPath(), "SAcc_Uninstaller_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                        Directory.CreateDirectory(tempDir);

                        foreach (string file in Directory.GetFiles(installDir, "*.*"))
                        {
                            // A file that fails to copy is skipped; whether to relaunch depends
                            // only on the setup copy existing below.
                            try { File.Copy(file, Path.Combine(tempDir, Path.GetFileName(file)), true); } catch { }
                        }

                        string tempSetup = Path.Combine(tempDir, "SAcc_Setup_v2.4.exe");
                        if (File.Exists(tempSetup))
                        {
                            Process.Start(new ProcessStartInfo(tempSetup, "/uninstall /temp_runner \"" + installDir + "\"")
                            {
                                UseShellExecute = true
                            });
                            // Exiting releases this process's hold on its own executable in the
                            // install folder, so the temp copy can remove it.
                            Shutdown();
                            return;
                        }
                    }
                    catch { }
                }

                // Takes the first argument that is no flag (none starts with "/" or "-"); if the temp
                // relaunch failed this is null.
                UninstallerWindow uninstallerWindow = new UninstallerWindow(e.Args.FirstOrDefault(a => !a.StartsWith("/") && !a.StartsWith("-")));
                uninstallerWindow.Show();
                return;
            }

            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }
    }
}
