using System;
using System.Globalization;
using System.IO;

namespace PantryDeskCore.Backup
{
    /// <summary>Parses backup timestamps from filenames or file modification time for UI display.</summary>
    public static class LocalBackupTimestampHelper
    {
        /// <summary>
        /// Gets the backup timestamp from the filename, falling back to the file modification time (marked approximate).
        /// Returns false only when neither can be read.
        /// </summary>
        public static bool TryGetTimestamp(string filePath, out DateTime localDateTime, out bool isApproximate)
        {
            ArgumentException.ThrowIfNullOrEmpty(filePath);

            // A timestamp parsed from the filename counts as exact; the filesystem write time is
            // only a fallback.
            if (B2BackupService.TryParseTimestamp(Path.GetFileName(filePath), out var parsed))
            {
                localDateTime = parsed.LocalDateTime;
                isApproximate = false;
                return true;
            }

            try
            {
                // Write time changes when a file is copied or edited, so the result is flagged
                // approximate.
                localDateTime = File.GetLastWriteTime(filePath);
                isApproximate = true;
                return true;
            }
            catch
            {
                localDateTime = default;
                isApproximate = false;
                return false;
            }
        }

        /// <summary>Returns a formatted timestamp string without the approximate marker, or null when no timestamp can be read.</summary>
        public static string? TryFormatCleanTimestamp(string filePath)
        {
            if (!TryGetTimestamp(filePath, out var localDateTime, out _))
                return null;

            return localDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string FormatDisplayTimestamp(DateTime localDateTime, bool isApproximate)
        {
            var formatted = localDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // A leading tilde marks times taken from the file's write time, e.g. "~2024-01-05
            // 10:00:00".
            return isApproximate ? "~" + formatted : formatted;
        }
    }
}
