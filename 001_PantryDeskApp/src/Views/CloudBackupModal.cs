/*
 * Fills all the space its parent offers and, once its card first gets a real width, pins the card
 * to that width so later layout passes keep it fixed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PantryDeskApp.Views;

public partial class CloudBackupModal : UserControl
{
    private bool _cardWidthLocked;

    public CloudBackupModal()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ModalCard.LayoutUpdated += OnModalCardLayoutUpdated;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // Reports the whole offered size rather than the content's desired size.
        return availableSize;
    }

    private void OnModalCardLayoutUpdated(object? sender, EventArgs e)
    {
        // A zero width means the card has not been arranged yet, so wait for a later pass.
        if (_cardWidthLocked || ModalCard.Bounds.Width <= 0) return;
        _cardWidthLocked = true;
        ModalCard.LayoutUpdated -= OnModalCardLayoutUpdated;
        var w = ModalCard.Bounds.Width;
        ModalCard.Width = w;
        ModalCard.MinWidth = w;
        ModalCard.MaxWidth = w;
    }
}
