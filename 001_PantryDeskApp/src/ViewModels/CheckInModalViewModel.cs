/*
 * Builds a check-in modal that records a new "Completed" service event for a household, dated
 * today. It loads create-mode state into a ServiceEventFormOrchestrator set up for check-in and
 * preselects the given member. The form's properties are exposed through pass-through properties,
 * and its change notifications are re-raised under the same names. Saving needs a finished load
 * and a visit type. The caller awaits Completion: it becomes true after a successful save and
 * false on Cancel or CancelPendingCompletion, and the first result wins.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class CheckInModalViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly ServiceEventFormOrchestrator _form;
    /// <summary>
    /// Continuations run asynchronously, so the caller awaiting Completion never resumes inside a
    /// command handler or inside the save callback.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// True from construction, so Save and Add Note stay disabled until LoadAsync finishes.
    /// </summary>
    private bool _isLoading = true;
    private string _loadErrorMessage = string.Empty;

    private CheckInModalViewModel(AppViewModel app, int householdId, int preselectedMemberId)
    {
        ArgumentNullException.ThrowIfNull(app);
        _app = app;

        _form = new ServiceEventFormOrchestrator(app.ModalService, ServiceEventFormOptions.CheckIn);
        _form.PropertyChanged += OnFormPropertyChanged;

        // SelectedVisitType changes reach this observable through the relay in
        // OnFormPropertyChanged. For example, an empty visit type keeps Save disabled even after
        // loading finishes.
        var canExecuteSave = this.WhenAnyValue(
            x => x.IsLoading,
            x => x.SelectedVisitType,
            (loading, visitType) => !loading && !string.IsNullOrEmpty(visitType));
        SaveCommand = ReactiveCommand.CreateFromTask(ExecuteSaveAsync, canExecuteSave);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);

        // ExecuteAddHouseholdNote needs the loaded EditorState to get the household id.
        var canAddNote = this.WhenAnyValue(x => x.IsLoading, x => x.EditorState,
            (loading, editorState) => !loading && editorState is not null);
        AddHouseholdNoteCommand = ReactiveCommand.Create(ExecuteAddHouseholdNote, canAddNote);

        // Runs on each activation, so reactivating reloads the form. The disposables deactivate
        // the form and stop an unfinished load.
        this.WhenActivated(disposables =>
        {
            _form.Activator.Activate();
            disposables.Add(Disposable.Create(() => _form.Activator.Deactivate()));

            // FromAsync defers LoadAsync until Subscribe is called, and ObserveOn delivers
            // completion on the main thread scheduler.
            var initialLoad = Observable
                .FromAsync(() => LoadAsync(householdId, preselectedMemberId))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe();
            disposables.Add(initialLoad);
        });
    }

    #region Form-delegated properties

    public PantryDeskCore.Services.ServiceEventEditorState? EditorState => _form.EditorState;

    public ObservableCollection<string> AvailableMembers => _form.AvailableMembers;

    public string? SelectedMemberName
    {
        get => _form.SelectedMemberName;
        set => _form.SelectedMemberName = value;
    }

    public ObservableCollection<string> AvailableVisitTypes => _form.AvailableVisitTypes;

    public string SelectedVisitType
    {
        get => _form.SelectedVisitType;
        set => _form.SelectedVisitType = value;
    }

    public DateTime? EventDateLocal
    {
        get => _form.EventDateLocal;
        set => _form.EventDateLocal = value;
    }

    public TimeSpan? EventTimeLocal
    {
        get => _form.EventTimeLocal;
        set => _form.EventTimeLocal = value;
    }

    public string Notes
    {
        get => _form.Notes;
        set => _form.Notes = value;
    }

    public string HouseholdCode => _form.HouseholdCode;

    public int HouseholdSize => _form.HouseholdSize;

    public bool IsEligible => _form.IsEligible;

    public string EligibilityLabel => _form.EligibilityLabel;

    public string LastServiceSummary => _form.LastServiceSummary;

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

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddHouseholdNoteCommand { get; }

    /// <summary>
    /// Resolves the caller with false without saving. It does nothing once Completion is already
    /// set.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    public static CheckInModalViewModel Create(AppViewModel app, int householdId, int preselectedMemberId)
    {
        return new CheckInModalViewModel(app, householdId, preselectedMemberId);
    }

    /// <summary>
    /// Load exceptions become LoadErrorMessage. IsLoading is cleared in finally, so the modal
    /// leaves its loading state even after a failure.
    /// </summary>
    private async Task LoadAsync(int householdId, int preselectedMemberId)
    {
        IsLoading = true;
        LoadErrorMessage = string.Empty;
        _form.ClearSaveErrorMessage();

        try
        {
            // DateTime.Today gives the local date at load time, not at save time.
            // ConfigureAwait(true) keeps the later steps on the UI context.
            var editorState = await _form.LoadForCreateAsync(householdId, DateOnly.FromDateTime(DateTime.Today)).ConfigureAwait(true);
            _form.ApplyEditorState(editorState, preselectedMemberId);
            // Set after ApplyEditorState, so this value wins over anything that call sets. Save
            // also passes "Completed" explicitly.
            _form.SelectedStatus = "Completed";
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
        if (string.IsNullOrEmpty(e.PropertyName)) return;
        this.RaisePropertyChanged(e.PropertyName);
        // "Eligibility" is not a property name on this class, so the two properties derived from
        // it are raised by hand.
        if (e.PropertyName == "Eligibility")
        {
            this.RaisePropertyChanged(nameof(IsEligible));
            this.RaisePropertyChanged(nameof(EligibilityLabel));
        }
    }

    /// <summary>
    /// Completion becomes true only through onSuccess. ConfigureAwait(false) lets the rest of the
    /// command finish off the UI context.
    /// </summary>
    private async Task ExecuteSaveAsync()
    {
        await _form.TrySaveAsync(
            onSuccess: () =>
            {
                _completion.TrySetResult(true);
            },
            explicitStatus: "Completed")
            .ConfigureAwait(false);
    }

    private void ExecuteCancel()
    {
        _form.ClearPendingSaveState();
        _completion.TrySetResult(false);
    }

    private void ExecuteAddHouseholdNote()
    {
        if (EditorState is null) return;
        // The onSaved callback does nothing, so this modal does not refresh after a note is saved.
        var addNoteViewModel = AddEditNoteViewModel.ForAdd(EditorState.Household.Id, onSaved: () => { });
        _app.ModalService.ShowAddEditNote(addNoteViewModel);
    }
}
