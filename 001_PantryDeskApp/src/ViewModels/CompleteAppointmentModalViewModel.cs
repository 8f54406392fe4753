/*
 * Backs an inline dialog for marking a scheduled service event as completed. It wraps a
 * ServiceEventFormOrchestrator configured for completing appointments, forwards most properties to
 * it and re-raises its change notifications. On activation it activates the form and loads the
 * event. Completion resolves true after a successful save and false on cancel; only the first
 * result counts. Instances are built through Create.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels
{
    /// <summary>Modal state for completing a Calendar appointment (inline, no navigation).</summary>
    public sealed class CompleteAppointmentModalViewModel : ViewModelBase
    {
        private readonly AppViewModel _app;
        private readonly ServiceEventFormOrchestrator _form;
        /// <summary>
        /// RunContinuationsAsynchronously stops code awaiting Completion from running inline inside
        /// the save or cancel call that sets the result.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Starts true, so Save and Add Note stay disabled until the first load finishes.
        /// </summary>
        private bool _isLoading = true;
        private string _loadErrorMessage = string.Empty;

        private CompleteAppointmentModalViewModel(AppViewModel app, int serviceEventId)
        {
            ArgumentNullException.ThrowIfNull(app);
            _app = app;
            _form = new ServiceEventFormOrchestrator(app.ModalService, ServiceEventFormOptions.CompleteAppointment);
            _form.PropertyChanged += OnFormPropertyChanged;

            // Save is enabled only after loading and with a non-empty visit type. For example,
            // loading false with "Regular" selected enables it; an empty visit type disables it.
            var canSave = this.WhenAnyValue(x => x.IsLoading, x => x.SelectedVisitType,
                (loading, visitType) => !loading && !string.IsNullOrEmpty(visitType));
            SaveCommand = ReactiveCommand.CreateFromTask(ExecuteSaveAsync, canSave);
            CancelCommand = ReactiveCommand.Create(ExecuteCancel);
            var canAddHouseholdNote = this.WhenAnyValue(x => x.IsLoading, x => x.EditorState,
                (loading, state) => !loading && state != null);
            AddHouseholdNoteCommand = ReactiveCommand.Create(ExecuteAddHouseholdNote, canAddHouseholdNote);

            // Each activation activates the form and starts a fresh load. Deactivation disposes
            // both the form activation and the load subscription.
            this.WhenActivated(disposables =>
            {
                _form.Activator.Activate();
                disposables.Add(System.Reactive.Disposables.Disposable.Create(() => _form.Activator.Deactivate()));
                var sub = System.Reactive.Linq.Observable
                    .FromAsync(() => LoadAsync(serviceEventId))
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .Subscribe();
                disposables.Add(sub);
            });
        }

        /// <summary>
        /// These properties read through to _form. Views learn of changes through
        /// OnFormPropertyChanged, which re-raises the form's property names unchanged, so the names
        /// here must match the form's.
        /// </summary>
        public ServiceEventEditorState? EditorState => _form.EditorState;
        public ObservableCollection<string> AvailableVisitTypes => _form.AvailableVisitTypes;
        public string? SelectedVisitType
        {
            get => _form.SelectedVisitType;
            set => _form.SelectedVisitType = value;
        }
        public ObservableCollection<string> AvailableMembers => _form.AvailableMembers;
        public string? SelectedMemberName
        {
            get => _form.SelectedMemberName;
            set => _form.SelectedMemberName = value;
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
        public string? Notes
        {
            get => _form.Notes;
            set => _form.Notes = value;
        }
        public string? HouseholdCode => _form.HouseholdCode;
        public int HouseholdSize => _form.HouseholdSize;
        public bool IsEligible => _form.IsEligible;
        public string EligibilityLabel => _form.EligibilityLabel;
        public string? LastServiceSummary => _form.LastServiceSummary;
        public string? SaveErrorMessage => _form.SaveErrorMessage;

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

        public Task<bool> Completion => _completion.Task;

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SaveCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddHouseholdNoteCommand { get; }

        /// <summary>
        /// Same effect as CancelCommand, available to callers outside the view. It has no effect on
        /// Completion if a result is already set.
        /// </summary>
        internal void CancelPendingCompletion()
        {
            _form.ClearPendingSaveState();
            _completion.TrySetResult(false);
        }

        public static CompleteAppointmentModalViewModel Create(AppViewModel app, int serviceEventId) =>
            new(app, serviceEventId);

        /// <summary>
        /// ConfigureAwait(true) resumes on the captured context before the form state and bound
        /// properties are set. The scheduled member id becomes the initial member selection. The
        /// status is forced to "Completed" after the state is applied. Any exception message goes
        /// into LoadErrorMessage, and IsLoading is cleared whether or not the load succeeds.
        /// </summary>
        private async Task LoadAsync(int serviceEventId)
        {
            IsLoading = true;
            LoadErrorMessage = string.Empty;
            _form.ClearSaveErrorMessage();
            try
            {
                var state = await _form.LoadForEditAsync(serviceEventId).ConfigureAwait(true);
                _form.ApplyEditorState(state, state.ScheduledForMemberId);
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

        /// <summary>
        /// Notifications with a null or empty property name are ignored. A change to the form's
        /// Eligibility also raises IsEligible and EligibilityLabel, because those names differ from
        /// the form's.
        /// </summary>
        private void OnFormPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName))
                return;
            this.RaisePropertyChanged(e.PropertyName);
            if (e.PropertyName == nameof(ServiceEventFormOrchestrator.Eligibility))
            {
                this.RaisePropertyChanged(nameof(IsEligible));
                this.RaisePropertyChanged(nameof(EligibilityLabel));
            }
        }

        /// <summary>
        /// Completion becomes true only through onSuccess. If the save does not call it, Completion
        /// stays pending.
        /// </summary>
        private async Task ExecuteSaveAsync()
        {
            await _form.TrySaveAsync(
                    onSuccess: () => _completion.TrySetResult(true),
                    explicitStatus: "Completed")
                .ConfigureAwait(false);
        }

        private void ExecuteCancel()
        {
            _form.ClearPendingSaveState();
            _completion.TrySetResult(false);
        }

        /// <summary>
        /// Opens a separate add-note dialog for the loaded household. The completion callback is
        /// empty, so nothing here refreshes after the note is saved.
        /// </summary>
        private void ExecuteAddHouseholdNote()
        {
            if (EditorState == null)
                return;

            var addNote = AddEditNoteViewModel.ForAdd(EditorState.Household.Id, () => { });
            _app.ModalService.ShowAddEditNote(addNote);
        }
    }
}
