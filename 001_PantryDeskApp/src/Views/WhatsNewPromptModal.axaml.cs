/*
 * A user control that measures its children but always asks for all the space it is offered.
 */
using Avalonia;
using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class WhatsNewPromptModal : UserControl
{
    public WhatsNewPromptModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children still get measured here, but the size the base computes is discarded.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
