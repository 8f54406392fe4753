/*
 * Immutable record holding restore status and bootstrap data; the awaiting-completion flag
 * defaults to false.
 */
namespace PantryDeskCore.Application;

public sealed record EntryScreenContext(
    string RestoreSuccessMessage,
    bool ColdRestoreSucceededThisSession,
    StartupDatabaseBootstrap Bootstrap,
    bool OrchestratorAwaitingCompletion = false);
