/*
 * Modal that asks whether to discard unsaved edits; each button hides the modal first, then runs
 * the caller's discard or keep-editing action.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

public partial class UnsavedChangesModal : UserControl
{
    private readonly Action _onDiscard;
    private readonly Action _onKeepEditing;
    private readonly Action _hide;

    /// <summary>
    /// With no arguments, all three actions are no-ops, so the buttons do nothing.
    /// </summary>
    public UnsavedChangesModal() : this(() => { }, () => { }, () => { }) { }

    public UnsavedChangesModal(Action onDiscard, Action onKeepEditing, Action hide)
    {
        _onDiscard = onDiscard;
        _onKeepEditing = onKeepEditing;
        _hide = hide;
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured, but the modal reports the whole available size.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void OnDiscardClick(object? sender, RoutedEventArgs e)
    {
        _hide();
        _onDiscard();
    }

    private void OnKeepEditingClick(object? sender, RoutedEventArgs e)
    {
        _hide();
        _onKeepEditing();
    }
}
