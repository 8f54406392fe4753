using PantryDeskCore.Application;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// One page of the Get Started wizard. All pages read from and write to the same draft.
/// </summary>
public interface IGetStartedStepViewModel
{
    /// <summary>Heading shown above the page.</summary>
    string StepTitle { get; }

    /// <summary>Line shown under the heading.</summary>
    string StepDescription { get; }

    /// <summary>True when the page's input lets the user press Continue.</summary>
    bool CanContinue { get; }

    /// <summary>Fills the page from the draft when the page is shown.</summary>
    void LoadFromDraft(FirstRunSetupDraft draft);

    /// <summary>Checks the page and, when valid, copies its values into the draft.</summary>
    GetStartedStepSaveResult TrySaveToDraft(FirstRunSetupDraft draft);
}
