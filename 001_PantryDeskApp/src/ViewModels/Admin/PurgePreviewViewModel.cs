/*
 * Turns a purge preview result into display lines for the user to confirm. It wraps the caller's
 * confirm and cancel callbacks in commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// Destructive purge confirmation — shown before committing transactional purge.
/// </summary>
public sealed class PurgePreviewViewModel : ViewModelBase
{
    private readonly Func<Task> _onConfirm;
    private readonly Action _onCancel;

    public PurgePreviewViewModel(
        PurgeService.PurgePreviewResult result,
        Func<Task> onConfirm,
        Action onCancel)
    {
        // The preview result and both callbacks are required, so the text properties and commands
        // never see null.
        Result = result ?? throw new ArgumentNullException(nameof(result));
        _onConfirm = onConfirm ?? throw new ArgumentNullException(nameof(onConfirm));
        _onCancel = onCancel ?? throw new ArgumentNullException(nameof(onCancel));

        ConfirmCommand = ReactiveCommand.CreateFromTask(ExecuteConfirmAsync);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
    }

    public PurgeService.PurgePreviewResult Result { get; }

    /// <summary>
    /// These lines are recomputed on each read, but they stay the same because Result is fixed at
    /// construction.
    /// </summary>
    public string SummaryLine =>
        $"{Result.HouseholdCount} households, {Result.ServiceEventCount} service events, {Result.MemberCount} members will be permanently deleted.";

    /// <summary>
    /// An empty id list shows "None.". Otherwise the ids are comma-joined; for example, ids 3 and 8
    /// show as "3, 8".
    /// </summary>
    public string HouseholdIdsLine =>
        Result.HouseholdIds.Count == 0
            ? "None."
            : string.Join(", ", Result.HouseholdIds);

    public IReadOnlyList<string> RetainedPeriods => Result.RetainedPeriods;

    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public bool IsConfirmExecuting { get; private set; }

    private async Task ExecuteConfirmAsync()
    {
        // The flag is true only while the confirm callback runs. The finally clears it even if the
        // purge callback throws.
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
