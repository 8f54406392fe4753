/*
 * Shows a lone AlreadyRunningWindow as the whole UI, with no view model or startup work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PantryDeskApp;

/// <summary>
/// Minimal UI when another instance already holds the data directory lock.
/// </summary>
public partial class SecondInstanceApp : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new AlreadyRunningWindow();
            // Closing that window ends the process.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
