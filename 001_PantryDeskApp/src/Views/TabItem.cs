using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PantryDeskApp.Views;

/// <summary>
/// Tab identifiers carried across <see cref="TabsView"/> and its consumers.
/// The iOS SF Symbol names used to render the tab icon are held in
/// <see cref="TabItem.Icon"/>; they are resolved to Material kinds via
/// <see cref="PantryDeskApp.Theme.SfSymbolMapping"/>.
/// </summary>
public static class TabKeys
{
    /// <summary>Fridge tab.</summary>
    public const string Fridge = "fridge";

    /// <summary>Buy tab (shopping / supply list).</summary>
    public const string Buy = "buy";

    /// <summary>Settings tab.</summary>
    public const string Settings = "settings";

    /// <summary>Pantry tab.</summary>
    public const string Pantry = "pantry";

    /// <summary>Cookbook tab.</summary>
    public const string Cookbook = "cookbook";

    /// <summary>Add button key.</summary>
    public const string Add = "add";
}

/// <summary>
/// A tab entry consumed by <see cref="TabsView"/>. <see cref="Key"/> matches
/// <see cref="TabKeys"/>; <see cref="Label"/> is the visible text; <see cref="Icon"/>
/// holds the SF Symbol name.
/// </summary>
public sealed class TabItem : INotifyPropertyChanged
{
    /// <summary>Unique key identifying the tab (see <see cref="TabKeys"/>).</summary>
    public required string Key { get; set; }

    /// <summary>Visible label shown under the icon.</summary>
    public required string Label { get; set; }

    /// <summary>
    /// iOS SF Symbol name, mapped through
    /// <c>SfSymbolMapping.GetMaterialCandidates()</c> for rendering.
    /// </summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// Optional native icon name override.
    /// </summary>
    public string NativeIconName { get; set; } = string.Empty;

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raise <see cref="PropertyChanged"/> for any named property or, if
    /// <paramref name="propertyName"/> is omitted, every property on the
    /// instance.
    /// </summary>
    public void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // A null name raises PropertyChanged with a null property name, which bindings read as a
        // change to every property at once.
        if (propertyName is null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            return;
        }

        // With CallerMemberName, a call from inside a property setter passes that property's own
        // name automatically.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
