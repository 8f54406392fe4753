/*
 * Describes one stored backup object: its key, timestamp and retention period.
 */
namespace PantryDeskCore.Backup;

public sealed record B2BackupInventoryEntry(
    string Key,
    DateTimeOffset Timestamp,
    string RetentionPeriod);
