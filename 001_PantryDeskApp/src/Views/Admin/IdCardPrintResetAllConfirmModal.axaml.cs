/*
 * Confirmation modal view that loads its markup and claims all the space its parent offers during
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace PantryDeskApp.Views.Admin;

public partial class IdCardPrintResetAllConfirmModal : UserControl
{
    public IdCardPrintResetAllConfirmModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children still get measured here, but the returned size ignores their desired size.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
