using System;
using System.Collections.Generic;
using System.Linq;

namespace PantryDeskApp.Theme;

/// <summary>
/// Maps iOS SF Symbol names to Material icon names (desktop/Avalonia).
///
/// <para><b>Fallback candidates</b>: SF Symbol names don't always translate
/// cleanly to Material kinds. This map returns a <b>list</b> of Material
/// candidates in preference order; the consumer (see <c>TabsView.ResolveKind</c>)
/// tries each until one actually parses into a valid
/// <see cref="Material.Icons.MaterialIconKind"/>.</para>
///
/// <para>An unknown SF symbol resolves to the
/// <see cref="SfSymbolNotFoundSentinel"/> rather than an empty list.</para>
/// </summary>
public static class SfSymbolMapping
{
    /// <summary>
    /// Every named fallback candidate the map currently exposes, flattened
    /// for test/introspection use. Call <see cref="GetMaterialCandidates"/>
    /// for lookups.
    /// </summary>
    public static IReadOnlyList<string> KnownSfSymbolCandidates =>
        Entries.SelectMany(e => e.Value).ToArray();

    /// <summary>
    /// Single-kind view of the map: each SF Symbol with its first candidate.
    /// </summary>
    public static IReadOnlyDictionary<string, string> KnownSfSymbols =>
        Entries.ToDictionary(
            kv => kv.Key,
            kv => kv.Value[0]);

    /// <summary>
    /// Default Material kind used when the symbol is unknown.
    /// </summary>
    public const string SfSymbolNotFoundSentinel = "alert-circle-outline";

    /// <summary>
    /// Returns the Material icon candidates for an SF Symbol name, or the
    /// sentinel alone when the symbol is unknown, and an empty list for null.
    /// The consumer must try each candidate in order until one parses.
    /// </summary>
    public static IReadOnlyList<string> GetMaterialCandidates(string? sfSymbolName)
    {
        // Null gives an empty list rather than the sentinel; TabsView checks for null or empty
        // before calling, so it never sees this result.
        if (sfSymbolName is null)
        {
            return Array.Empty<string>();
        }

        // A key that is present but has an empty array is treated as unknown and falls through to
        // the sentinel.
        if (Entries.TryGetValue(sfSymbolName, out var candidates) && candidates.Length > 0)
        {
            return candidates;
        }

        // A fresh one-element array is built on each call; the candidate arrays of known symbols
        // are returned as they are held.
        return new[] { SfSymbolNotFoundSentinel };
    }

    /// <summary>
    /// Single-result accessor. Returns the first candidate in the
    /// chain, or <c>null</c> when the symbol is entirely unknown.
    /// </summary>
    public static string? GetIconKind(string? sfSymbolName)
    {
        // Unlike GetMaterialCandidates, an unknown symbol gives null here, not the sentinel, so
        // the two accessors differ on misses.
        if (sfSymbolName is null)
        {
            return null;
        }

        // Returns only the first candidate, without checking that it parses as a MaterialIconKind.
        return Entries.TryGetValue(sfSymbolName, out var candidates) && candidates.Length > 0
            ? candidates[0]
            : null;
    }

    /// <summary>
    /// Keys are matched exactly and case-sensitively, using the dictionary's default string
    /// comparer. Each array lists candidates in preference order, and several symbols share a
    /// chain: "bag" and "bag.fill" share one, and so do the four book names.
    /// </summary>
    private static readonly Dictionary<string, string[]> Entries = new()
    {
        { "carrot", new[] { "carrot", "apple" } },

        { "clock", new[] { "clock-outline", "clock" } },

        { "person", new[] { "account", "person" } },

        { "house", new[] { "home", "house" } },
        { "pantry", new[] { "home", "house" } },

        { "bag", new[] { "storefront-outline", "storefront", "shopping-bag-outline", "shopping-bag" } },

        { "cart", new[] { "cart", "shopping-cart" } },

        { "cart.fill", new[] { "cart", "shopping-cart", "bag-outline", "bag" } },

        { "bag.fill", new[] { "storefront-outline", "storefront", "shopping-bag-outline", "shopping-bag" } },

        { "book", new[] { "book-open", "book" } },
        { "text.book.closed", new[] { "book-open", "book" } },
        { "menu.book.outline", new[] { "book-open", "book" } },

        { "book.fill", new[] { "book-open", "book" } },

        { "magnifyingglass", new[] { "magnify", "search" } },

        { "ellipsis", new[] { "food-fork-drink", "knife", "utensils", "food-fork-drink-outline" } },

        { "plus", new[] { "plus", "add" } },
    };
}
