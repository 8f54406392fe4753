/*
 * Shows the application's dialogs as full-size controls inside one Avalonia overlay layer, using
 * ZIndex to decide which dialog draws on top. Initialize must receive the layer first; until then
 * every Show method returns without doing anything, except that the check-in alert reports true to
 * its callback at once. Each dialog kind has one tracked field. Its Show method first hides any
 * earlier instance and then adds a new one, and its Hide method removes the control and clears the
 * field, so at most one instance of each kind is tracked at a time. The WaitFor…Async methods pair
 * a Show call with a TaskCompletionSource that completes when the view model raises
 * ChoiceRequested or when the caller's token is cancelled. CloseAllContentOverlays tells live view
 * models to stop their pending work, then empties the layer and forgets every tracked instance.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using PantryDeskApp.ViewModels;
using PantryDeskApp.ViewModels.Admin;
using PantryDeskApp.ViewModels.Reports;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PantryDeskApp.Views;
using PantryDeskApp.Views.Admin;
using PantryDeskApp.Views.Reports;
using PantryDeskCore.Application;
using PantryDeskCore.Services;

namespace PantryDeskApp.Services;

/// <summary>
/// A single instance owns the overlay layer and the references to the dialogs on it, so all opening
/// and closing of these dialogs should go through the same instance.
/// </summary>
public sealed class OverlayModalService
{
    // Index includes every z-order level referenced on modal controls (not only names that differ from default).
    private const int ZIndexHouseholdProfile = 1;
    /// <summary>
    /// Several levels share a value. Household profile, check-in alert and default are all 1, and
    /// ZIndexHouseholdProfile is the level used by most dialogs here. Dialogs on the same level
    /// stack in the order they were added to the layer, so the one added last draws on top.
    /// </summary>
    private const int ZIndexCheckInAlert = 1;
    /// <summary>
    /// The note editor and the member editor are both on level 2, which puts them above any level-1
    /// dialog that is open at the same time.
    /// </summary>
    private const int ZIndexAddEditNote = 2;
    private const int ZIndexMemberEditor = 2;
    /// <summary>
    /// Level 3 is also used for the restore confirmation, so that dialog and the unsaved-changes
    /// prompt draw above the level-2 editors.
    /// </summary>
    private const int ZIndexUnsavedChanges = 3;
    /// <summary>
    /// The address and member duplicate warnings share level 4, above every dialog except the
    /// level-10 backup and restore tier.
    /// </summary>
    private const int ZIndexDuplicate = 4;
    /// <summary>
    /// Only the override-required prompt uses this level, and it ties with the level-1 dialogs.
    /// </summary>
    private const int ZIndexDefault = 1;

    /// <summary>Cloud backup before quit must sit above the other overlays.</summary>
    private const int ZIndexShutdownBackup = 10;

    /// <summary>
    /// Stays null until Initialize runs. Every Show method checks it, so calls made before
    /// Initialize are silently dropped rather than queued.
    /// </summary>
    private Avalonia.Controls.Primitives.OverlayLayer? _layer;
    /// <summary>
    /// Each of the fields from here down holds the instance currently on the layer for one dialog
    /// kind, or null. Its Show method sets it, and its typed Hide method or ClearTrackedModalFields
    /// clears it. Those two routines and TeardownPendingOverlayWork list these fields by name and
    /// must be kept in step with them.
    /// </summary>
    private HouseholdProfileModal? _householdProfile;
    private HouseholdMemberEditorModal? _memberEditor;
    private UnsavedChangesModal? _unsavedChanges;
    private OverrideRequiredModal? _overrideRequired;
    private ScheduleEditorModal? _scheduleEditor;
    private ServiceEventEditorModal? _serviceEventEditor;
    private AddAppointmentModal? _addAppointment;
    private CompleteAppointmentModal? _completeAppointment;
    private CancelAppointmentModal? _cancelAppointment;
    private CheckInModal? _checkIn;
    private ShutdownBackupModal? _shutdownBackup;
    private CloudBackupModal? _cloudBackup;
    private RestorePassphraseModal? _restorePassphrase;
    private RestoreFailedModal? _restoreFailed;
    private RestoreConfirmModal? _restoreConfirm;
    private PrintFormsModal? _printForms;
    private DeveloperOptionsModal? _developerOptions;
    private CreateEventPromptModal? _createEventPrompt;
    private AddressDuplicateModal? _addressDuplicate;
    private MemberDuplicateModal? _memberDuplicate;
    private DeckStatsModal? _deckStats;
    private PurgePreviewModal? _purgePreview;
    private IdCardPrintDeleteConfirmModal? _idCardPrintDeleteConfirm;
    private IdCardPrintResetAllConfirmModal? _idCardPrintResetAllConfirm;
    private AddEditNoteModal? _addEditNote;
    private CheckInAlertModal? _checkInAlert;
    private UpdateAvailableModal? _updateAvailable;
    private NewerBackupAvailableModal? _newerBackupAvailable;
    private WhatsNewPromptModal? _whatsNewPrompt;

    /// <summary>
    /// Calling this again replaces the layer reference but does not move any dialogs or clear any
    /// tracked fields.
    /// </summary>
    public void Initialize(OverlayLayer layer)
    {
        _layer = layer;
    }

    /// <summary>
    /// Builds its own view model and passes it this service, so the view model can reach the
    /// service while the dialog is open.
    /// </summary>
    public void ShowPrintForms()
    {
        if (_layer is null) return;
        // Hiding first means a second call replaces the open print dialog instead of stacking a
        // duplicate on the layer.
        HidePrintForms();
        var vm = new PrintFormsViewModel(this);
        _printForms = new PrintFormsModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_printForms);
    }

    public void HidePrintForms()
    {
        if (_printForms is null) return;
        Hide(_printForms);
        _printForms = null;
    }

    /// <summary>
    /// The update service is handed to a new view model together with this service. Like print
    /// forms, this dialog sits on level 1.
    /// </summary>
    public void ShowDeveloperOptions(UpdateService updateService)
    {
        if (_layer is null) return;
        HideDeveloperOptions();
        var vm = new DeveloperOptionsViewModel(updateService, this);
        _developerOptions = new DeveloperOptionsModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_developerOptions);
    }

    public void HideDeveloperOptions()
    {
        if (_developerOptions is null) return;
        Hide(_developerOptions);
        _developerOptions = null;
    }

    /// <summary>
    /// The caller supplies the view model. It becomes the DataContext, and
    /// TeardownPendingOverlayWork later reaches it through that DataContext.
    /// </summary>
    public void ShowDeckStats(DeckStatsViewModel vm)
    {
        if (_layer is null) return;
        HideDeckStats();
        _deckStats = new DeckStatsModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_deckStats);
    }

    public void HideDeckStats()
    {
        if (_deckStats is null) return;
        Hide(_deckStats);
        _deckStats = null;
    }

    /// <summary>
    /// The caller-built view model becomes the DataContext. HideUpdateAvailable and
    /// TeardownPendingOverlayWork both rely on that to reach it.
    /// </summary>
    public void ShowUpdateAvailable(UpdateAvailableViewModel vm)
    {
        if (_layer is null) return;
        HideUpdateAvailable();
        _updateAvailable = new UpdateAvailableModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_updateAvailable);
    }

    /// <summary>
    /// CancelActiveWork runs before the control is removed, so the view model's in-flight work is
    /// stopped when the dialog closes. Because ShowUpdateAvailable calls this first, opening the
    /// dialog again also cancels the previous view model's work.
    /// </summary>
    public void HideUpdateAvailable()
    {
        if (_updateAvailable is null) return;
        if (_updateAvailable.DataContext is UpdateAvailableViewModel { } uvm)
            uvm.CancelActiveWork();
        Hide(_updateAvailable);
        _updateAvailable = null;
    }

    /// <summary>
    /// Subscribes to the view model's choice event before showing the dialog, so a choice raised
    /// straight away is not missed. It then awaits the first choice. The dialog is not hidden here;
    /// the result only reports what was chosen. If Initialize has not run, nothing is shown, and
    /// the task completes only through the event or the token.
    /// </summary>
    public async Task<NewerBackupAvailableModalChoice> WaitForNewerBackupAvailableChoiceAsync(
        NewerBackupAvailableModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // ChoiceRequested handler. Using TrySetResult means a second choice, or a choice that
        // arrives after cancellation, is ignored instead of throwing.
        var tcs = new TaskCompletionSource<NewerBackupAvailableModalChoice>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChoice(NewerBackupAvailableModalChoice choice)
        {
            tcs.TrySetResult(choice);
        }

        vm.ChoiceRequested += OnChoice;
        // A token that cannot be cancelled gets a default registration, whose Dispose does
        // nothing. A cancellable token faults the await with a cancellation exception.
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;

        try
        {
            ShowNewerBackupAvailable(vm);
            // ConfigureAwait(false) means the finally block may run off the UI thread. It only
            // unsubscribes and disposes, so it does not touch any controls.
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing on every exit path, whether a result, a cancellation or an exception
            // from Show, keeps a reused view model from completing a task that has already
            // finished.
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    public void ShowNewerBackupAvailable(NewerBackupAvailableModalViewModel vm)
    {
        if (_layer is null) return;
        HideNewerBackupAvailable();
        _newerBackupAvailable = new NewerBackupAvailableModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_newerBackupAvailable);
    }

    /// <summary>
    /// RequestDismiss runs on the view model before the control leaves the layer.
    /// ShowNewerBackupAvailable calls this first, so replacing the dialog also dismisses the view
    /// model that was on screen before.
    /// </summary>
    public void HideNewerBackupAvailable()
    {
        if (_newerBackupAvailable is null) return;
        if (_newerBackupAvailable.DataContext is NewerBackupAvailableModalViewModel nvm)
            nvm.RequestDismiss();
        Hide(_newerBackupAvailable);
        _newerBackupAvailable = null;
    }

    /// <summary>
    /// Follows the same subscribe, show, await, unsubscribe sequence as the newer-backup prompt,
    /// but for the what's-new choice.
    /// </summary>
    public async Task<WhatsNewPromptModalChoice> WaitForWhatsNewPromptChoiceAsync(
        WhatsNewPromptModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<WhatsNewPromptModalChoice>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChoice(WhatsNewPromptModalChoice choice)
        {
            tcs.TrySetResult(choice);
        }

        vm.ChoiceRequested += OnChoice;
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;

        try
        {
            ShowWhatsNewPrompt(vm);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    public void ShowWhatsNewPrompt(WhatsNewPromptModalViewModel vm)
    {
        if (_layer is null) return;
        HideWhatsNewPrompt();
        _whatsNewPrompt = new WhatsNewPromptModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_whatsNewPrompt);
    }

    /// <summary>
    /// Like the newer-backup prompt, the view model receives RequestDismiss before the control is
    /// removed, including when a new prompt replaces it.
    /// </summary>
    public void HideWhatsNewPrompt()
    {
        if (_whatsNewPrompt is null) return;
        if (_whatsNewPrompt.DataContext is WhatsNewPromptModalViewModel wnvm)
            wnvm.RequestDismiss();
        Hide(_whatsNewPrompt);
        _whatsNewPrompt = null;
    }

    /// <summary>
    /// This dialog is not tracked in any field, so repeated calls stack several copies. This
    /// service removes them only through CloseAllContentOverlays, which clears every child of the
    /// layer.
    /// </summary>
    public void ShowComingSoon(string featureName)
    {
        if (_layer is null) return;
        var modal = new ComingSoonModal
        {
            FeatureName = featureName,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(modal);
    }

    public void ShowHouseholdProfile(HouseholdProfileViewModel vm)
    {
        if (_layer is null) return;
        // The household profile slot is shared with ShowNewHousehold, so opening either dialog
        // replaces whichever one is currently open.
        HideHouseholdProfile();
        _householdProfile = new HouseholdProfileModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_householdProfile);
    }

    public void HideHouseholdProfile()
    {
        if (_householdProfile is null) return;
        Hide(_householdProfile);
        _householdProfile = null;
    }

    /// <summary>
    /// Sets the modal through its ViewModel property rather than DataContext.
    /// </summary>
    public void ShowAddEditNote(AddEditNoteViewModel vm)
    {
        if (_layer is null) return;
        HideAddEditNote();
        // Hands the view model this service's hide routine, so the note editor can close its own
        // overlay and clear the tracked field in one step.
        vm.HideModal = HideAddEditNote;
        _addEditNote = new AddEditNoteModal
        {
            ViewModel = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexAddEditNote,
        };
        _layer.Children.Add(_addEditNote);
    }

    public void HideAddEditNote()
    {
        if (_addEditNote is null) return;
        Hide(_addEditNote);
        _addEditNote = null;
    }

    /// <summary>
    /// When there is no layer, onComplete(true) runs immediately, so a caller waiting on the alert
    /// is never left hanging. A previous alert is removed before the new one is shown, and its own
    /// callback is not called here.
    /// </summary>
    public void ShowCheckInAlert(IReadOnlyList<PantryDeskCore.Models.HouseholdNote> alerts, Action<bool> onComplete)
    {
        if (_layer is null) { onComplete(true); return; }
        HideCheckInAlert();
        // The view model is built here from the alerts and the callback. Its HideModal then points
        // at HideCheckInAlert, so the dialog can close itself.
        var vm = new CheckInAlertViewModel(alerts, onComplete);
        vm.HideModal = HideCheckInAlert;
        _checkInAlert = new CheckInAlertModal
        {
            ViewModel = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexCheckInAlert,
        };
        _layer.Children.Add(_checkInAlert);
    }

    /// <summary>
    /// Turns the callback into a Task&lt;bool&gt;. With no layer, the task is already completed
    /// with true. TrySetResult ignores any later calls from the callback.
    /// </summary>
    public Task<bool> ShowCheckInAlertAsync(IReadOnlyList<PantryDeskCore.Models.HouseholdNote> alerts)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ShowCheckInAlert(alerts, result => tcs.TrySetResult(result));
        return tcs.Task;
    }

    public void HideCheckInAlert()
    {
        if (_checkInAlert is null) return;
        Hide(_checkInAlert);
        _checkInAlert = null;
    }

    /// <summary>
    /// Reuses the household profile dialog and its tracked slot. A new household and an existing
    /// profile cannot both be open at once.
    /// </summary>
    public void ShowNewHousehold(HouseholdProfileViewModel vm)
    {
        ShowHouseholdProfile(vm);
    }

    public void HideNewHousehold()
    {
        HideHouseholdProfile();
    }

    /// <summary>
    /// Builds the prompt's view model from the app view model and the household's name and id, so
    /// the dialog has everything it needs without asking the caller again.
    /// </summary>
    public void ShowCreateEventPrompt(AppViewModel app, string householdName, int householdId)
    {
        if (_layer is null) return;
        HideCreateEventPrompt();
        var vm = new CreateEventPromptViewModel(app, householdName, householdId);
        _createEventPrompt = new CreateEventPromptModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile
        };
        _layer.Children.Add(_createEventPrompt);
    }

    public void HideCreateEventPrompt()
    {
        if (_createEventPrompt is null) return;
        Hide(_createEventPrompt);
        _createEventPrompt = null;
    }

    /// <summary>
    /// Level 2 lets the member editor draw over a level-1 household profile that is open at the
    /// same time.
    /// </summary>
    public void ShowMemberEditor(HouseholdMemberEditorViewModel vm)
    {
        if (_layer is null) return;
        HideMemberEditor();
        _memberEditor = new HouseholdMemberEditorModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexMemberEditor,
        };
        _layer.Children.Add(_memberEditor);
    }

    public void HideMemberEditor()
    {
        if (_memberEditor is null) return;
        Hide(_memberEditor);
        _memberEditor = null;
    }

    /// <summary>
    /// The modal receives both choice callbacks plus this service's hide routine, so either button
    /// can close the prompt and clear the tracked field. Level 3 puts it above the level-2 editors.
    /// </summary>
    public void ShowUnsavedChanges(Action onDiscard, Action onKeepEditing)
    {
        if (_layer is null) return;
        HideUnsavedChanges();
        _unsavedChanges = new UnsavedChangesModal(onDiscard, onKeepEditing, HideUnsavedChanges)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexUnsavedChanges,
        };
        _layer.Children.Add(_unsavedChanges);
    }

    public void HideUnsavedChanges()
    {
        if (_unsavedChanges is null) return;
        Hide(_unsavedChanges);
        _unsavedChanges = null;
    }

    /// <summary>
    /// initialReason is passed straight to the modal together with the confirm and cancel callbacks
    /// and the hide routine. This prompt uses the default level of 1.
    /// </summary>
    public void ShowOverrideRequired(Action<string> onConfirm, Action onCancel, string? initialReason = null)
    {
        if (_layer is null) return;
        HideOverrideRequired();
        _overrideRequired = new OverrideRequiredModal(onConfirm, onCancel, HideOverrideRequired, initialReason)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexDefault,
        };
        _layer.Children.Add(_overrideRequired);
    }

    public void HideOverrideRequired()
    {
        if (_overrideRequired is null) return;
        Hide(_overrideRequired);
        _overrideRequired = null;
    }

    /// <summary>
    /// The pantry settings view model is shared with the schedule editor as its DataContext rather
    /// than wrapped in a new one.
    /// </summary>
    public void ShowScheduleEditor(AdminPantrySettingsViewModel vm)
    {
        if (_layer is null) return;
        HideScheduleEditor();
        _scheduleEditor = new ScheduleEditorModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_scheduleEditor);
    }

    public void HideScheduleEditor()
    {
        if (_scheduleEditor is null) return;
        Hide(_scheduleEditor);
        _scheduleEditor = null;
    }

    /// <summary>
    /// TeardownPendingOverlayWork later calls CancelPendingCompletion on this view model if the
    /// layer is cleared while the editor is open.
    /// </summary>
    public void ShowServiceEventEditor(ServiceEventEditorModalViewModel vm)
    {
        if (_layer is null) return;
        HideServiceEventEditor();
        _serviceEventEditor = new ServiceEventEditorModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_serviceEventEditor);
    }

    public void HideServiceEventEditor()
    {
        if (_serviceEventEditor is null) return;
        Hide(_serviceEventEditor);
        _serviceEventEditor = null;
    }

    /// <summary>
    /// The add, complete and cancel appointment dialogs each have their own slot, so all three can
    /// be on the layer at once, all on level 1.
    /// </summary>
    public void ShowAddAppointment(AddAppointmentModalViewModel vm)
    {
        if (_layer is null) return;
        HideAddAppointment();
        _addAppointment = new AddAppointmentModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_addAppointment);
    }

    public void HideAddAppointment()
    {
        if (_addAppointment is null) return;
        Hide(_addAppointment);
        _addAppointment = null;
    }

    public void ShowCompleteAppointment(CompleteAppointmentModalViewModel vm)
    {
        if (_layer is null) return;
        HideCompleteAppointment();
        _completeAppointment = new CompleteAppointmentModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_completeAppointment);
    }

    public void HideCompleteAppointment()
    {
        if (_completeAppointment is null) return;
        Hide(_completeAppointment);
        _completeAppointment = null;
    }

    public void ShowCancelAppointment(CancelAppointmentModalViewModel vm)
    {
        if (_layer is null) return;
        HideCancelAppointment();
        _cancelAppointment = new CancelAppointmentModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_cancelAppointment);
    }

    public void HideCancelAppointment()
    {
        if (_cancelAppointment is null) return;
        Hide(_cancelAppointment);
        _cancelAppointment = null;
    }

    /// <summary>
    /// The check-in view model also receives CancelPendingCompletion from
    /// TeardownPendingOverlayWork if the layer is cleared while this dialog is open.
    /// </summary>
    public void ShowCheckIn(CheckInModalViewModel vm)
    {
        if (_layer is null) return;
        HideCheckIn();
        _checkIn = new CheckInModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_checkIn);
    }

    public void HideCheckIn()
    {
        if (_checkIn is null) return;
        Hide(_checkIn);
        _checkIn = null;
    }

    /// <summary>
    /// Level 4 keeps the duplicate-address warning above any profile or editor that raised it.
    /// </summary>
    public void ShowAddressDuplicate(AppViewModel app, int existingHouseholdId, string householdCode)
    {
        if (_layer is null) return;
        HideAddressDuplicate();
        var vm = new AddressDuplicateViewModel(app, existingHouseholdId, householdCode);
        _addressDuplicate = new AddressDuplicateModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexDuplicate
        };
        _layer.Children.Add(_addressDuplicate);
    }

    public void HideAddressDuplicate()
    {
        if (_addressDuplicate is null) return;
        Hide(_addressDuplicate);
        _addressDuplicate = null;
    }

    /// <summary>
    /// saveAnyway and the optional onGoToHousehold callback are passed through to the new view
    /// model. Level 4 matches the address duplicate warning.
    /// </summary>
    public void ShowMemberDuplicate(AppViewModel app, int existingHouseholdId, string householdCode,
        Action saveAnyway, Action? onGoToHousehold = null)
    {
        if (_layer is null) return;
        HideMemberDuplicate();
        var vm = new MemberDuplicateViewModel(app, existingHouseholdId, householdCode, saveAnyway, onGoToHousehold);
        _memberDuplicate = new MemberDuplicateModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexDuplicate
        };
        _layer.Children.Add(_memberDuplicate);
    }

    public void HideMemberDuplicate()
    {
        if (_memberDuplicate is null) return;
        Hide(_memberDuplicate);
        _memberDuplicate = null;
    }

    /// <summary>
    /// Uses the top level of 10, shared with the shutdown backup and restore dialogs. Among those,
    /// the dialog added last draws on top.
    /// </summary>
    public void ShowCloudBackup(CloudBackupModalViewModel vm)
    {
        if (_layer is null) return;
        HideCloudBackup();
        _cloudBackup = new CloudBackupModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexShutdownBackup,
        };
        _layer.Children.Add(_cloudBackup);
    }

    /// <summary>
    /// Same subscribe, show, await, unsubscribe sequence as the other WaitFor methods. The result
    /// is the first CloudBackupDialogChoice raised by the view model.
    /// </summary>
    public async Task<CloudBackupDialogChoice> WaitForCloudBackupChoiceAsync(
        CloudBackupModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<CloudBackupDialogChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChoice(CloudBackupDialogChoice choice)
        {
            tcs.TrySetResult(choice);
        }

        vm.ChoiceRequested += OnChoice;
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;
        try
        {
            ShowCloudBackup(vm);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    public void HideCloudBackup()
    {
        if (_cloudBackup is null) return;
        Hide(_cloudBackup);
        _cloudBackup = null;
    }

    /// <summary>
    /// The event carries two values, which are returned together as a tuple. The passphrase is
    /// whatever the view model raised with the choice and may be null.
    /// </summary>
    public async Task<(RestorePassphraseModalChoice Choice, string? Passphrase)> WaitForRestorePassphraseChoiceAsync(
        RestorePassphraseModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<(RestorePassphraseModalChoice, string?)>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChoice(RestorePassphraseModalChoice choice, string? passphrase)
        {
            tcs.TrySetResult((choice, passphrase));
        }

        vm.ChoiceRequested += OnChoice;
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;
        try
        {
            ShowRestorePassphrase(vm);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    /// <summary>
    /// Same pattern, for the dialog shown after a restore has failed. It sits on level 10 through
    /// ShowRestoreFailed.
    /// </summary>
    public async Task<RestoreFailedPromptChoice> WaitForRestoreFailedChoiceAsync(
        RestoreFailedModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<RestoreFailedPromptChoice>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChoice(RestoreFailedPromptChoice choice)
        {
            tcs.TrySetResult(choice);
        }

        vm.ChoiceRequested += OnChoice;
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;
        try
        {
            ShowRestoreFailed(vm);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    /// <summary>
    /// Same pattern again. ShowRestoreConfirm places this dialog on level 3, below the other
    /// restore dialogs at level 10.
    /// </summary>
    public async Task<RestoreConfirmModalChoice> WaitForRestoreConfirmChoiceAsync(
        RestoreConfirmModalViewModel vm,
        CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<RestoreConfirmModalChoice>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChoice(RestoreConfirmModalChoice choice)
        {
            tcs.TrySetResult(choice);
        }

        vm.ChoiceRequested += OnChoice;
        CancellationTokenRegistration registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken))
            : default;
        try
        {
            ShowRestoreConfirm(vm);
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            vm.ChoiceRequested -= OnChoice;
            registration.Dispose();
        }
    }

    public void ShowRestoreConfirm(RestoreConfirmModalViewModel vm)
    {
        if (_layer is null) return;
        HideRestoreConfirm();
        _restoreConfirm = new RestoreConfirmModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexUnsavedChanges,
        };
        _layer.Children.Add(_restoreConfirm);
    }

    public void HideRestoreConfirm()
    {
        if (_restoreConfirm is null) return;
        Hide(_restoreConfirm);
        _restoreConfirm = null;
    }

    /// <summary>
    /// Level 10 keeps the passphrase entry above every ordinary dialog while a restore is in
    /// progress.
    /// </summary>
    public void ShowRestorePassphrase(RestorePassphraseModalViewModel vm)
    {
        if (_layer is null) return;
        HideRestorePassphrase();
        _restorePassphrase = new RestorePassphraseModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexShutdownBackup,
        };
        _layer.Children.Add(_restorePassphrase);
    }

    public void HideRestorePassphrase()
    {
        if (_restorePassphrase is null) return;
        Hide(_restorePassphrase);
        _restorePassphrase = null;
    }

    public void ShowRestoreFailed(RestoreFailedModalViewModel vm)
    {
        if (_layer is null) return;
        HideRestoreFailed();
        _restoreFailed = new RestoreFailedModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexShutdownBackup,
        };
        _layer.Children.Add(_restoreFailed);
    }

    public void HideRestoreFailed()
    {
        if (_restoreFailed is null) return;
        Hide(_restoreFailed);
        _restoreFailed = null;
    }

    /// <summary>Blocking “backing up pantry data…” overlay while quit is waiting on cloud upload.</summary>
    public void ShowShutdownBackup()
    {
        if (_layer is null) return;
        HideShutdownBackup();
        _shutdownBackup = new ShutdownBackupModal
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexShutdownBackup,
        };
        _layer.Children.Add(_shutdownBackup);
    }

    public void HideShutdownBackup()
    {
        if (_shutdownBackup is null) return;
        Hide(_shutdownBackup);
        _shutdownBackup = null;
    }

    /// <summary>
    /// Removes one control from the layer and leaves the tracked fields untouched. The typed Hide
    /// methods clear their own field after calling this, while a direct caller has to live with a
    /// field that may still point at a control that is no longer on the layer.
    /// </summary>
    public void Hide(Control? modal)
    {
        _layer?.Children.Remove(modal);
    }

    /// <summary>
    /// The view model receives the preview result, the async confirm action and this service's hide
    /// routine, so it can close the preview itself.
    /// </summary>
    public void ShowPurgePreview(PantryDeskCore.Services.PurgeService.PurgePreviewResult result, Func<Task> onConfirm)
    {
        if (_layer is null) return;
        HidePurgePreview();
        var vm = new PurgePreviewViewModel(result, onConfirm, HidePurgePreview);
        _purgePreview = new PurgePreviewModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_purgePreview);
    }

    public void HidePurgePreview()
    {
        if (_purgePreview is null) return;
        Hide(_purgePreview);
        _purgePreview = null;
    }

    /// <summary>
    /// The prompt text, the bulk note flag, the confirm action and the hide routine all go into the
    /// view model. The dialog sits on level 1.
    /// </summary>
    public void ShowIdCardPrintDeleteConfirm(
        string promptText,
        bool showBulkCursorNote,
        Func<Task> onConfirm)
    {
        if (_layer is null) return;
        HideIdCardPrintDeleteConfirm();
        var vm = new IdCardPrintDeleteConfirmViewModel(promptText, showBulkCursorNote, onConfirm,
            HideIdCardPrintDeleteConfirm);
        _idCardPrintDeleteConfirm = new IdCardPrintDeleteConfirmModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_idCardPrintDeleteConfirm);
    }

    public void HideIdCardPrintDeleteConfirm()
    {
        if (_idCardPrintDeleteConfirm is null) return;
        Hide(_idCardPrintDeleteConfirm);
        _idCardPrintDeleteConfirm = null;
    }

    /// <summary>
    /// Works the same way as the delete confirmation, but with only a confirm action and the hide
    /// routine.
    /// </summary>
    public void ShowIdCardPrintResetAllConfirm(Func<Task> onConfirm)
    {
        if (_layer is null) return;
        HideIdCardPrintResetAllConfirm();
        var vm = new IdCardPrintResetAllConfirmViewModel(onConfirm, HideIdCardPrintResetAllConfirm);
        _idCardPrintResetAllConfirm = new IdCardPrintResetAllConfirmModal
        {
            DataContext = vm,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = ZIndexHouseholdProfile,
        };
        _layer.Children.Add(_idCardPrintResetAllConfirm);
    }

    public void HideIdCardPrintResetAllConfirm()
    {
        if (_idCardPrintResetAllConfirm is null) return;
        Hide(_idCardPrintResetAllConfirm);
        _idCardPrintResetAllConfirm = null;
    }

    /// <summary>Closes all content overlays without tearing down session.</summary>
    public void CloseAllContentOverlays()
    {
        // Teardown must run before the layer is cleared and the fields are nulled, because it
        // reaches each view model through the tracked control's DataContext. Once the fields are
        // null, those view models can no longer be reached from here.
        if (_layer is null) return;
        TeardownPendingOverlayWork();
        // Clearing the layer also removes untracked children such as Coming Soon dialogs and any
        // control a caller added directly.
        _layer.Children.Clear();
        ClearTrackedModalFields();
    }

    /// <summary>
    /// Covers fifteen of the tracked dialogs: the ones whose view models have a cancel or dismiss
    /// hook. The other fourteen are removed without any call to their view models. Nothing else in
    /// this service completes a pending WaitFor task, since those tasks finish only through a
    /// ChoiceRequested event or the caller's token.
    /// </summary>
    private void TeardownPendingOverlayWork()
    {
        if (_updateAvailable?.DataContext is UpdateAvailableViewModel uvm)
            uvm.CancelActiveWork();

        if (_newerBackupAvailable?.DataContext is NewerBackupAvailableModalViewModel nubvm)
            nubvm.RequestDismiss();

        if (_whatsNewPrompt?.DataContext is WhatsNewPromptModalViewModel whvm)
            whvm.RequestDismiss();

        if (_serviceEventEditor?.DataContext is ServiceEventEditorModalViewModel seevm)
            seevm.CancelPendingCompletion();

        if (_addAppointment?.DataContext is AddAppointmentModalViewModel aavm)
            aavm.CancelPendingCompletion();

        if (_completeAppointment?.DataContext is CompleteAppointmentModalViewModel capvm)
            capvm.CancelPendingCompletion();

        if (_cancelAppointment?.DataContext is CancelAppointmentModalViewModel cnavm)
            cnavm.CancelPendingCompletion();

        if (_checkIn?.DataContext is CheckInModalViewModel civm)
            civm.CancelPendingCompletion();

        if (_memberEditor?.DataContext is HouseholdMemberEditorViewModel hmvm)
            hmvm.CancelPendingCompletion();

        // The check-in alert keeps its view model in the ViewModel property rather than
        // DataContext, so it is reached differently from the others.
        if (_checkInAlert?.ViewModel is { } cavm)
            cavm.CancelPendingDismiss();

        if (_deckStats?.DataContext is DeckStatsViewModel dsvm)
            dsvm.CancelPendingCompletion();

        // The cloud backup and the three restore dialogs get session-level dismiss or cancel
        // requests rather than the CancelPendingCompletion used by the editors above.
        if (_cloudBackup?.DataContext is CloudBackupModalViewModel cbvm)
            cbvm.RequestSessionDismiss();

        if (_restorePassphrase?.DataContext is RestorePassphraseModalViewModel rpvm)
            rpvm.RequestSessionCancel();

        if (_restoreFailed?.DataContext is RestoreFailedModalViewModel rfvm)
            rfvm.RequestSessionCancel();

        if (_restoreConfirm?.DataContext is RestoreConfirmModalViewModel rcvm)
            rcvm.RequestSessionCancel();
    }

    /// <summary>
    /// Nulls all twenty-nine tracked fields without touching the layer, so it is only correct right
    /// after the layer's children have been cleared. Any new dialog field must be added here, and
    /// also to the teardown above if its view model has pending work.
    /// </summary>
    private void ClearTrackedModalFields()
    {
        _householdProfile = null;
        _memberEditor = null;
        _unsavedChanges = null;
        _overrideRequired = null;
        _scheduleEditor = null;
        _serviceEventEditor = null;
        _addAppointment = null;
        _completeAppointment = null;
        _cancelAppointment = null;
        _checkIn = null;
        _shutdownBackup = null;
        _cloudBackup = null;
        _restorePassphrase = null;
        _restoreFailed = null;
        _restoreConfirm = null;
        _printForms = null;
        _developerOptions = null;
        _createEventPrompt = null;
        _addressDuplicate = null;
        _memberDuplicate = null;
        _deckStats = null;
        _purgePreview = null;
        _idCardPrintDeleteConfirm = null;
        _idCardPrintResetAllConfirm = null;
        _addEditNote = null;
        _checkInAlert = null;
        _updateAvailable = null;
        _newerBackupAvailable = null;
        _whatsNewPrompt = null;
    }
}
