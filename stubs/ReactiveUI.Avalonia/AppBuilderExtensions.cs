// Stand-in for ReactiveUI.Avalonia (see ReactiveUI.Avalonia.csproj): only what the app calls.
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Splat;

namespace ReactiveUI.Avalonia;

/// <summary>
/// Hooks ReactiveUI into an Avalonia app.
/// </summary>
public static class AppBuilderExtensions
{
    /// <summary>
    /// Makes RxApp.MainThreadScheduler run on the Avalonia dispatcher and lets views based on
    /// Avalonia visuals use WhenActivated.
    /// </summary>
    public static AppBuilder UseReactiveUI(this AppBuilder builder)
    {
        return builder.AfterPlatformServicesSetup(_ =>
        {
            RxApp.MainThreadScheduler = new AvaloniaScheduler(Dispatcher.UIThread);
            Locator.CurrentMutable.RegisterConstant(new AvaloniaActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        });
    }
}

/// <summary>
/// Runs scheduled work on the UI thread of the app that installed it, whichever thread schedules it.
/// </summary>
public sealed class AvaloniaScheduler : LocalScheduler
{
    private readonly Dispatcher _dispatcher;

    public AvaloniaScheduler(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        var result = new SingleAssignmentDisposable();
        var cancelled = new BooleanDisposable();

        if (dueTime <= TimeSpan.Zero)
        {
            _dispatcher.Post(() =>
            {
                if (!cancelled.IsDisposed)
                {
                    result.Disposable = action(this, state);
                }
            });
            return new CompositeDisposable(cancelled, result);
        }

        var timer = new DispatcherTimer(dueTime, DispatcherPriority.Default, _dispatcher, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            if (!cancelled.IsDisposed)
            {
                result.Disposable = action(this, state);
            }
        });
        return new CompositeDisposable(cancelled, Disposable.Create(timer.Stop), result);
    }
}

/// <summary>
/// A view that is an Avalonia visual is active while it is attached to the visual tree.
/// </summary>
public sealed class AvaloniaActivationForViewFetcher : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(Visual).IsAssignableFrom(view) ? 10 : 0;

    public IObservable<bool> GetActivationForView(IActivatableView view)
    {
        if (view is not Visual visual)
        {
            return Observable.Return(false);
        }

        var attached = Observable.FromEventPattern<VisualTreeAttachmentEventArgs>(
                h => visual.AttachedToVisualTree += h,
                h => visual.AttachedToVisualTree -= h)
            .Select(_ => true);
        var detached = Observable.FromEventPattern<VisualTreeAttachmentEventArgs>(
                h => visual.DetachedFromVisualTree += h,
                h => visual.DetachedFromVisualTree -= h)
            .Select(_ => false);

        return Observable.Defer(() => Observable.Return(visual.IsAttachedToVisualTree()))
            .Concat(attached.Merge(detached))
            .DistinctUntilChanged();
    }
}
