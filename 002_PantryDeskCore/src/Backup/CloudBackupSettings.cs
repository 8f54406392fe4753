using System;
using PantryDeskCore.Data;
using PantryDeskCore.Security;

namespace PantryDeskCore.Backup
{
    /// <summary>
    /// Persisted cloud backup and idle lock intervals (whole minutes), and cloud retention settings.
    /// </summary>
    public static class CloudBackupSettings
    {
        /// <summary>Config key for the cloud backup interval, stored as a whole number of minutes.</summary>
        public const string BackupIntervalMinutesKey = "cloud_backup_interval_minutes";

        /// <summary>Config key for the idle lock timeout, stored as a whole number of minutes.</summary>
        public const string IdleTimeoutMinutesKey = "idle_timeout_minutes";
        /// <summary>Config key for the rolling-retention backup interval name (daily, weekly, monthly).</summary>
        public const string RetentionIntervalKey = "cloud_backup_retention_interval";
        /// <summary>Config key set to "true" once the one-time recalculate to rolling retention has run.</summary>
        public const string PeriodRetentionMigratedKey = "cloud_backup_period_retention_migrated";

        /// <summary>Default cloud backup interval in minutes.</summary>
        public const int DefaultBackupIntervalMinutes = 15;

        /// <summary>Minimum allowed cloud backup interval in minutes.</summary>
        public const int MinBackupIntervalMinutes = 5;

        /// <summary>Maximum allowed cloud backup interval in minutes (6 hours).</summary>
        public const int MaxBackupIntervalMinutes = 360;

        /// <summary>Default idle lock timeout in minutes.</summary>
        public const int DefaultIdleTimeoutMinutes = 30;

        /// <summary>Minimum allowed idle lock timeout in minutes.</summary>
        public const int MinIdleTimeoutMinutes = 1;

        /// <summary>Maximum allowed idle lock timeout in minutes (6 hours).</summary>
        public const int MaxIdleTimeoutMinutes = 360;

        /// <summary>Returns <c>true</c> when the trimmed string parses as an integer in the cloud backup range 5–360.</summary>
        public static bool IsValidBackupIntervalText(string text) =>
            TryParseMinutesInRange(text, MinBackupIntervalMinutes, MaxBackupIntervalMinutes, out _);

        /// <summary>Returns <c>true</c> when the trimmed string parses as an integer in the idle timeout range 1–360.</summary>
        public static bool IsValidIdleTimeoutText(string text) =>
            TryParseMinutesInRange(text, MinIdleTimeoutMinutes, MaxIdleTimeoutMinutes, out _);

        /// <summary>Parses a whole-minute string, trims whitespace, and checks it against the 5–360 cloud backup range.</summary>
        public static bool TryParseBackupIntervalMinutes(string? text, out int minutes) =>
            TryParseMinutesInRange(text, MinBackupIntervalMinutes, MaxBackupIntervalMinutes, out minutes);

        /// <summary>Parses a whole-minute string, trims whitespace, and checks it against the 1–360 idle timeout range.</summary>
        public static bool TryParseIdleTimeoutMinutes(string? text, out int minutes) =>
            TryParseMinutesInRange(text, MinIdleTimeoutMinutes, MaxIdleTimeoutMinutes, out minutes);

        public static int GetBackupIntervalMinutes()
        {
            using var connection = DatabaseManager.GetConnection();
            return ParseMinutes(ConfigRepository.GetValue(connection, BackupIntervalMinutesKey), DefaultBackupIntervalMinutes, MinBackupIntervalMinutes, MaxBackupIntervalMinutes);
        }

        public static int GetIdleTimeoutMinutes()
        {
            using var connection = DatabaseManager.GetConnection();
            return ParseMinutes(ConfigRepository.GetValue(connection, IdleTimeoutMinutesKey), DefaultIdleTimeoutMinutes, MinIdleTimeoutMinutes, MaxIdleTimeoutMinutes);
        }

        public static BackupRetentionInterval GetRetentionInterval()
        {
            using var connection = DatabaseManager.GetConnection();
            return ParseRetentionInterval(ConfigRepository.GetValue(connection, RetentionIntervalKey));
        }

        public static void SetBackupIntervalMinutes(int minutes)
        {
            PermissionChecker.RequireAdmin();
            // Out-of-range values are clamped rather than rejected, e.g. 2 becomes 5 and 1000
            // becomes 360.
            minutes = Math.Clamp(minutes, MinBackupIntervalMinutes, MaxBackupIntervalMinutes);
            using var connection = DatabaseManager.GetConnection();
            ConfigRepository.SetValue(connection, BackupIntervalMinutesKey, minutes.ToString());
        }

        public static void SetIdleTimeoutMinutes(int minutes)
        {
            PermissionChecker.RequireAdmin();
            // Clamped to 1–360; 0 is stored as 1, so idle lock cannot be turned off through this
            // setter.
            minutes = Math.Clamp(minutes, MinIdleTimeoutMinutes, MaxIdleTimeoutMinutes);
            using var connection = DatabaseManager.GetConnection();
            ConfigRepository.SetValue(connection, IdleTimeoutMinutesKey, minutes.ToString());
        }

        public static void SetRetentionInterval(BackupRetentionInterval interval)
        {
            PermissionChecker.RequireAdmin();
            using var connection = DatabaseManager.GetConnection();
            // Stored lowercase so ParseRetentionInterval reads it back; any unknown text would
            // fall back to Daily.
            ConfigRepository.SetValue(connection, RetentionIntervalKey, interval.ToString().ToLowerInvariant());
        }

        public static bool IsPeriodRetentionMigrated()
        {
            using var connection = DatabaseManager.GetConnection();
            return string.Equals(
                ConfigRepository.GetValue(connection, PeriodRetentionMigratedKey),
                "true",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No admin check, unlike the setters, because the orchestrator calls this during its
        /// background migration.
        /// </summary>
        public static void MarkPeriodRetentionMigrated()
        {
            using var connection = DatabaseManager.GetConnection();
            ConfigRepository.SetValue(connection, PeriodRetentionMigratedKey, "true");
        }

        /// <summary>Parses <c>daily</c>, <c>weekly</c>, or <c>monthly</c>; defaults to Daily.</summary>
        public static BackupRetentionInterval ParseRetentionInterval(string? value) =>
            value?.ToLowerInvariant() switch
            {
                "weekly" => BackupRetentionInterval.Weekly,
                "monthly" => BackupRetentionInterval.Monthly,
                _ => BackupRetentionInterval.Daily
            };

        /// <summary>
        /// Missing, non-numeric or out-of-range stored values all fall back to the default, e.g.
        /// "400" for the backup interval gives 15.
        /// </summary>
        private static int ParseMinutes(string? value, int defaultValue, int min, int max) =>
            TryParseMinutesInRange(value, min, max, out var minutes) ? minutes : defaultValue;

        private static bool TryParseMinutesInRange(string? text, int min, int max, out int minutes)
        {
            minutes = 0;
            // Invariant culture with NumberStyles.Integer accepts an optional sign and surrounding
            // whitespace but no thousands separators.
            if (!int.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return false;
            if (value < min || value > max)
                return false;
            minutes = value;
            return true;
        }

    }
}
