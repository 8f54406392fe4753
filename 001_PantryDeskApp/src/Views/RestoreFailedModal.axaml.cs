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
        // Bindings resolve at runtime, so the data context must supply Message, RetryCommand and
        // CancelRestoreCommand.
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
