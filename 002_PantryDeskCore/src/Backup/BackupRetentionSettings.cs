/*
 * Reads and writes how many encrypted backups to keep for the cloud and local targets, each stored
 * under its own key in the config table. Every read and every admin-only write goes through Clamp,
 * so callers only ever see and store values from 1 to 30. A missing or non-numeric stored value
 * falls back to 10. Each call opens its own database connection and disposes it.
 */
using System;
using PantryDeskCore.Data;
using PantryDeskCore.Security;

namespace PantryDeskCore.Backup;

/// <summary>
/// Per-target encrypted backup retention counts stored in <c>config</c> (admin-only).
/// Values are clamped to <see cref="MinRetentionCount"/>–<see cref="MaxRetentionCount"/> (one backup per period).
/// </summary>
public static class BackupRetentionSettings
{
    public const int DefaultRetentionCount = 10;
    public const int MinRetentionCount = 1;
    public const int MaxRetentionCount = 30;

    public const string CloudRetentionConfigKey = "cloud_backup_retention_count";
    public const string LocalRetentionConfigKey = "local_backup_retention_count";

    /// <summary>Clamps a requested retention count to the allowed UI range.</summary>
    public static int Clamp(int value) =>
        Math.Clamp(value, MinRetentionCount, MaxRetentionCount);

    /// <summary>
    /// Reads the stored cloud retention count and falls back through ParseOrDefault.
    /// </summary>
    public static int GetCloudRetentionCount()
    {
        using var connection = DatabaseManager.GetConnection();
        return ParseOrDefault(ConfigRepository.GetValue(connection, CloudRetentionConfigKey));
    }

    public static int GetLocalRetentionCount()
    {
        using var connection = DatabaseManager.GetConnection();
        return ParseOrDefault(ConfigRepository.GetValue(connection, LocalRetentionConfigKey));
    }

    public static void SetCloudRetentionCount(int count)
    {
        // The admin check runs before clamping and before a connection is opened, so a non-admin
        // call writes nothing.
        PermissionChecker.RequireAdmin();
        count = Clamp(count);
        using var connection = DatabaseManager.GetConnection();
        // The value stored is the clamped one, so a request of 50 is saved as "30".
        ConfigRepository.SetValue(connection, CloudRetentionConfigKey, count.ToString());
    }

    public static void SetLocalRetentionCount(int count)
    {
        PermissionChecker.RequireAdmin();
        count = Clamp(count);
        using var connection = DatabaseManager.GetConnection();
        ConfigRepository.SetValue(connection, LocalRetentionConfigKey, count.ToString());
    }

    /// <summary>
    /// For example, "45" gives 30, "0" gives 1, and null or "abc" gives 10.
    /// </summary>
    private static int ParseOrDefault(string? value)
    {
        if (int.TryParse(value, out var parsed))
        {
            return Clamp(parsed);
        }

        return DefaultRetentionCount;
    }
}
