using System.Text.Json;
using PantryDeskCore.Data;

namespace PantryDeskCore.Configuration;

/// <summary>
/// State that belongs to this PC rather than to the pantry's data: backup sync markers, the
/// machine id written into cloud backups, and per-machine preferences. Kept as a small JSON file
/// beside the active database (the demo database gets its own file), so restoring a database
/// never changes it.
/// </summary>
public sealed class MachineLocalState
{
    private const string FileSuffix = ".machine-state.json";

    private static readonly object FileLock = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The database's last_modified value at the last successful cloud backup (or restore) from
    /// this PC. -1 means never backed up, or marked dirty so the next backup runs anyway.
    /// </summary>
    public long LastBackedUp { get; set; } = -1;

    /// <summary>
    /// Random id of this PC, generated on first load and stored with every cloud backup.
    /// </summary>
    public string? BackupMachineId { get; set; }

    /// <summary>
    /// Machine id of the cloud backup this PC last uploaded or restored.
    /// </summary>
    public string? LastAppliedCloudBackupMachineId { get; set; }

    /// <summary>
    /// UTC ISO-8601 timestamp of the cloud backup this PC last uploaded or restored.
    /// </summary>
    public string? LastAppliedCloudBackupTimestampUtcIso { get; set; }

    /// <summary>
    /// Routine automatic cloud backups. On by default; always off in demo mode.
    /// </summary>
    public bool AutomaticCloudBackupEnabled { get; set; } = true;

    /// <summary>
    /// Automatic purge of old data. Off by default; always off in demo mode.
    /// </summary>
    public bool AutoPurgeEnabled { get; set; }

    /// <summary>
    /// Idle logout toggle; null when never set, which counts as on.
    /// </summary>
    public bool? IdleTimeoutEnabled { get; set; }

    public bool DevChannelUpdatesEnabled { get; set; }

    /// <summary>
    /// Show the What's New prompt when a new build first runs. On by default.
    /// </summary>
    public bool AlwaysShowWhatsNew { get; set; } = true;

    /// <summary>
    /// Exact display version of the last build whose What's New was handled on this PC.
    /// </summary>
    public string? LastSeenVersion { get; set; }

    /// <summary>
    /// The <see cref="LastSeenVersion"/> before the most recent advance; null until a second
    /// build has run.
    /// </summary>
    public string? PreviousVersion { get; set; }

    /// <summary>
    /// Reads the state file, creating it with a new <see cref="BackupMachineId"/> when missing.
    /// In demo mode the returned copy has cloud backup and auto purge switched off.
    /// </summary>
    public static MachineLocalState Load()
    {
        MachineLocalState state;
        lock (FileLock)
        {
            state = ReadFile();
            if (string.IsNullOrEmpty(state.BackupMachineId))
            {
                state.BackupMachineId = Guid.NewGuid().ToString("N");
                WriteFile(state);
            }
        }

        if (AppConfig.IsDemoMode)
        {
            state.AutomaticCloudBackupEnabled = false;
            state.AutoPurgeEnabled = false;
        }

        return state;
    }

    /// <summary>
    /// True when idle logout applies: never in demo mode, otherwise unless it was switched off.
    /// </summary>
    public static bool IsIdleTimeoutActive()
    {
        if (AppConfig.IsDemoMode)
        {
            return false;
        }

        return Load().IdleTimeoutEnabled ?? true;
    }

    public static void UpdateLastBackedUp(long lastModified) =>
        Update(state => state.LastBackedUp = lastModified);

    /// <summary>
    /// Forces the next dirty check to report changes, so the next backup uploads.
    /// </summary>
    public static void MarkDirty() => Update(state => state.LastBackedUp = -1);

    public static void UpdateLastAppliedCloudBackup(string backupMachineId, string backupTimestampUtcIso) =>
        Update(state =>
        {
            state.LastAppliedCloudBackupMachineId = backupMachineId;
            state.LastAppliedCloudBackupTimestampUtcIso = backupTimestampUtcIso;
        });

    /// <summary>
    /// Records <paramref name="currentVersion"/> as seen; the version seen before it becomes
    /// <see cref="PreviousVersion"/>.
    /// </summary>
    public static void AdvanceWhatsNewVersion(string currentVersion) =>
        Update(state =>
        {
            if (string.Equals(state.LastSeenVersion, currentVersion, StringComparison.Ordinal))
            {
                return;
            }

            state.PreviousVersion = state.LastSeenVersion;
            state.LastSeenVersion = currentVersion;
        });

    public static void SetAutomaticCloudBackupEnabled(bool enabled) =>
        Update(state => state.AutomaticCloudBackupEnabled = enabled);

    public static void SetAutoPurgeEnabled(bool enabled) =>
        Update(state => state.AutoPurgeEnabled = enabled);

    public static void SetIdleTimeoutEnabled(bool enabled) =>
        Update(state => state.IdleTimeoutEnabled = enabled);

    public static void SetDevChannelUpdatesEnabled(bool enabled) =>
        Update(state => state.DevChannelUpdatesEnabled = enabled);

    public static void SetAlwaysShowWhatsNew(bool enabled) =>
        Update(state => state.AlwaysShowWhatsNew = enabled);

    /// <summary>
    /// Read, change and write under one lock, from the stored values (not the demo-adjusted copy
    /// that <see cref="Load"/> returns).
    /// </summary>
    private static void Update(Action<MachineLocalState> change)
    {
        lock (FileLock)
        {
            var state = ReadFile();
            if (string.IsNullOrEmpty(state.BackupMachineId))
            {
                state.BackupMachineId = Guid.NewGuid().ToString("N");
            }

            change(state);
            WriteFile(state);
        }
    }

    /// <summary>
    /// "pantrydesk.db" gives "pantrydesk.machine-state.json" in the same folder.
    /// </summary>
    private static string GetStatePath()
    {
        var databasePath = DatabaseManager.GetDatabasePath();
        var directory = Path.GetDirectoryName(databasePath) ?? string.Empty;
        return Path.Combine(directory, Path.GetFileNameWithoutExtension(databasePath) + FileSuffix);
    }

    /// <summary>
    /// A missing, empty or unreadable file gives the defaults.
    /// </summary>
    private static MachineLocalState ReadFile()
    {
        var path = GetStatePath();
        if (!File.Exists(path))
        {
            return new MachineLocalState();
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<MachineLocalState>(json, JsonOptions) ?? new MachineLocalState();
        }
        catch (JsonException)
        {
            return new MachineLocalState();
        }
    }

    /// <summary>
    /// Writes a temp file and moves it over the old one, so a crash mid-write leaves the previous
    /// file intact.
    /// </summary>
    private static void WriteFile(MachineLocalState state)
    {
        var path = GetStatePath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }
}
