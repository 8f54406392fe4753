using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace PantryDeskApp.Theme;

/// <summary>
/// Typography class names for the shared text styles.
///
/// Every text element opts into one of the classes below via the
/// <c>Classes</c> attribute (e.g. <c>Classes="HeadingLarge"</c>)
/// instead of inline TextBlock.FontFamily/FontWeight/FontSize attributes.
///
/// FontFamily resources:
///   - InterFontFamily: plain sans-serif for UI/body/labels.
///   - SourceSerifFontFamily: serif for page headings.
/// </summary>
public static class TypographyResources
{
    /// <summary>
    /// Class names used across the desktop screens.
    /// </summary>
    public static class Classes
    {
        /// <summary>
        /// These values must match the TextBlock style selectors in the XAML sheet exactly;
        /// renaming one here without changing its selector leaves text unstyled.
        /// </summary>
        public const string HeadingLarge = "HeadingLarge";
        public const string HeadingMedium = "HeadingMedium";
        public const string BodyRegular = "BodyRegular";
        public const string BodyMuted = "BodyMuted";
        public const string LabelSmall = "LabelSmall";
    }
}
