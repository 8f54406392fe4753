/*
 * Holds the prompt text and a bulk-note flag for a delete confirmation. It wraps the caller's
 * confirm and cancel callbacks in ReactiveUI commands.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

public sealed class IdCardPrintDeleteConfirmViewModel : ViewModelBase
{
    private readonly Func<Task> _onConfirm;
    private readonly Action _onCancel;

    public IdCardPrintDeleteConfirmViewModel(
        string promptText,
        bool showBulkCursorNote,
        Func<Task> onConfirm,
        Action onCancel)
    {
        PromptText = promptText ?? throw new ArgumentNullException(nameof(promptText));
        ShowBulkCursorNote = showBulkCursorNote;
        // Both callbacks are required, so the commands can never invoke a null delegate.
        _onConfirm = onConfirm ?? throw new ArgumentNullException(nameof(onConfirm));
        _onCancel = onCancel ?? throw new ArgumentNullException(nameof(onCancel));

        ConfirmCommand = ReactiveCommand.CreateFromTask(ExecuteConfirmAsync);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
    }

    public string PromptText { get; }

    /// <summary>True when cursor reset applies (multiple batch rows selected).</summary>
    public bool ShowBulkCursorNote { get; }

    public bool IsConfirmExecuting { get; private set; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private async Task ExecuteConfirmAsync()
    {
        // The flag is true only while the confirm callback runs. The finally resets it even if the
        // callback throws. ConfigureAwait(true) resumes on the captured context, so the reset
        // happens there too.
        IsConfirmExecuting = true;
        try
        {
            await _onConfirm().ConfigureAwait(true);
        }
        finally
        {
            IsConfirmExecuting = false;
        }
    }

    private void ExecuteCancel()
    {
        _onCancel();
    }
}
