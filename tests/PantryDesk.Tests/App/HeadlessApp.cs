using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;

[assembly: AvaloniaTestApplication(typeof(PantryDesk.Tests.App.HeadlessApp))]

namespace PantryDesk.Tests.App;

/// <summary>The program's own App (App.axaml resources, view locator) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PantryDeskApp.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
}
