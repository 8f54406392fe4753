namespace PantryDeskCore.Infrastructure;

/// <summary>
/// Gives database snapshots (unencrypted copies of the live data) a place only the current user
/// can read: a PantryDesk folder under the user's local application data.
/// </summary>
public static class SecureSnapshotPathProvider
{
    private const UnixFileMode UserOnlyDirectory =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private const UnixFileMode UserOnlyFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// Returns a new, unique snapshot path such as <c>pantrydesk-snapshot-{guid}.db</c>. The folder
    /// is created if needed; the file itself is not.
    /// </summary>
    public static string CreateSnapshotPath(string prefix)
    {
        ArgumentException.ThrowIfNullOrEmpty(prefix);

        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PantryDesk",
            "snapshots");

        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(directory);
        else
            Directory.CreateDirectory(directory, UserOnlyDirectory);

        return Path.Combine(directory, prefix + "-" + Guid.NewGuid().ToString("N") + ".db");
    }

    /// <summary>
    /// Limits <paramref name="path"/> to read/write for the current user. On Windows the file
    /// already inherits the per-user profile folder's permissions.
    /// </summary>
    public static void RestrictFilePermissions(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (!OperatingSystem.IsWindows() && File.Exists(path))
            File.SetUnixFileMode(path, UserOnlyFile);
    }
}
