using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class UpdateAvailableModal : UserControl
{
    public UpdateAvailableModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Call base to ensure proper measurement
        base.MeasureOverride(availableSize);
        // The base result is discarded, so this control's desired size is whatever the parent
        // offers, not its content's size.
        return availableSize;
    }
}
