using System;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Modal for adding a future pantry visit (APPOINTMENT pairing behavior). Shares orchestration with the forecast modal.
/// </summary>
public sealed class AddAppointmentModalViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly ServiceEventFormOrchestrator _form;
    /// <summary>
    /// RunContinuationsAsynchronously keeps callers awaiting Completion from running inline inside
    /// TrySetResult, so their refresh work never runs in the middle of the save or cancel path that
    /// completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>True after a household has been resolved and the editor state has been loaded.</summary>
    private bool _isHouseholdResolved;

    /// <summary>True while the editor state is being fetched asynchronously.</summary>
    private bool _isLoadingHousehold;

    /// <summary>Non-blank when loading the household editor state fails.</summary>
    private string _householdLoadErrorMessage = string.Empty;

    /// <summary>
    /// Private so callers go through Create; the household is bound later through
    /// OnMemberResolvedAsync rather than at construction.
    /// </summary>
    private AddAppointmentModalViewModel(AppViewModel app)
    {
        ArgumentNullException.ThrowIfNull(app);

        _app = app;
        _form = new ServiceEventFormOrchestrator(app.ModalService, ServiceEventFormOptions.AddAppointment);
        // Forwarding the orchestrator's change events is what makes the pass-through properties
        // below update in the view, since they hold no state of their own.
        _form.PropertyChanged += OnFormPropertyChanged;

        // Save stays disabled until a household has loaded and while a reload is under way, so a
        // save never runs against editor state that is being replaced.
        var canSave = this.WhenAnyValue(
            x => x.IsHouseholdResolved,
            x => x.IsLoadingHousehold,
            (resolved, loading) => resolved && !loading);

        SaveCommand = ReactiveCommand.CreateFromTask(ExecuteSaveAsync, canSave);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);

        // EditorState is part of the condition because the note command reads the household id
        // from it.
        var canAddNote = this.WhenAnyValue(
            x => x.IsLoadingHousehold,
            x => x.IsHouseholdResolved,
            x => x.EditorState,
            (loading, resolved, state) => !loading && resolved && state != null);
        AddHouseholdNoteCommand = ReactiveCommand.Create(ExecuteAddHouseholdNote, canAddNote);

        // The orchestrator is activated and deactivated together with this modal so its
        // subscriptions live only while the modal is shown.
        this.WhenActivated(disposables =>
        {
            _form.Activator.Activate();
            disposables.Add(Disposable.Create(() => _form.Activator.Deactivate()));
        });
    }

    /// <summary>Current editor state from the orchestrator.</summary>
    public ServiceEventEditorState? EditorState => _form.EditorState;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.AvailableMembers" />
    public ObservableCollection<string> AvailableMembers => _form.AvailableMembers;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.SelectedMemberName" />
    public string? SelectedMemberName
    {
        get => _form.SelectedMemberName;
        set => _form.SelectedMemberName = value;
    }

    /// <inheritdoc cref="ServiceEventFormOrchestrator.EventDateLocal" />
    public DateTime? EventDateLocal
    {
        get => _form.EventDateLocal;
        set => _form.EventDateLocal = value;
    }

    /// <inheritdoc cref="ServiceEventFormOrchestrator.EventTimeLocal" />
    public TimeSpan? EventTimeLocal
    {
        get => _form.EventTimeLocal;
        set => _form.EventTimeLocal = value;
    }

    /// <inheritdoc cref="ServiceEventFormOrchestrator.Notes" />
    public string Notes
    {
        get => _form.Notes;
        set => _form.Notes = value;
    }

    /// <inheritdoc cref="ServiceEventFormOrchestrator.HouseholdCode" />
    public string HouseholdCode => _form.HouseholdCode;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.HouseholdSize" />
    public int HouseholdSize => _form.HouseholdSize;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.IsEligible" />
    public bool IsEligible => _form.IsEligible;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.EligibilityLabel" />
    public string EligibilityLabel => _form.EligibilityLabel;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.LastServiceSummary" />
    public string LastServiceSummary => _form.LastServiceSummary;

    /// <inheritdoc cref="ServiceEventFormOrchestrator.SaveErrorMessage" />
    public string SaveErrorMessage => _form.SaveErrorMessage;

    /// <summary>
    /// True after a household has been resolved and the editor state has been loaded.
    /// Controls visibility of the details panel.
    /// </summary>
    public bool IsHouseholdResolved
    {
        get => _isHouseholdResolved;
        private set => this.RaiseAndSetIfChanged(ref _isHouseholdResolved, value);
    }

    /// <summary>True while the editor state is being fetched asynchronously after a member is resolved.</summary>
    public bool IsLoadingHousehold
    {
        get => _isLoadingHousehold;
        private set => this.RaiseAndSetIfChanged(ref _isLoadingHousehold, value);
    }

    /// <summary>Non-blank when loading the household editor state fails.</summary>
    public string HouseholdLoadErrorMessage
    {
        get => _householdLoadErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _householdLoadErrorMessage, value);
    }

    /// <summary>
    /// Completes when the modal closes: <c>true</c> after a successful save (so callers can refresh),
    /// <c>false</c> when the user cancels.
    /// </summary>
    public Task<bool> Completion => _completion.Task;

    /// <summary>Saves the new appointment. Disabled until a household is resolved.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveCommand { get; }

    /// <summary>Closes the modal without creating an appointment.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    /// <summary>Opens the Add Note modal for the resolved household. Disabled until the household is loaded.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddHouseholdNoteCommand { get; }

    /// <summary>
    /// Clears any pending save state and completes <see cref="Completion"/> with <c>false</c>.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        // TrySetResult makes this safe to call after a save or cancel has already completed the
        // task; the first result wins.
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    /// <summary>Opens the modal after resolving a unique persisted person to their household.</summary>
    /// <param name="app">Shell view model for providing ModalService.</param>
    /// <returns>The newly opened modal view model.</returns>
    public static AddAppointmentModalViewModel Create(AppViewModel app)
    {
        return new AddAppointmentModalViewModel(app);
    }

    /// <summary>
    /// Loads the household and its most recent pantry visit from the database for the resolved person,
    /// then populates editor state for the add-appointment path.
    /// Call this once a unique member is confirmed.
    /// </summary>
    /// <param name="result">The resolved member search result from the modal search.</param>
    public async Task OnMemberResolvedAsync(MemberSearchResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Clearing both error texts first keeps a message from an earlier member from showing
        // against the new one.
        IsLoadingHousehold = true;
        HouseholdLoadErrorMessage = string.Empty;
        _form.ClearSaveErrorMessage();

        // When a household is already loaded, the date picked so far becomes the lower bound, so
        // choosing a different member keeps the user's date. On first load the earliest day is
        // tomorrow, e.g. today the 10th gives the 11th.
        var minimumCreateDay = IsHouseholdResolved
            ? DateOnly.FromDateTime(_form.EventDate.DateTime)
            : DateOnly.FromDateTime(DateTime.Today.AddDays(1));

        try
        {
            // ConfigureAwait(true) brings the code back to the UI context, because the property
            // setters below raise change notifications bound to the view.
            var state = await _form.LoadForCreateAsync(result.Household.Id, minimumCreateDay).ConfigureAwait(true);
            _form.ApplyEditorState(state, result.Member.Id);
            IsHouseholdResolved = true;
        }
        catch (Exception ex)
        {
            // A failed load clears the resolved flag, which disables Save and Add Note until a
            // later load succeeds.
            IsHouseholdResolved = false;
            HouseholdLoadErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingHousehold = false;
        }
    }

    private void OnFormPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            return;
        }

        // The name is raised unchanged, so it only reaches the view when this class exposes a
        // property of the same name.
        this.RaisePropertyChanged(e.PropertyName);

        // IsEligible and EligibilityLabel come from Eligibility, so they must be raised by hand
        // when it changes.
        if (e.PropertyName == nameof(ServiceEventFormOrchestrator.Eligibility))
        {
            this.RaisePropertyChanged(nameof(IsEligible));
            this.RaisePropertyChanged(nameof(EligibilityLabel));
        }
    }

    /// <summary>
    /// Persists a new future pantry visit (APPOINTMENT) through the form orchestrator.
    /// Signals completion on success; shows the error text on failure without closing.
    /// </summary>
    private async Task ExecuteSaveAsync()
    {
        // The null argument is passed for the orchestrator's second callback. Completion is set to
        // true only through the success callback; on failure the orchestrator's error text shows
        // and the modal stays open.
        await _form.TrySaveAsync(
            () => _completion.TrySetResult(true),
            null).ConfigureAwait(false);
    }

    /// <summary>Hides the modal without saving and completes <see cref="Completion"/> with <c>false</c>.</summary>
    private void ExecuteCancel()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    /// <summary>
    /// Opens the Add Note modal for the resolved household.
    /// Does nothing if <see cref="EditorState"/> is null.
    /// </summary>
    private void ExecuteAddHouseholdNote()
    {
        if (EditorState == null)
        {
            return;
        }

        // The callback does nothing because this modal needs no refresh after a note is added.
        var noteVm = AddEditNoteViewModel.ForAdd(
            EditorState.Household.Id,
            onSaved: () => { });

        _app.ModalService.ShowAddEditNote(noteVm);
    }
}
