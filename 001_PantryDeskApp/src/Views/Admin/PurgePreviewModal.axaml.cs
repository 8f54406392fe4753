/*
 * Loads its markup and always reports the full available size as its desired size.
 */
using Avalonia;
using Avalonia.Controls;

namespace PantryDeskApp.Views.Admin;

public partial class PurgePreviewModal : UserControl
{
    public PurgePreviewModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured here, but the base result is ignored.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
