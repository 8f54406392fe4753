/*
 * Hosts the service event editor modal: it fills its host, focuses member search on load while a
 * household is still awaited, and forwards each resolved search selection to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class ServiceEventEditorModal : ActivatableUserControl<ServiceEventEditorModalViewModel>
{
    public ServiceEventEditorModal()
    {
        InitializeComponent();

        MemberSearch.SelectionResolved += OnMemberSearchResolved;
        Loaded += OnLoaded;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Fills the host Panel's bounds.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // The modal claims the whole available area instead of its children's desired size.
        return availableSize;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (ViewModel?.IsAwaitingHousehold == true)
        {
            MemberSearch.FocusSearch();
        }
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Removes the handler added in the constructor when the view leaves the visual tree.
        MemberSearch.SelectionResolved -= OnMemberSearchResolved;
    }

    private async void OnMemberSearchResolved(object? sender, PantryDeskCore.Models.MemberSearchResult result)
    {
        if (ViewModel is null) return;
        // Resuming on the captured context keeps the continuation on the UI thread.
        await ViewModel.OnMemberResolvedAsync(result).ConfigureAwait(true);
    }
}
