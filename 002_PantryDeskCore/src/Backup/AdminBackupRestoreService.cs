using PantryDeskCore.Security;

namespace PantryDeskCore.Backup;

/// <summary>
/// Admin-only backup/restore facade. Wraps the unrestricted service methods
/// and enforces the permission check at the service boundary so the VM
/// cannot accidentally omit it.
/// </summary>
public sealed class AdminBackupRestoreService
{
    private readonly BackupRestoreService _inner;

    public AdminBackupRestoreService()
        : this(new BackupRestoreService())
    {
    }

    public AdminBackupRestoreService(BackupRestoreService inner)
    {
        // Null is rejected up front rather than failing on first use.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public Task<IReadOnlyList<BackupEntry>> ListB2BackupsAsync(B2BackupConfig config)
    {
        // The admin check runs before delegating, so a non-admin caller throws here and no listing
        // request is ever made.
        PermissionChecker.RequireAdmin();
        return _inner.ListB2BackupsAsync(config);
    }
}
