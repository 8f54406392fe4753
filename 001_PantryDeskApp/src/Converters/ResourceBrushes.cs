using Avalonia;
using Avalonia.Media;

namespace PantryDeskApp.Converters;

/// <summary>
/// Looks up the app's palette brushes (SoilBrush, FernBrush, …) for converters that return brushes.
/// </summary>
internal static class ResourceBrushes
{
    /// <summary>
    /// The brush under <paramref name="key"/> in the application resources, or Transparent.
    /// </summary>
    public static IBrush Get(string key)
    {
        if (Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            && value is IBrush brush)
        {
            return brush;
        }

        return Brushes.Transparent;
    }
}
