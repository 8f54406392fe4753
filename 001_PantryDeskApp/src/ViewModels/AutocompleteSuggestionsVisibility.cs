namespace PantryDeskApp.ViewModels;

/// <summary>
/// Decides whether the autocomplete dropdown should stay open after each keystroke.
/// Once the term exactly matches a suggestion *and* no longer suggestion still contains the term,
/// there is nothing left to narrow down and the popup hides itself. If a longer suggestion
/// containing the term exists the popup stays open so the user can actively pick one.
/// </summary>
internal static class AutocompleteSuggestionsVisibility
{
    public static bool ShouldHideOnTerminalExactMatch(string term, IEnumerable<string> suggestions)
    {
        // Example: with term "ann" and suggestions "Ann" and "Annette", the list stays open
        // because "Annette" is longer and contains the term.
        return HasExactMatch(term, suggestions) && !HasLongerMatchingSuggestion(term, suggestions);
    }

    public static bool HasExactMatch(string term, IEnumerable<string> suggestions)
    {
        return suggestions.Any(s => string.Equals(s, term, StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasLongerMatchingSuggestion(string term, IEnumerable<string> suggestions)
    {
        // Only suggestions strictly longer than the term count, so the exact match itself never
        // keeps the list open.
        return suggestions.Any(s =>
            s.Length > term.Length
            && s.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
