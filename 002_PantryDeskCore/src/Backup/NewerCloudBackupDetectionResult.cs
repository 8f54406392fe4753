/*
 * Bundles a detection kind with an optional backup entry into one immutable value.
 */
namespace PantryDeskCore.Backup;

/// <summary>
/// Entry may be null, and nothing here ties its presence to Kind.
/// </summary>
public sealed record NewerCloudBackupDetectionResult(NewerCloudBackupDetectionKind Kind, BackupEntry? Entry);
