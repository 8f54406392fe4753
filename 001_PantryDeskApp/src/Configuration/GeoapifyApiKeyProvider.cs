using System;
using PantryDeskCore.Configuration;

namespace PantryDeskApp.Configuration;

/// <summary>
/// Geoapify key for street-address suggestions. The key is read from the environment variable
/// <see cref="EnvironmentVariableName"/>; without it, address autocomplete stays off.
/// </summary>
public static class GeoapifyApiKeyProvider
{
    public const string EnvironmentVariableName = "PANTRYDESK_GEOAPIFY_API_KEY";

    /// <summary>
    /// The environment variable's value, else <see cref="AppConfig.GeoapifyApiKeyFallback"/>;
    /// null when neither gives a key.
    /// </summary>
    public static string? GetApiKey()
    {
        var key = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        if (!string.IsNullOrWhiteSpace(key))
        {
            return key.Trim();
        }

        var fallback = AppConfig.GeoapifyApiKeyFallback?.Invoke();
        return string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
    }

    /// <summary>
    /// No key is compiled into this build, so this always returns null.
    /// </summary>
    public static string? FromBuildTimeCredentials() => null;
}
