/*
 * Whether a newer cloud backup calls for no action or a prompt.
 */
namespace PantryDeskCore.Backup;

public enum NewerCloudBackupDetectionKind
{
    None,
    Prompt
}
