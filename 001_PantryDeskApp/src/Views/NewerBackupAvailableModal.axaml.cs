/*
 * A modal view that asks for all the space its parent offers when measured.
 */
using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class NewerBackupAvailableModal : UserControl
{
    public NewerBackupAvailableModal() { InitializeComponent(); }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // Children are still measured above, but their desired size is discarded.
        return availableSize;
    }
}
