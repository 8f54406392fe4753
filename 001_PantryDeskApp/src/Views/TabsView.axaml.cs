using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;
using PantryDeskApp.Theme;

namespace PantryDeskApp.Views;

/// <summary>
/// Shared mobile bottom-tab bar. Embedded in the bottom of a screen's layout
/// (Dashboard, InventoryList, Shopping) when <c>IsMobileLayout = true</c>.
/// The caller places this view in the desired Grid row and binds the tab list
/// via <see cref="Tabs"/> and <see cref="ActiveTabKey"/>.
///
/// Each <see cref="TabItem.Icon"/> is treated as an iOS SF-Symbol-style name.
/// The symbol is resolved through <see cref="SfSymbolMapping"/> to one or more
/// Material kinds, trying each until one parses into a real <see cref="MaterialIconKind"/>
/// — stale or invalid primary names fall back to the next candidate, and
/// genuinely unknown symbols render as the mapping's sentinel
/// (<c>alert-circle-outline</c>) rather than Avalonia's default glyph 0.
/// </summary>
public partial class TabsView : UserControl
{
    /// <summary>
    /// Loads the markup before subscribing, so the named parts exist by the time the first
    /// DataContextChanged arrives.
    /// </summary>
    public TabsView()
    {
        AvaloniaXamlLoader.Load(this);
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Returns early when the template root is missing, so icon lookup never touches parts that
        // were never loaded.
        if (this.FindControl<Border>("PART_TabRoot") is not Border) return;

        var tabs = TabsBox;
        var activeKey = ActiveTabKey;
        // With no tab list there is nothing to match, and the icon keeps whatever kind it already
        // has.
        if (tabs == null) return;

        // Only the first tab whose key equals the active key counts; if none matches, the icon is
        // left unchanged.
        var selected = tabs.FirstOrDefault(t => t.Key == activeKey);
        if (selected != null)
        {
            this.TabIconVisual.Kind = ResolveKind(selected.Icon);
        }
    }

    /// <summary>
    /// Never throws on a missing symbol: an empty key or a chain in which no candidate parses both
    /// end at AlertCircleOutline.
    /// </summary>
    private MaterialIconKind ResolveKind(string iconKey)
    {
        if (string.IsNullOrEmpty(iconKey))
        {
            return MaterialIconKind.AlertCircleOutline;
        }

        // Candidates are tried in list order, so an earlier entry wins whenever it parses.
        foreach (var candidate in SfSymbolMapping.GetMaterialCandidates(iconKey))
        {
            if (TryParse(candidate, out var kind))
            {
                return kind;
            }
        }

        return MaterialIconKind.AlertCircleOutline;
    }

    /// <summary>
    /// On failure, kind is still set to AlertCircleOutline, so callers that ignore the return value
    /// get the sentinel rather than glyph 0.
    /// </summary>
    private static bool TryParse(string candidate, out MaterialIconKind kind)
    {
        kind = MaterialIconKind.AlertCircleOutline;

        var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(MaterialIconKind));
        // Checks IsValid first so a name that does not parse is skipped instead of throwing from
        // the conversion.
        if (converter.IsValid(candidate))
        {
            object converted = converter.ConvertFromInvariantString(candidate)!;
            kind = (MaterialIconKind)converted;
            return true;
        }

        return false;
    }

    public event EventHandler<string>? TabSelected;

    private void OnTabSelected(object? sender, EventArgs e)
    {
        // Clicks from anything other than a Button with a string Tag are ignored; the hidden add
        // buttons send "add".
        if (sender is not Button btn || btn.Tag is not string key)
        {
            return;
        }

        TabSelected?.Invoke(this, key);
    }
}
