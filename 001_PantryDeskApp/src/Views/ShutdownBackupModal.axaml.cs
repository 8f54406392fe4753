/*
 * Modal view that measures its children but reports the whole offered size, not its content's
 * size.
 */
using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class ShutdownBackupModal : UserControl
{
    public ShutdownBackupModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
