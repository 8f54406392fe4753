using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Backup;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Diagnostics;
using PantryDeskCore.Helpers;
using PantryDeskCore.Infrastructure;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Startup maintenance of households.is_active and the automatic purge. Households are reset to
/// inactive when a new reporting period starts and become active with their first completed
/// service in it (config reporting_period_start_month/day).
/// </summary>
public static class ActiveStatusSyncService
{
    private const string ConfigKeyResetMonth = "reporting_period_start_month";
    private const string ConfigKeyResetDay = "reporting_period_start_day";

    /// <summary>
    /// A household with a completed service since the current reporting period began is active.
    /// One without is inactive, unless it was created in this period, so a new household stays
    /// active until the next period starts. Only rows whose flag changes are written.
    /// </summary>
    public static void SyncAllHouseholds(SqliteConnection connection)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            DatabaseManager.OpenWithForeignKeys(connection);

        try
        {
            var periodStart = GetCurrentPeriodStart(connection);
            var startStr = periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var todayStr = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // created_at is UTC ISO text ("2025-03-07T14:05:09Z"), so comparing it with the
            // yyyy-MM-dd start puts a household created on the start day inside the period.
            using var command = new SqliteCommand(@"
        UPDATE households
        SET is_active = CASE WHEN is_active = 1 THEN 0 ELSE 1 END,
            updated_at = $updated_at
        WHERE is_active <> CASE
            WHEN EXISTS (
                SELECT 1 FROM service_events se
                WHERE se.household_id = households.id
                AND se.event_status = 'Completed'
                AND se.event_date >= $start_date AND se.event_date <= $today
            ) THEN 1
            WHEN created_at >= $start_date THEN is_active
            ELSE 0
        END", connection);
            command.Parameters.AddWithValue("$updated_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$start_date", startStr);
            command.Parameters.AddWithValue("$today", todayStr);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Runs the retention purge once per reporting period when this machine has automatic purge
    /// turned on: when last_purge_date is empty or before the current period's start. Like the
    /// manual purge it first uploads an encrypted pre-purge snapshot and afterwards the purge
    /// report, and sets last_purge_date only after both. Without cloud configuration or a stored
    /// passphrase nothing is deleted. Failures are reported and do not stop startup.
    /// </summary>
    public static void RunAutomaticPurgeIfNeeded(
        SqliteConnection connection,
        B2BackupService b2BackupService,
        B2BackupConfig? b2Config,
        BackupPassphraseService passphraseService,
        IBackupPassphraseStore? passphraseStore)
    {
        if (AppConfig.IsDemoMode || !MachineLocalState.Load().AutoPurgeEnabled || b2Config is null)
        {
            return;
        }

        try
        {
            int yearsToKeep;
            int resetMonth;
            int resetDay;
            var wasOpen = connection.State == System.Data.ConnectionState.Open;
            if (!wasOpen)
                DatabaseManager.OpenWithForeignKeys(connection);
            try
            {
                var periodStart = GetCurrentPeriodStart(connection);
                var lastPurgeRaw = ReadConfig(connection, "last_purge_date");
                if (DateOnly.TryParseExact(lastPurgeRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastPurge)
                    && lastPurge >= periodStart)
                {
                    return;
                }

                yearsToKeep = Math.Clamp(ReadConfigInt(connection, "purge_years_to_keep", 5), 3, 10);
                resetMonth = ReadConfigInt(connection, ConfigKeyResetMonth, 1);
                resetDay = ReadConfigInt(connection, ConfigKeyResetDay, 1);
            }
            finally
            {
                if (!wasOpen)
                    connection.Close();
            }

            CloudBackupCoordinator.TryUnlockFromStore(passphraseService, passphraseStore!);
            var passphrase = passphraseService.GetPassphrase();
            if (string.IsNullOrEmpty(passphrase))
            {
                return;
            }

            // The snapshot is uploaded before any row is deleted; if this throws, nothing is purged.
            var snapshotPath = SecureSnapshotPathProvider.CreateSnapshotPath("pantrydesk-pre-purge");
            try
            {
                b2BackupService.TakeSnapshotAsync(snapshotPath).GetAwaiter().GetResult();
                var encrypted = b2BackupService.EncryptFileAsync(snapshotPath, passphrase).GetAwaiter().GetResult();
                var snapshotName = "pre-purge-" + DateTime.Now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + ".enc";
                b2BackupService.UploadAsync(encrypted, snapshotName, b2Config).GetAwaiter().GetResult();
            }
            finally
            {
                try
                {
                    if (File.Exists(snapshotPath))
                        File.Delete(snapshotPath);
                }
                catch
                {
                }
            }

            PurgeReport report;
            var purgeWasOpen = connection.State == System.Data.ConnectionState.Open;
            try
            {
                report = PurgeService.ExecutePurgeForMaintenance(connection, yearsToKeep, resetMonth, resetDay);
            }
            finally
            {
                if (!purgeWasOpen)
                    connection.Close();
            }

            var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            var reportName = "purge-report-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json";
            b2BackupService.UploadAsync(Encoding.UTF8.GetBytes(json), reportName, b2Config).GetAwaiter().GetResult();

            ConfigRepository.SetValue(
                connection,
                "last_purge_date",
                report.RunDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            CrashReporter.Report(ex, "core.auto_purge");
        }
    }

    private static DateOnly GetCurrentPeriodStart(SqliteConnection connection)
    {
        var resetMonth = ReadConfigInt(connection, ConfigKeyResetMonth, 1);
        var resetDay = ReadConfigInt(connection, ConfigKeyResetDay, 1);
        return ReportingPeriodHelper.GetReportingPeriodBounds(resetMonth, resetDay, ReportingPeriod.ThisYear).From;
    }

    private static string? ReadConfig(SqliteConnection connection, string key)
    {
        using var command = new SqliteCommand("SELECT value FROM config WHERE key = $key", connection);
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// A missing key or a value that is not an integer gives the default.
    /// </summary>
    private static int ReadConfigInt(SqliteConnection connection, string key, int defaultValue) =>
        int.TryParse(ReadConfig(connection, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
}
