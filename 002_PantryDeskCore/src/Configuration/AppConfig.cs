using PantryDeskCore.Backup;

namespace PantryDeskCore.Configuration;

/// <summary>
/// Process-wide settings: demo mode, and the B2 cloud backup settings read from environment
/// variables, with fallbacks the app can supply for values baked in at build time.
/// </summary>
public static class AppConfig
{
    public const string B2EndpointEnvironmentVariable = "PANTRYDESK_B2_ENDPOINT";

    public const string B2BucketEnvironmentVariable = "PANTRYDESK_B2_BUCKET";

    public const string B2AccessKeyIdEnvironmentVariable = "PANTRYDESK_B2_ACCESS_KEY_ID";

    public const string B2SecretAccessKeyEnvironmentVariable = "PANTRYDESK_B2_SECRET_ACCESS_KEY";

    private static volatile bool _isDemoMode;

    /// <summary>
    /// True while a demo session runs. The database path, cloud backup, purge and idle logout
    /// all check it.
    /// </summary>
    public static bool IsDemoMode => _isDemoMode;

    /// <summary>
    /// Used by <see cref="B2BackupConfig.FromAppConfig"/> when any of the four B2 settings is
    /// blank.
    /// </summary>
    public static Func<B2BackupConfig?>? B2BackupConfigFallback { get; set; }

    /// <summary>
    /// Supplies the Geoapify API key when none is configured otherwise.
    /// </summary>
    public static Func<string?>? GeoapifyApiKeyFallback { get; set; }

    public static void EnterDemoMode() => _isDemoMode = true;

    public static void ExitDemoMode() => _isDemoMode = false;

    public static string? GetB2EndpointUrl() => ReadSetting(B2EndpointEnvironmentVariable);

    public static string? GetB2BucketName() => ReadSetting(B2BucketEnvironmentVariable);

    public static string? GetB2AccessKeyId() => ReadSetting(B2AccessKeyIdEnvironmentVariable);

    public static string? GetB2SecretAccessKey() => ReadSetting(B2SecretAccessKeyEnvironmentVariable);

    /// <summary>
    /// Returns null for an unset or blank variable.
    /// </summary>
    private static string? ReadSetting(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
