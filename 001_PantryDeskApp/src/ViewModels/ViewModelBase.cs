using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Base view model for desktop presentation (MVVM with ReactiveUI where needed).
/// </summary>
public abstract class ViewModelBase : ReactiveObject, IActivatableViewModel
{
    /// <summary>
    /// Activator supports ReactiveUI WhenActivated in derived view models.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();
}
