namespace PantryDeskApp.Views;

/// <summary>
/// Shared tab metadata factory for the mobile screens.
/// </summary>
public static class TabsViewModel
{
    /// <summary>
    /// Factory methods for the shared tabs.
    ///
    /// <para>
    /// <b>Icon naming</b>: every <see cref="TabItem.Icon"/> holds the iOS
    /// SF Symbol name verbatim (e.g. <c>"cart.fill"</c>). <see cref="TabsView"/>
    /// resolves it through <c>SfSymbolMapping.GetMaterialCandidates()</c>, which
    /// returns a candidate fallback chain tried in order until one parses.
    /// </para>
    ///
    /// <list type="bullet">
    /// <item><c>pantry</c> → <c>"bag.fill"</c></item>
    /// <item><c>buy</c> → <c>"cart.fill"</c></item>
    /// <item><c>cookbook</c> → <c>"book.fill"</c></item>
    /// </list>
    /// </summary>
    public static TabItem Pantry() => new()
    {
        Key = TabKeys.Pantry,
        Label = "Inventory",
        Icon = "bag.fill",
    };

    /// <summary>
    /// The key and the label differ here ("buy" against "Save"). Consumers match on Key, so the
    /// label can change freely.
    /// </summary>
    public static TabItem Buy() => new()
    {
        Key = TabKeys.Buy,
        Label = "Save",
        Icon = "cart.fill",
    };

    /// <summary>
    /// "book.fill" resolves to "book-open" first, falling back to "book".
    /// </summary>
    public static TabItem Cookbook() => new()
    {
        Key = TabKeys.Cookbook,
        Label = "Cook",
        Icon = "book.fill",
    };
}
