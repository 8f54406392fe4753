/*
 * Confirmation modal view whose measurement reports all the space offered, not its content's size.
 */
using Avalonia.Controls;

namespace PantryDeskApp.Views.Admin;

public partial class IdCardPrintDeleteConfirmModal : UserControl
{
    public IdCardPrintDeleteConfirmModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured here, but the size they want is ignored.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
