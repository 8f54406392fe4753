/*
 * Which kind of source a pending restore comes from: cloud or local.
 */
namespace PantryDeskCore.Backup;

public enum PendingRestoreSource
{
    Cloud,
    Local
}
