using System;
using System.IO;
using System.Text;
using PantryDeskCore.Backup;
using PantryDeskCore.Infrastructure;

namespace PantryDeskApp.Security;

/// <summary>
/// Keeps the backup passphrase across restarts in a small text file that only the current user
/// can read and write (on Windows the file inherits the per-user profile folder's permissions).
/// </summary>
public sealed class FileBackupPassphraseStore : IBackupPassphraseStore
{
    private const UnixFileMode UserOnlyFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly string _path;

    public FileBackupPassphraseStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _path = path;
    }

    /// <inheritdoc />
    public bool TryLoad(out string? passphrase)
    {
        passphrase = null;
        if (!File.Exists(_path))
        {
            return false;
        }

        var text = File.ReadAllText(_path, Encoding.UTF8);
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        passphrase = text;
        return true;
    }

    /// <inheritdoc />
    public void Save(string passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);

        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
        {
            // A new file is created user-only; an older file keeps its mode, so it is narrowed below.
            options.UnixCreateMode = UserOnlyFile;
        }

        using (var writer = new StreamWriter(_path, new UTF8Encoding(false), options))
        {
            writer.Write(passphrase);
        }

        SecureSnapshotPathProvider.RestrictFilePermissions(_path);
    }

    /// <inheritdoc />
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
