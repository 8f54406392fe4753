/*
 * A user control whose measure pass reports all available space as its desired size.
 */
using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class RestoreConfirmModal : UserControl
{
    public RestoreConfirmModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Modal viewport must fill available space
        base.MeasureOverride(availableSize);
        // The base call still measures children, but their combined desired size is ignored here.
        return availableSize;
    }
}
