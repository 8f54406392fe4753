/*
 * A confirmation model whose confirm command is enabled only while the typed text matches RESET.
 * Both callbacks are supplied by the caller.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

public sealed class IdCardPrintResetAllConfirmViewModel : ViewModelBase
{
    private readonly Func<Task> _onConfirm;
    private readonly Action _onCancel;
    /// <summary>
    /// Starts empty, so the confirm command starts disabled.
    /// </summary>
    private string _confirmInput = string.Empty;

    public IdCardPrintResetAllConfirmViewModel(Func<Task> onConfirm, Action onCancel)
    {
        _onConfirm = onConfirm ?? throw new ArgumentNullException(nameof(onConfirm));
        _onCancel = onCancel ?? throw new ArgumentNullException(nameof(onCancel));

        // The input is trimmed and then compared ordinally. " RESET " enables the command, but
        // "reset" or "Reset" does not.
        IObservable<bool> canConfirm = this.WhenAnyValue(x => x.ConfirmInput)
            .Select(input => string.Equals(input.Trim(), "RESET", StringComparison.Ordinal));

        ConfirmCommand = ReactiveCommand.CreateFromTask(ExecuteConfirmAsync, canConfirm);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
    }

    public string ConfirmInput
    {
        get => _confirmInput;
        set => this.RaiseAndSetIfChanged(ref _confirmInput, value);
    }

    public bool IsConfirmExecuting { get; private set; }

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private async Task ExecuteConfirmAsync()
    {
        // The flag is true only while the confirm callback runs. The finally clears it even when
        // the callback throws.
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
