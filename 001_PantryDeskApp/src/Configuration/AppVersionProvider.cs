using System.Reflection;
using Velopack;

namespace PantryDeskApp.Configuration;

/// <summary>
/// The running build's version, read from the app assembly's informational version (the
/// project's Version; any "+commit" suffix the SDK adds is dropped).
/// </summary>
public static class AppVersionProvider
{
    private static readonly string Informational =
        typeof(AppVersionProvider).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppVersionProvider).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>Numeric core plus any channel suffix, e.g. "1.4.0" or "1.4.0-dev.2".</summary>
    public static string Display { get; } = Informational.Split('+')[0];

    /// <summary><see cref="Display"/> as a semantic version; 0.0.0 when it does not parse.</summary>
    public static SemanticVersion Parsed { get; } =
        SemanticVersion.TryParse(Display, out var parsed) && parsed is not null
            ? parsed
            : new SemanticVersion(0, 0, 0);

    /// <summary>Major.Minor.Patch only, e.g. "1.4.0".</summary>
    public static string Numeric { get; } = $"{Parsed.Major}.{Parsed.Minor}.{Parsed.Patch}";
}
