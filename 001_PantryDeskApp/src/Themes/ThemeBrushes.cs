using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace PantryDeskApp.Themes;

/// <summary>
/// Theme-aware accent brushes. Uses Celebration palette keys when the active Avalonia theme variant
/// loads <c>WheatBrush</c> / <c>SoilBorder20Brush</c>; otherwise falls back to legacy color keys.
/// </summary>
internal static class ThemeBrushes
{
    /// <summary>Theme wheat accent (Celebration when active, else legacy <c>WheatColor</c>).</summary>
    public static IBrush Wheat => Resolve("WheatBrush", "WheatColor");

    /// <summary>Theme border accent (Celebration when active, else legacy <c>SoilBorder20Color</c>).</summary>
    public static IBrush SoilBorder20 => Resolve("SoilBorder20Brush", "SoilBorder20Color");

    /// <summary>
    /// Order matters: a theme brush wins over a legacy colour, and Transparent is returned when
    /// neither key resolves, so callers never receive null.
    /// </summary>
    private static IBrush Resolve(string brushKey, string colorKey)
    {
        // A null theme variant looks up resources without selecting a variant; with no current
        // Application the lookup yields null and falls through.
        if (Application.Current?.TryGetResource(brushKey, null, out var brush) == true
            && brush is IBrush resolved)
        {
            return resolved;
        }

        if (Application.Current?.TryGetResource(colorKey, null, out var color) == true
            && color is Color colorValue)
        {
            // A fresh brush is made on every call, so callers should not expect the same instance
            // back.
            return new SolidColorBrush(colorValue);
        }

        return Brushes.Transparent;
    }
}
