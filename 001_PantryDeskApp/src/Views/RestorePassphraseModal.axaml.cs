/*
 * Avalonia control that claims all the space its parent offers, not just what its content needs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

public partial class RestorePassphraseModal : UserControl
{
    public RestorePassphraseModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are still measured here, but their combined desired size is ignored.
        base.MeasureOverride(availableSize);

        return availableSize;
    }
}
