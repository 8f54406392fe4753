using System.Globalization;
using PantryDeskCore.Configuration;

namespace PantryDeskCore.Backup;

/// <summary>
/// Checks whether the newest cloud backup was made by another PC after the backup this PC last
/// uploaded or restored, so the user can be offered the newer data after login.
/// </summary>
public sealed class NewerCloudBackupDetector
{
    /// <summary>
    /// Lists the bucket and reads the newest backup's metadata. Returns
    /// <see cref="NewerCloudBackupDetectionKind.Prompt"/> with that entry when it is newer and from
    /// another machine; otherwise <see cref="NewerCloudBackupDetectionKind.None"/>. Listing errors
    /// are thrown to the caller.
    /// </summary>
    public async Task<NewerCloudBackupDetectionResult> DetectAsync(B2BackupConfig? config)
    {
        var none = new NewerCloudBackupDetectionResult(NewerCloudBackupDetectionKind.None, null);
        if (config is null || AppConfig.IsDemoMode)
            return none;

        var backups = await new BackupRestoreService().ListB2BackupsAsync(config).ConfigureAwait(false);
        if (backups.Count == 0)
            return none;

        // The list is newest first.
        var newest = backups[0];
        var metadata = await B2BackupService.TryGetBackupObjectMetadataAsync(config, newest.FileName).ConfigureAwait(false);
        // Without metadata the backup's origin is unknown, so it is not offered.
        if (metadata is null || string.IsNullOrEmpty(metadata.MachineId))
            return none;

        var state = MachineLocalState.Load();
        if (metadata.MachineId == state.BackupMachineId)
            return none;

        if (metadata.MachineId == state.LastAppliedCloudBackupMachineId
            && metadata.TimestampUtcIso == state.LastAppliedCloudBackupTimestampUtcIso)
            return none;

        if (TryParseUtc(metadata.TimestampUtcIso, out var backupTime)
            && TryParseUtc(state.LastAppliedCloudBackupTimestampUtcIso, out var lastApplied)
            && backupTime <= lastApplied)
            return none;

        return new NewerCloudBackupDetectionResult(NewerCloudBackupDetectionKind.Prompt, newest);
    }

    private static bool TryParseUtc(string? value, out DateTimeOffset result) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result);
}
