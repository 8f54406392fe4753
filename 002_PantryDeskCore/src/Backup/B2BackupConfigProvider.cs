namespace PantryDeskCore.Backup;

/// <summary>
/// Supplies the B2 settings the app uses for cloud backup.
/// </summary>
public static class B2BackupConfigProvider
{
    /// <summary>
    /// Builds the config from the four B2 settings in <see cref="Configuration.AppConfig"/>
    /// (falling back to <see cref="Configuration.AppConfig.B2BackupConfigFallback"/>); null in
    /// demo mode or when B2 is not configured.
    /// </summary>
    public static B2BackupConfig? Resolve() => B2BackupConfig.FromAppConfig();

    /// <summary>
    /// Credentials compiled into the build. None are built in, so this is always null.
    /// </summary>
    public static B2BackupConfig? FromBuildTimeCredentials() => null;
}
