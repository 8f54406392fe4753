/*
 * Loads an existing service event into a ServiceEventFormOrchestrator set up for cancellation and
 * lets the user save it with status "Cancelled" or "NoShow". Activation activates the form and
 * starts the load; deactivation disposes both. Form property changes are re-raised under the same
 * names, so the delegated properties below refresh their bindings. The caller awaits Completion,
 * which becomes true after a successful save and false on Go Back or CancelPendingCompletion; only
 * the first result counts, because every path uses TrySetResult.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Modal for marking a scheduled appointment as cancelled or a no-show. Parallel to CheckInModalViewModel
/// but for statuses other than Completed.
/// </summary>
public sealed class CancelAppointmentModalViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly ServiceEventFormOrchestrator _form;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation from running inline
    /// inside TrySetResult, which is called from command handlers and the save callback.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Starts true so both save commands stay disabled from construction until the first load
    /// finishes.
    /// </summary>
    private bool _isLoading = true;
    private string _loadErrorMessage = string.Empty;

    private CancelAppointmentModalViewModel(AppViewModel app, int serviceEventId)
    {
        ArgumentNullException.ThrowIfNull(app);
        _app = app;

        _form = new ServiceEventFormOrchestrator(app.ModalService, ServiceEventFormOptions.CancelAppointment);
        _form.PropertyChanged += OnFormPropertyChanged;

        var canExecuteSave = this.WhenAnyValue(x => x.IsLoading, loading => !loading);
        MarkCancelledCommand = ReactiveCommand.CreateFromTask(
            () => ExecuteSaveAsync("Cancelled"),
            canExecuteSave);
        MarkNoShowCommand = ReactiveCommand.CreateFromTask(
            () => ExecuteSaveAsync("NoShow"),
            canExecuteSave);
        GoBackCommand = ReactiveCommand.Create(ExecuteGoBack);

        // Needs a loaded EditorState because ExecuteAddHouseholdNote reads the household id from
        // it. EditorState changes reach WhenAnyValue only through the name relay in
        // OnFormPropertyChanged.
        var canAddNote = this.WhenAnyValue(x => x.IsLoading, x => x.EditorState,
            (loading, editorState) => !loading && editorState is not null);
        AddHouseholdNoteCommand = ReactiveCommand.Create(ExecuteAddHouseholdNote, canAddNote);

        // This runs on each activation, so each activation reloads the event. Disposing on
        // deactivation stops an unfinished load subscription and deactivates the form.
        this.WhenActivated(disposables =>
        {
            _form.Activator.Activate();
            disposables.Add(Disposable.Create(() => _form.Activator.Deactivate()));

            // FromAsync does not call LoadAsync until Subscribe is called, so the load starts here
            // and not when the model is built.
            var initialLoad = Observable
                .FromAsync(() => LoadAsync(serviceEventId))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe();
            disposables.Add(initialLoad);
        });
    }

    #region Form-delegated properties

    public PantryDeskCore.Services.ServiceEventEditorState? EditorState => _form.EditorState;

    public string MemberDisplayName => _form.SelectedMemberName;

    public string Notes
    {
        get => _form.Notes;
        set => _form.Notes = value;
    }

    public string HouseholdCode => _form.HouseholdCode;

    public int HouseholdSize => _form.HouseholdSize;

    public string SaveErrorMessage => _form.SaveErrorMessage;

    #endregion

    #region Modal-specific state

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public string LoadErrorMessage
    {
        get => _loadErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _loadErrorMessage, value);
    }

    #endregion

    public Task<bool> Completion => _completion.Task;

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> MarkCancelledCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> MarkNoShowCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GoBackCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddHouseholdNoteCommand { get; }

    /// <summary>
    /// Resolves the caller with false without saving. It has no effect if a save or Go Back has
    /// already resolved Completion.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    public static CancelAppointmentModalViewModel Create(AppViewModel app, int serviceEventId)
    {
        return new CancelAppointmentModalViewModel(app, serviceEventId);
    }

    /// <summary>
    /// ConfigureAwait(true) keeps the code after the await on the UI context, where the form state
    /// and bound properties are updated. Any load exception becomes LoadErrorMessage. The finally
    /// block clears IsLoading on both success and failure.
    /// </summary>
    private async Task LoadAsync(int serviceEventId)
    {
        IsLoading = true;
        LoadErrorMessage = string.Empty;
        _form.ClearSaveErrorMessage();

        try
        {
            var editorState = await _form.LoadForEditAsync(serviceEventId).ConfigureAwait(true);
            // The member the event was scheduled for is passed as the preselected member.
            _form.ApplyEditorState(editorState, editorState.ScheduledForMemberId);
        }
        catch (Exception ex)
        {
            LoadErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnFormPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means that all properties changed. It is dropped here, not
        // forwarded.
        if (string.IsNullOrEmpty(e.PropertyName)) return;
        this.RaisePropertyChanged(e.PropertyName);
        // MemberDisplayName wraps a form property with a different name, so a plain relay would
        // never refresh it.
        if (e.PropertyName == nameof(ServiceEventFormOrchestrator.SelectedMemberName))
        {
            this.RaisePropertyChanged(nameof(MemberDisplayName));
        }
    }

    /// <summary>
    /// Completion is set only inside onSuccess. If that callback is never invoked, the modal stays
    /// open with Completion pending.
    /// </summary>
    private async Task ExecuteSaveAsync(string status)
    {
        await _form.TrySaveAsync(
            onSuccess: () =>
            {
                _completion.TrySetResult(true);
            },
            explicitStatus: status)
            .ConfigureAwait(false);
    }

    private void ExecuteGoBack()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    private void ExecuteAddHouseholdNote()
    {
        if (EditorState is null) return;

        // The onSaved callback does nothing, so saving the note does not reload this modal's
        // state.
        var addNoteViewModel = AddEditNoteViewModel.ForAdd(
            EditorState.Household.Id,
            onSaved: () => { });

        _app.ModalService.ShowAddEditNote(addNoteViewModel);
    }
}
