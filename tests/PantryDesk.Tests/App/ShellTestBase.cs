using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Views;
using PantryDeskCore.Security;
using static PantryDesk.Tests.App.StartupFlowTests;

namespace PantryDesk.Tests.App;

/// <summary>
/// A signed-in session: the program's AppViewModel and, once a test needs its modals, the main
/// window whose overlay layer holds them.
/// </summary>
public abstract class ShellTestBase : TestDatabase
{
    private MainWindow? _window;

    protected ShellTestBase(string role)
    {
        SessionManager.Login(role);
        AppModel = new AppViewModel();
    }

    protected AppViewModel AppModel { get; set; }

    public override void Dispose()
    {
        AppModel.StopCloudBackupInterval();
        _window?.Close();
        SessionManager.Logout();
        base.Dispose();
    }

    /// <summary>Shows the main window, whose overlay layer holds the modals.</summary>
    protected OverlayLayer Overlay()
    {
        if (_window is null)
        {
            _window = new MainWindow { DataContext = AppModel };
            _window.Show();
            Dispatcher.UIThread.RunJobs();
        }
        return OverlayLayer.GetOverlayLayer(_window)!;
    }

    /// <summary>The modal on the overlay whose view model is a T other than <paramref name="previous"/>.</summary>
    protected Task<T> Modal<T>(T? previous = null) where T : class =>
        WaitFor<T>(() => Overlay().Children.Select(c => c.DataContext).OfType<T>()
            .FirstOrDefault(m => !ReferenceEquals(m, previous)));

    /// <summary>The household profile modal other than <paramref name="previous"/>, once it has loaded.</summary>
    protected async Task<HouseholdProfileViewModel> ProfileAsync(HouseholdProfileViewModel? previous = null)
    {
        var profile = await Modal(previous);
        await WaitFor<string>(() => profile.IsLoading ? null : "");
        return profile;
    }

    /// <summary>Opens the household's profile as the shell does and returns it once it has loaded.</summary>
    protected Task<HouseholdProfileViewModel> OpenProfileAsync(int householdId)
    {
        Overlay();
        Run(AppModel.OpenProfileCommand, householdId);
        return ProfileAsync();
    }

    /// <summary>A modal without a view model (override reason, unsaved changes).</summary>
    protected Task<TModal> Shown<TModal>(TModal? previous = null) where TModal : Control =>
        WaitFor<TModal>(() => Overlay().Children.OfType<TModal>().FirstOrDefault(m => !ReferenceEquals(m, previous)));
}
