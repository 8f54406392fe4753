using Material.Icons;

namespace PantryDeskApp.Controls;

/// <summary>
/// Like <see cref="NoticeBanner"/>, with a warning icon and the red accent.
/// </summary>
public sealed class WarningBanner : NoticeBanner
{
    public WarningBanner()
        : base(MaterialIconKind.AlertOutline, "WheatTintBrush", "RoosterBrush")
    {
    }
}
