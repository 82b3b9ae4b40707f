using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Infrastructure;

namespace SaaS.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The program's services, built once at start by the composition root; every window resolves from it.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The same file MainWindow's backup and the uninstaller work on.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SaaSAccounting");
        Directory.CreateDirectory(dataFolder);
        Services = new ServiceCollection()
            .AddSaaSApplication(Path.Combine(dataFolder, "SaaSAccounting_Local.db"))
            .BuildServiceProvider();
        await Services.InitializeDatabaseAsync();

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
