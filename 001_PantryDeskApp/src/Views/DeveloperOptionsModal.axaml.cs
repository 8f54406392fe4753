/*
 * Pins the modal card to the width it first lays out at, so later content changes cannot resize
 * it, and reports all available space as the control's own size.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

public partial class DeveloperOptionsModal : UserControl
{
    private bool _cardWidthLocked;

    public DeveloperOptionsModal()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ModalCard.LayoutUpdated += OnModalCardLayoutUpdated;
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured, but the full offered size is returned.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void OnModalCardLayoutUpdated(object? sender, System.EventArgs e)
    {
        // Layout passes before the card has a positive width are ignored.
        if (_cardWidthLocked || ModalCard.Bounds.Width <= 0)
            return;

        _cardWidthLocked = true;
        // The handler detaches after the first lock, so later passes never re-run it.
        ModalCard.LayoutUpdated -= OnModalCardLayoutUpdated;
        var width = ModalCard.Bounds.Width;
        ModalCard.Width = width;
        ModalCard.MinWidth = width;
        ModalCard.MaxWidth = width;
    }
}
