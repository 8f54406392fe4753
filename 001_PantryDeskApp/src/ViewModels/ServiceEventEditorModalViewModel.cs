/*
 * Drives a modal that creates or edits a service event and reports the outcome through the
 * `Completion` task. One of four factory methods builds the view model. It either queues a load
 * that runs on activation, starts in a member-search state that `OnMemberResolvedAsync` later
 * fills, or applies a state that is already loaded. Form values, option lists and eligibility live
 * in a `ServiceEventFormOrchestrator`, whose change notifications are re-raised here under the
 * same names. The Save, Cancel and Add Note commands are enabled or disabled by this class's
 * loading flags. `Completion` ends true through the save callback, and false on cancel, on an
 * initial load failure or through `CancelPendingCompletion`.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PantryDeskApp.Services;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Thin orchestration ViewModel for the service-event create/edit modal.
/// Runs eligibility checks and post-save workflows while delegating form state/defaults to <see cref="ServiceEventFormOrchestrator"/>.
/// </summary>
public sealed class ServiceEventEditorModalViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly ServiceEventFormOrchestrator _form;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting `Completion` from running inline inside
    /// the save or cancel call that completes it. Only the first TrySetResult takes effect, so
    /// later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Set by `ForCreate` and `ForEdit` as a deferred loader; it runs on activation and is cleared
    /// afterwards.
    /// </summary>
    private System.Func<Task<ServiceEventEditorState>>? _pendingLoad;
    private string _eventPanelTitle = "Create Event";
    /// <summary>
    /// Starts true, so Save stays disabled until a load finishes; `FromState` and
    /// `ForCreateWithMemberSearch` clear it immediately.
    /// </summary>
    private bool _isLoading = true;
    private bool _isAwaitingHousehold;
    private bool _isLoadingHousehold;
    private string _householdLoadErrorMessage = string.Empty;

    private ServiceEventEditorModalViewModel(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _form = new ServiceEventFormOrchestrator(app.ModalService, ServiceEventFormOptions.GenericEditor);

        // Every form property change is forwarded so bindings on the delegating properties below
        // update.
        _form.PropertyChanged += OnFormPropertyChanged;

        // Save is enabled only when no member search is pending, no household or initial load is
        // running, and the form holds an editor state.
        var canSave = this
            .WhenAnyValue(
                x => x.IsAwaitingHousehold,
                x => x.IsLoadingHousehold,
                x => x.IsLoading,
                x => x.EditorState,
                (awaiting, loadingHousehold, loading, state) =>
                    !awaiting && !loadingHousehold && !loading && state != null);

        SaveCommand = ReactiveCommand.CreateFromTask(ExecuteSaveAsync, canSave);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);

        // Adding a note needs `EditorState`, because the note is attached to that state's
        // household.
        var canAddNote = this
            .WhenAnyValue(
                x => x.IsLoading,
                x => x.EditorState,
                (loading, state) => !loading && state != null);

        AddHouseholdNoteCommand = ReactiveCommand.Create(ExecuteAddHouseholdNote, canAddNote);

        // The form is activated together with this view model, and its deactivation is tied to
        // this activation's disposables.
        this.WhenActivated(disposables =>
        {
            _form.Activator.Activate();
            disposables.Add(System.Reactive.Disposables.Disposable.Create(() => _form.Activator.Deactivate()));

            // Only instances built with a deferred loader start a load. The subscription is
            // disposed on deactivation, and a load already done leaves `_pendingLoad` null.
            if (_pendingLoad != null)
            {
                var loadSub = System.Reactive.Linq.Observable
                    .FromAsync(LoadInitialStateAsync)
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .Subscribe();
                disposables.Add(loadSub);
            }
        });
    }

    public string EventPanelTitle
    {
        get => _eventPanelTitle;
        private set => this.RaiseAndSetIfChanged(ref _eventPanelTitle, value);
    }

    public string MemberHeaderText
    {
        get
        {
            if (IsAwaitingHousehold)
            {
                // While no household is chosen, the header asks for a search instead of naming a
                // member.
                return "Search for a Member";
            }

            // Falls back to the literal "member" when no name is selected. For example, in Create
            // mode with no selection the header reads "Creating event for member".
            var memberName = string.IsNullOrEmpty(SelectedMemberName) ? "member" : SelectedMemberName;
            return EditorState?.Mode == ServiceEventEditorMode.Create
                ? $"Creating event for {memberName}"
                : $"Editing event for {memberName}";
        }
    }

    public bool IsAwaitingHousehold
    {
        get => _isAwaitingHousehold;
        private set => this.RaiseAndSetIfChanged(ref _isAwaitingHousehold, value);
    }

    public bool IsLoadingHousehold
    {
        get => _isLoadingHousehold;
        private set => this.RaiseAndSetIfChanged(ref _isLoadingHousehold, value);
    }

    public string HouseholdLoadErrorMessage
    {
        get => _householdLoadErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _householdLoadErrorMessage, value);
    }

    public ServiceEventEditorState? EditorState => _form.EditorState;
    public ObservableCollection<string> AvailableMembers => _form.AvailableMembers;
    public ObservableCollection<string> AvailableEventTypes => _form.AvailableEventTypes;
    public ObservableCollection<string> AvailableVisitTypes => _form.AvailableVisitTypes;
    public ObservableCollection<string> AvailableStatuses => _form.AvailableStatuses;

    public string? SelectedMemberName
    {
        get => _form.SelectedMemberName;
        set => _form.SelectedMemberName = value;
    }

    public string? SelectedEventType
    {
        get => _form.SelectedEventType;
        set => _form.SelectedEventType = value;
    }

    public string? SelectedVisitType
    {
        get => _form.SelectedVisitType;
        set => _form.SelectedVisitType = value;
    }

    public string? SelectedStatus
    {
        get => _form.SelectedStatus;
        set => _form.SelectedStatus = value;
    }

    public DateTimeOffset EventDate
    {
        get => _form.EventDate;
        set => _form.EventDate = value;
    }

    public DateTime? EventDateLocal
    {
        get => _form.EventDateLocal;
        set => _form.EventDateLocal = value;
    }

    public TimeOnly EventTime
    {
        get => _form.EventTime;
        set => _form.EventTime = value;
    }

    public TimeSpan? EventTimeLocal
    {
        get => _form.EventTimeLocal;
        set => _form.EventTimeLocal = value;
    }

    public string? Notes
    {
        get => _form.Notes;
        set => _form.Notes = value;
    }

    public string? HouseholdCode => _form.HouseholdCode;
    public int HouseholdSize => _form.HouseholdSize;
    public bool IsEligible => _form.IsEligible;
    public string EligibilityLabel => _form.EligibilityLabel;
    public string LastServiceSummary => _form.LastServiceSummary;
    public bool IsVisitTypeVisible => _form.IsVisitTypeVisible;
    public string SaveErrorMessage => _form.SaveErrorMessage;

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public Task<bool> Completion => _completion.Task;

    /// <summary>
    /// Ends the modal as cancelled from outside, with the same effect as the Cancel command.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddHouseholdNoteCommand { get; }

    public static ServiceEventEditorModalViewModel ForCreate(AppViewModel app, int householdId, DateOnly date)
    {
        var vm = new ServiceEventEditorModalViewModel(app);
        vm._eventPanelTitle = "Create Event";
        vm.RaisePropertyChanged(nameof(EventPanelTitle));
        // The lambda captures `vm`, `householdId` and `date`; nothing is fetched until the view
        // activates.
        vm._pendingLoad = () => vm._form.LoadForCreateAsync(householdId, date);
        return vm;
    }

    public static ServiceEventEditorModalViewModel ForCreateWithMemberSearch(AppViewModel app)
    {
        var vm = new ServiceEventEditorModalViewModel(app)
        {
            _eventPanelTitle = "Create Event"
        };
        vm.RaisePropertyChanged(nameof(EventPanelTitle));

        // Starting in the awaiting state disables Save, and `IsLoading` is cleared because no
        // deferred load exists for this path.
        vm.IsAwaitingHousehold = true;
        vm.IsLoading = false;
        vm.RaisePropertyChanged(nameof(MemberHeaderText));
        return vm;
    }

    /// <summary>
    /// Called once a member is picked. It loads a create-mode state for that member's household
    /// dated today, then preselects the picked member.
    /// </summary>
    public async Task OnMemberResolvedAsync(MemberSearchResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        IsLoadingHousehold = true;
        HouseholdLoadErrorMessage = string.Empty;
        _form.ClearSaveErrorMessage();

        try
        {
            var state = await _form.LoadForCreateAsync(result.Household.Id, DateOnly.FromDateTime(DateTime.Today))
                .ConfigureAwait(true);
            _form.ApplyEditorState(state, result.Member.Id);
            IsAwaitingHousehold = false;
            this.RaisePropertyChanged(nameof(MemberHeaderText));
        }
        catch (Exception ex)
        {
            // On failure, `IsAwaitingHousehold` stays true, so the user can pick again while the
            // error message is shown.
            HouseholdLoadErrorMessage = ex.Message;
        }
        finally
        {
            // Always cleared, so Save can re-enable after both success and failure.
            IsLoadingHousehold = false;
        }
    }

    public static ServiceEventEditorModalViewModel ForEdit(AppViewModel app, int serviceEventId)
    {
        var vm = new ServiceEventEditorModalViewModel(app);
        vm._eventPanelTitle = "Edit Event";
        vm.RaisePropertyChanged(nameof(EventPanelTitle));
        vm._pendingLoad = () => vm._form.LoadForEditAsync(serviceEventId);
        return vm;
    }

    /// <summary>Construct a ViewModel synchronously from an already-loaded state.</summary>
    public static ServiceEventEditorModalViewModel FromState(AppViewModel app, ServiceEventEditorState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var vm = new ServiceEventEditorModalViewModel(app)
        {
            _eventPanelTitle = state.Mode == ServiceEventEditorMode.Create ? "Create Event" : "Edit Event"
        };
        vm.RaisePropertyChanged(nameof(EventPanelTitle));
        // `ScheduledForMemberId` from the state chooses the preselected member.
        vm._form.ApplyEditorState(state, state.ScheduledForMemberId);
        vm.IsLoading = false;
        return vm;
    }

    private void OnFormPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty name (an all-properties change) is not forwarded.
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            return;
        }

        // Re-raising under the form's own name works because each delegating property here shares
        // its name with the form property.
        this.RaisePropertyChanged(e.PropertyName);

        switch (e.PropertyName)
        {
            // These changes can alter the header text or the eligibility result, so the derived
            // properties are raised as well.
            case nameof(SelectedMemberName):
            case nameof(EditorState):
            case nameof(SelectedStatus):
            case nameof(SelectedVisitType):
            case nameof(ServiceEventFormOrchestrator.Eligibility):
                this.RaisePropertyChanged(nameof(MemberHeaderText));
                this.RaisePropertyChanged(nameof(IsEligible));
                this.RaisePropertyChanged(nameof(EligibilityLabel));
                break;
        }
    }

    private async Task LoadInitialStateAsync()
    {
        // With no deferred loader there is nothing to wait for, so loading ends at once.
        if (_pendingLoad == null) { IsLoading = false; return; }
        IsLoading = true;
        _form.ClearSaveErrorMessage();
        try
        {
            var state = await _pendingLoad().ConfigureAwait(true);
            _form.ApplyEditorState(state, state.ScheduledForMemberId);
        }
        catch (Exception ex)
        {
            // A failed initial load leaves the message visible on the form but ends `Completion`
            // as false straight away.
            _form.SetSaveErrorMessage(ex.Message);
            _completion.TrySetResult(false);
        }
        finally
        {
            IsLoading = false;
            // Clearing the loader keeps a later reactivation from loading and overwriting the form
            // again.
            _pendingLoad = null;
        }
    }

    private async Task ExecuteSaveAsync()
    {
        // The form receives a callback that completes `Completion` with true when the form invokes
        // it.
        await _form.TrySaveAsync(() => _completion.TrySetResult(true)).ConfigureAwait(false);
    }

    private void ExecuteCancel()
    {
        // Pending save state is cleared before completing, matching `CancelPendingCompletion`.
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    private void ExecuteAddHouseholdNote()
    {
        if (EditorState == null)
        {
            return;
        }

        // The note dialog targets the household of the current editor state and passes a no-op
        // completion callback.
        var nvm = AddEditNoteViewModel.ForAdd(EditorState.Household.Id, () => { });
        _app.ModalService.ShowAddEditNote(nvm);
    }
}
