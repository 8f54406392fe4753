/*
 * Provisions the demo database when the path from DatabaseManager has no file, and does nothing
 * when a file is already there. The embedded resource is streamed to a uniquely named temp file in
 * the same directory, then moved onto the target path. The target is not created until the copy is
 * complete.
 */
using System;
using System.IO;
using System.Reflection;
using PantryDeskCore.Data;

namespace PantryDeskApp.Services;

/// <summary>
/// Copies the bundled demo database into place ONLY when the active
/// user database is missing.
/// </summary>
public static class DemoDatabaseProvisioner
{
    /// <summary>
    /// Manifest resource name the assembly must embed; if it is missing, EnsurePresent throws.
    /// </summary>
    internal const string ResourceName = "PantryDeskApp.demo.pantrydesk.db";

    public static void EnsurePresent()
    {
        string target = DatabaseManager.GetDatabasePath();
        if (File.Exists(target))
        {
            return;
        }

        // A target path with no directory part throws instead of copying.
        string directory = Path.GetDirectoryName(target)
            ?? throw new InvalidOperationException("Demo database directory path is invalid.");
        Directory.CreateDirectory(directory);

        string temp = Path.Combine(
            directory,
            $".pantrydesk-demo-copy-{Guid.NewGuid():N}.tmp");
        try
        {
            using var source = typeof(DemoDatabaseProvisioner)
                .GetTypeInfo()
                .Assembly
                .GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Bundled demo database is missing from this build.");
            using (var destination = File.Create(temp))
            {
                source.CopyTo(destination);
            }
            // File.Move without overwrite throws if the target appeared in the meantime; the catch
            // then removes the temp file.
            File.Move(temp, target);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is rethrown unchanged.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
            }

            throw;
        }
    }
}
