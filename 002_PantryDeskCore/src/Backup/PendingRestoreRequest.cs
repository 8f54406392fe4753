using System.Globalization;
using System.Text.Json;

namespace PantryDeskCore.Backup;

/// <summary>
/// A restore chosen in a running session and applied on the next start. It is persisted as a
/// small JSON file beside the database (<see cref="DatabaseRestorePaths.PendingRestoreRequestPath"/>).
/// </summary>
public sealed class PendingRestoreRequest
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Whether the backup is a cloud object or a local file.</summary>
    public PendingRestoreSource Source { get; set; }

    /// <summary>Object key of the cloud backup; set for <see cref="PendingRestoreSource.Cloud"/>.</summary>
    public string? BackupFileName { get; set; }

    /// <summary>Timestamp of the cloud backup, as listed.</summary>
    public DateTimeOffset? BackupTimestamp { get; set; }

    /// <summary>Full path of the local <c>.enc</c> file; set for <see cref="PendingRestoreSource.Local"/>.</summary>
    public string? LocalFilePath { get; set; }

    /// <summary>Encrypted blob already downloaded before the restart, so no second download is needed.</summary>
    public string? StagedEncryptedBlobPath { get; set; }

    /// <summary>Machine id stored with the staged cloud blob.</summary>
    public string? StagedMachineId { get; set; }

    /// <summary>UTC ISO timestamp stored with the staged cloud blob.</summary>
    public string? StagedTimestampUtcIso { get; set; }

    /// <summary>True when a restore request is waiting for the next start.</summary>
    public static bool Exists() => File.Exists(DatabaseRestorePaths.PendingRestoreRequestPath);

    /// <summary>Writes the request beside the database, replacing any earlier one.</summary>
    public static void Save(PendingRestoreRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var path = DatabaseRestorePaths.PendingRestoreRequestPath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(path, JsonSerializer.Serialize(request, JsonOptions));
    }

    /// <summary>Reads the waiting request, or null when there is none.</summary>
    public static PendingRestoreRequest? Load()
    {
        var path = DatabaseRestorePaths.PendingRestoreRequestPath;
        if (!File.Exists(path))
            return null;

        return JsonSerializer.Deserialize<PendingRestoreRequest>(File.ReadAllText(path), JsonOptions);
    }

    /// <summary>Removes the waiting request once it has been applied.</summary>
    public static void Delete()
    {
        var path = DatabaseRestorePaths.PendingRestoreRequestPath;
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Moves a request whose restore failed aside (<c>pending-restore.failed-yyyyMMddTHHmmss.json</c>)
    /// so the next start does not try it again; the file is kept for diagnosis. Never throws.
    /// </summary>
    public static void QuarantineFailed()
    {
        var path = DatabaseRestorePaths.PendingRestoreRequestPath;
        if (!File.Exists(path))
            return;

        var stamp = DateTime.Now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture);
        var quarantinePath = Path.Combine(
            Path.GetDirectoryName(path) ?? string.Empty,
            Path.GetFileNameWithoutExtension(path) + ".failed-" + stamp + Path.GetExtension(path));
        // Called from the app's startup-failure handler, which must still reach shutdown, so a
        // failed move is not thrown.
        try
        {
            File.Move(path, quarantinePath, overwrite: true);
        }
        catch
        {
        }
    }
}
