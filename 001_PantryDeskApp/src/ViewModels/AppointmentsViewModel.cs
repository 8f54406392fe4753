/*
 * Lists appointments from today onward and runs the complete, cancel, edit and add actions through
 * AppViewModel. The selection is stored as an id, and SelectedAppointment looks that id up in the
 * current list. This lets a reload replace every row object and still restore the selection. Row
 * actions are enabled only while an id is set. Each action reloads the list when its dialog
 * reports a change, and the list also loads on every activation of the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Services;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;
using Avalonia.Threading;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Upcoming appointments and actions (Complete, Cancel, Edit).
/// </summary>
public sealed class AppointmentsViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly CheckInService _checkInService = new();
    private readonly ServiceEventEditorService _editorService = new();
    private int? _selectedAppointmentId;

    public AppointmentsViewModel(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        FutureAppointments = [];

        // This only checks that an id is set, not that the id is still in the list, so each action
        // re-checks SelectedAppointment for null.
        var canAct = this.WhenAnyValue(x => x.SelectedAppointmentId, selector: id => id is not null);

        CompleteCommand  = ReactiveCommand.CreateFromTask(ExecuteCompleteAsync, canAct);
        CancelCommand    = ReactiveCommand.CreateFromTask(ExecuteCancelAsync, canAct);
        EditEventCommand = ReactiveCommand.CreateFromTask(ExecuteEditEventAsync, canAct);
        AddAppointmentCommand = ReactiveCommand.CreateFromTask(ExecuteAddAppointmentAsync);

        this.WhenActivated(disposables =>
        {
            // FromAsync defers LoadAsync until subscription, so each activation starts a fresh
            // load that is disposed on deactivation. Errors only go to debug output, and the list
            // keeps its previous rows.
            var reloadSub = Observable.FromAsync(LoadAsync)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => { }, ex => System.Diagnostics.Debug.WriteLine(ex));

            disposables.Add(reloadSub);
        });
    }

    public ObservableCollection<AppointmentRow> FutureAppointments { get; }

    /// <summary>
    /// This does not notify on its own; LoadAsync raises it after rebuilding the collection.
    /// </summary>
    public bool HasFutureAppointments => FutureAppointments.Count > 0;

    /// <summary>Identifies the selected row without storing a view model reference in the collection.</summary>
    public int? SelectedAppointmentId
    {
        get => _selectedAppointmentId;
        private set => this.RaiseAndSetIfChanged(ref _selectedAppointmentId, value);
    }

    public AppointmentRow? SelectedAppointment =>
        _selectedAppointmentId is not { } id
            ? null
            : FutureAppointments.FirstOrDefault(r => r.Id == id);

    public void SelectAppointment(int? serviceEventId)
    {
        // An unchanged id still raises SelectedAppointment, because after a reload the same id can
        // point to a new row object.
        if (_selectedAppointmentId == serviceEventId)
        {
            this.RaisePropertyChanged(nameof(SelectedAppointment));
            return;
        }

        SelectedAppointmentId = serviceEventId;
        this.RaisePropertyChanged(nameof(SelectedAppointment));
    }

    public void ClearAppointmentSelection()
    {
        SelectAppointment(null);
    }

    public ReactiveCommand<Unit, Unit> CompleteCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> EditEventCommand { get; }
    public ReactiveCommand<Unit, Unit> AddAppointmentCommand { get; }

    // ── Data ──────────────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        var rows = await _checkInService.LoadFutureAppointmentsAsync(DateOnly.FromDateTime(DateTime.Today))
            .ConfigureAwait(false);

        // Captured before the UI-thread hop, while the list still holds the old rows.
        var idToRestore = _selectedAppointmentId;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            FutureAppointments.Clear();
            foreach (var r in rows)
                FutureAppointments.Add(r);

            this.RaisePropertyChanged(nameof(HasFutureAppointments));

            if (FutureAppointments.Count == 0)
            {
                ClearAppointmentSelection();
                return;
            }

            if (idToRestore is null)
            {
                this.RaisePropertyChanged(nameof(SelectedAppointment));
                return;
            }

            // If the previously selected id is no longer in the loaded rows, restored is null, so
            // the selection clears and the row actions disable.
            var restored = FutureAppointments.FirstOrDefault(r => r.Id == idToRestore.Value);
            SelectAppointment(restored?.Id);
        });
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    private async Task ExecuteCompleteAsync()
    {
        var selected = SelectedAppointment;
        if (selected is null) return;

        IReadOnlyList<HouseholdNote> alerts;
        using (var conn = DatabaseManager.GetConnection())
        {
            // The connection is disposed before any dialog opens, so it is not held while waiting
            // for the user.
            alerts = HouseholdNoteRepository.GetActiveCheckInAlerts(conn, selected.HouseholdId);
        }

        if (alerts.Count > 0)
        {
            var acknowledged = await _app.ModalService
                .ShowCheckInAlertAsync(alerts)
                .ConfigureAwait(true);

            // Stops if the alert is dismissed without acknowledgement or the session ended while
            // the dialog was open.
            if (!acknowledged || !SessionManager.IsLoggedIn)
                return;
        }

        // The list reloads only when the completion dialog reports that it completed the
        // appointment.
        var completed = await _app.OpenCompleteAppointmentAsync(selected.Id).ConfigureAwait(true);
        if (completed)
            await LoadAsync().ConfigureAwait(true);
    }

    private async Task ExecuteCancelAsync()
    {
        var selected = SelectedAppointment;
        if (selected is null) return;

        if (await _app.OpenCancelAppointmentAsync(selected.Id).ConfigureAwait(true))
            await LoadAsync().ConfigureAwait(true);
    }

    private async Task ExecuteEditEventAsync()
    {
        var selected = SelectedAppointment;
        if (selected is null) return;

        var state      = await _editorService.LoadForEditAsync(selected.Id).ConfigureAwait(true);
        // Execute returns an observable, and FirstAsync awaits its first value, which is whether
        // the editor saved.
        var savedAfter = await _app.OpenServiceEventEditorCommand.Execute(state).FirstAsync();

        if (savedAfter)
            await LoadAsync().ConfigureAwait(true);
    }

    private async Task ExecuteAddAppointmentAsync()
    {
        // The list reloads only when the add dialog reports that an appointment was created.
        if (await _app.OpenAddAppointmentAsync().ConfigureAwait(true))
            await LoadAsync().ConfigureAwait(true);
    }
}
