// Part of the stand-in for ReactiveUI.Avalonia (see ReactiveUI.Avalonia.csproj): ReactiveUI 20.1.1
// has no RxSchedulers class; the app's view models read the main-thread scheduler through it.
using System.Reactive.Concurrency;

namespace ReactiveUI;

/// <summary>
/// The app's view models observe on <see cref="MainThreadScheduler"/>; it is the scheduler that
/// <see cref="Avalonia.AppBuilderExtensions.UseReactiveUI"/> installs as RxApp.MainThreadScheduler.
/// </summary>
public static class RxSchedulers
{
    /// <summary>
    /// The scheduler that runs work on the UI thread.
    /// </summary>
    public static IScheduler MainThreadScheduler => RxApp.MainThreadScheduler;
}
