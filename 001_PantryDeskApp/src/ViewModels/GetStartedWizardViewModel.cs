/*
 * Builds its steps once from the mode: Create gives the passwords step followed by the pantry-info
 * step, and Repair gives only the passwords step. Each move to a step reloads that step from the
 * shared draft before it becomes current. Continue asks the current step to save into the draft
 * and then advances or completes. Back returns to the previous step, or cancels when already on
 * the first one. The Continue command's enabled state follows whichever step is current.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using PantryDeskCore.Application;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Steps through a fixed list of step view models that share one draft, and ends by setting
/// Completion to either Completed with the draft or Cancelled.
/// </summary>
public sealed class GetStartedWizardViewModel : ViewModelBase
{
    private readonly IReadOnlyList<IGetStartedStepViewModel> _steps;
    private readonly FirstRunSetupDraft _draft = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
    /// TrySetResult, which is called from the command handlers.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<GetStartedWizardResult> _completion =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    private int _currentStepIndex;
    private IGetStartedStepViewModel? _currentStepViewModel;
    /// <summary>
    /// Set when a save returns ValidWithWarning. The first Continue press only shows the warning
    /// and stays on the step. A second press with the same result proceeds. The flag is reset on
    /// any step change or cancel.
    /// </summary>
    private bool _pendingPasswordWarningAcknowledgment;

    public GetStartedWizardViewModel(GetStartedWizardMode mode)
    {
        _steps = BuildSteps(mode);
        TotalSteps = _steps.Count;
        // BuildSteps has already thrown for an unknown mode. Step 0 is loaded and made current
        // before the commands are created, so the first value the Continue observable sees is a
        // real step.
        GoToStep(0);

        // Switch drops the subscription to the previous step's observable whenever
        // CurrentStepViewModel changes, so only the visible step's CanContinue enables the button.
        ContinueCommand = ReactiveCommand.Create(
            ExecuteContinue,
            this.WhenAnyValue(x => x.CurrentStepViewModel)
                .Select(CreateCanContinueObservable)
                .Switch());

        BackCommand = ReactiveCommand.Create(ExecuteBack);
    }

    public int TotalSteps { get; }

    public int CurrentStepIndex
    {
        get => _currentStepIndex;
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentStepIndex, value);
            this.RaisePropertyChanged(nameof(ProgressText));
            this.RaisePropertyChanged(nameof(StepProgress));
            this.RaisePropertyChanged(nameof(IsFinalStep));
            this.RaisePropertyChanged(nameof(ContinueButtonText));
        }
    }

    public string ProgressText => $"Step {CurrentStepIndex + 1} of {TotalSteps}";

    /// <summary>
    /// With two steps, index 0 gives 50 and index 1 gives 100.
    /// </summary>
    public double StepProgress => TotalSteps == 0 ? 0 : ((CurrentStepIndex + 1) / (double)TotalSteps) * 100;

    /// <summary>
    /// In Repair mode the single step at index 0 is already final, so the button reads "Complete
    /// setup" immediately.
    /// </summary>
    public bool IsFinalStep => CurrentStepIndex >= TotalSteps - 1;

    public string ContinueButtonText => IsFinalStep ? "Complete setup" : "Continue";

    public IGetStartedStepViewModel? CurrentStepViewModel
    {
        get => _currentStepViewModel;
        private set => this.RaiseAndSetIfChanged(ref _currentStepViewModel, value);
    }

    public ReactiveCommand<Unit, Unit> ContinueCommand { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; }

    public System.Threading.Tasks.Task<GetStartedWizardResult> Completion => _completion.Task;

    public void CancelWizard()
    {
        CancelToEntryScreen();
    }

    private static IReadOnlyList<IGetStartedStepViewModel> BuildSteps(GetStartedWizardMode mode)
    {
        return mode switch
        {
            GetStartedWizardMode.Create => new IGetStartedStepViewModel[]
            {
                new GetStartedPasswordsStepViewModel(),
                new GetStartedPantryInfoStepViewModel(loadFromExistingDatabase: false)
            },
            GetStartedWizardMode.Repair => new IGetStartedStepViewModel[]
            {
                new GetStartedPasswordsStepViewModel()
            },
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }

    private void GoToStep(int index)
    {
        // The index is set first so the progress text updates. LoadFromDraft runs before the step
        // is assigned, so bindings attach to fields that are already filled.
        _pendingPasswordWarningAcknowledgment = false;
        CurrentStepIndex = index;
        var step = _steps[index];
        step.LoadFromDraft(_draft);
        CurrentStepViewModel = step;
    }

    private void ExecuteContinue()
    {
        var step = CurrentStepViewModel;
        if (step is null)
        {
            return;
        }

        var result = step.TrySaveToDraft(_draft);
        if (result == GetStartedStepSaveResult.Invalid)
        {
            return;
        }

        // The step has already written the draft when it returns ValidWithWarning; this early
        // return only pauses so the warning can be read. The second press saves again.
        if (result == GetStartedStepSaveResult.ValidWithWarning && !_pendingPasswordWarningAcknowledgment)
        {
            _pendingPasswordWarningAcknowledgment = true;
            return;
        }

        _pendingPasswordWarningAcknowledgment = false;

        if (IsFinalStep)
        {
            // Only the first TrySetResult on the source takes effect. The wizard stays on its last
            // step after completing.
            _completion.TrySetResult(new GetStartedWizardResult(GetStartedWizardOutcome.Completed, _draft));
            return;
        }

        GoToStep(CurrentStepIndex + 1);
    }

    /// <summary>
    /// Back does not save the current step. Any step reached later through GoToStep is reloaded
    /// from the draft, so unsaved edits on it are overwritten.
    /// </summary>
    private void ExecuteBack()
    {
        if (CurrentStepIndex == 0)
        {
            CancelToEntryScreen();
            return;
        }

        GoToStep(CurrentStepIndex - 1);
    }

    private void CancelToEntryScreen()
    {
        _pendingPasswordWarningAcknowledgment = false;
        _completion.TrySetResult(new GetStartedWizardResult(GetStartedWizardOutcome.Cancelled));
    }

    /// <summary>
    /// The two known step types are observed live. Any other step yields a single snapshot of
    /// CanContinue that never updates.
    /// </summary>
    private static IObservable<bool> CreateCanContinueObservable(IGetStartedStepViewModel? step)
    {
        if (step is null)
        {
            return Observable.Return(false);
        }

        if (step is GetStartedPasswordsStepViewModel passwords)
        {
            return passwords.WhenAnyValue(x => x.CanContinue);
        }

        if (step is GetStartedPantryInfoStepViewModel pantryInfo)
        {
            return pantryInfo.WhenAnyValue(x => x.CanContinue);
        }

        return Observable.Return(step.CanContinue);
    }
}
