using Avalonia.Controls;

namespace PantryDeskApp.Views;

/// <summary>
/// Shown when restoring from a recent checkpoint cannot finish. Offers
/// <b>Retry</b> and <b>Cancel restore</b>, both bound to commands on the data context.
/// </summary>
public partial class RestoreFailedModal : UserControl
{
    public RestoreFailedModal()
    {
        // Compiled bindings read Reason, RetryCommand and CancelCommand from
        // RestoreFailedModalViewModel.
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Take all the available space so the dimmed overlay covers the host.
        base.MeasureOverride(availableSize);
        // The host must pass a finite size; returning an infinite one from measure makes layout
        // throw.
        return availableSize;
    }
}
