/*
 * Builds the program's service provider on its own database file in a unique temp folder.
 * StartAsync is the only way to construct one, so every instance is initialized before use, and
 * Dispose removes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using SaaS.Infrastructure;

namespace SaaS.Tests;

/// <summary>
/// The program composed as the desktop composes it, on a SQLite file in a fresh temp folder.
/// </summary>
public sealed class TestApp : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "sacc-tests-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }

    private TestApp()
    {
        Directory.CreateDirectory(Folder);
        Services = new ServiceCollection().AddSaaSApplication(Path.Combine(Folder, "SaaSAccounting_Local.db")).BuildServiceProvider();
    }

    public static async Task<TestApp> StartAsync()
    {
        var app = new TestApp();
        await app.Services.InitializeDatabaseAsync();
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections would keep the file open, and clearing them lets the folder
        // delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
