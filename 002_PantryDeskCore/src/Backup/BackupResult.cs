namespace PantryDeskCore.Backup;

/// <summary>
/// Result of a backup or restore operation.
/// </summary>
public sealed record BackupResult(
    bool Success,
    DateTimeOffset Timestamp,
    string? ErrorMessage);
