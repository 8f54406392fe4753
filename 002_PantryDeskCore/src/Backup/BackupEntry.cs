namespace PantryDeskCore.Backup;

/// <summary>
/// Represents a single available backup.
/// </summary>
public sealed record BackupEntry(
    string FileName,
    DateTimeOffset Timestamp);
