/*
 * Two immutable records, each pairing an outcome with optional data that defaults to null: a role
 * or a setup draft.
 */
namespace PantryDeskCore.Application;

public sealed record EntryScreenResult(EntryScreenOutcome Outcome, string? Role = null);

public sealed record GetStartedWizardResult(
    GetStartedWizardOutcome Outcome,
    FirstRunSetupDraft? Draft = null);
