/*
 * Collects a required reason before an action proceeds. Confirm accepts only non-blank trimmed
 * text, then hides the control and hands the reason to the caller. Cancel hides it and notifies
 * the caller.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

public partial class OverrideRequiredModal : UserControl
{
    private readonly Action<string> _onConfirm;
    private readonly Action _onCancel;
    private readonly Action _hide;

    /// <summary>
    /// Uses no-op callbacks, so the control can be built when no caller supplies actions.
    /// </summary>
    public OverrideRequiredModal()
        : this(reason => { }, () => { }, () => { })
    {
    }

    public OverrideRequiredModal(Action<string> onConfirm, Action onCancel, Action hide, string? initialReason = null)
    {
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        _hide = hide;

        InitializeComponent();

        if (!string.IsNullOrWhiteSpace(initialReason))
        {
            ReasonBox.Text = initialReason;
        }
    }

    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // Reporting the full available size makes the control fill its host instead of shrinking
        // to its content.
        return availableSize;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        var reason = ReasonBox.Text?.Trim() ?? string.Empty;
        // A blank reason keeps the modal open and shows the validation message.
        if (string.IsNullOrWhiteSpace(reason))
        {
            ValidationText.IsVisible = true;
            return;
        }

        ValidationText.IsVisible = false;
        // Hiding runs before the callback, so the confirm handler sees the modal already closed.
        _hide();
        _onConfirm(reason);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _hide();
        _onCancel();
    }
}
