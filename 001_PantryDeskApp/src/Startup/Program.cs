using System;
using System.IO;
using Avalonia;
using PantryDeskApp.Services;
using PantryDeskCore.Data;
using ReactiveUI.Avalonia;
using Velopack;

namespace PantryDeskApp.Startup;

/// <summary>
/// Entry point: Velopack's install/update hooks first, then crash reporting, then either the app
/// or, when another PantryDesk already holds the data folder, the "already running" notice.
/// </summary>
public static class Program
{
    private const string InstanceLockFileName = "pantrydesk.lock";

    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        SentryMonitoring.Initialize();

        // The lock is held for the life of the process; the OS releases it when the process ends.
        using var instanceLock = TryAcquireInstanceLock();
        if (instanceLock is null)
        {
            return BuildAvaloniaApp<SecondInstanceApp>().StartWithClassicDesktopLifetime(args);
        }

        try
        {
            return BuildAvaloniaApp<App>().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            SentryMonitoring.CaptureException(ex, "main.unhandled");
            SentryMonitoring.Flush();
            throw;
        }
    }

    /// <summary>Used by the Avalonia designer as well as by <see cref="Main"/>.</summary>
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp<App>();

    private static AppBuilder BuildAvaloniaApp<TApp>() where TApp : Application, new() =>
        AppBuilder.Configure<TApp>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();

    /// <summary>
    /// Opens the lock file in the data folder exclusively; null when another process has it.
    /// </summary>
    private static FileStream? TryAcquireInstanceLock()
    {
        var directory = Path.GetDirectoryName(DatabaseManager.GetDatabasePath()) ?? string.Empty;
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(
                Path.Combine(directory, InstanceLockFileName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
