using PantryDeskCore.Services;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Spots a city that is a near miss of a known one (the suggestion list of
/// CitySuggestionService), e.g. "Winlok" for "Winlock".
/// </summary>
public static class CityTypoHelper
{
    /// <summary>
    /// Blank input, an exact match (ignoring case) and the start of a known name ("Winl") are not
    /// typos. Otherwise the closest known city within one edit (two for names of six letters or
    /// more) is suggested.
    /// </summary>
    public static (bool IsTypo, string? Suggestion) GetTypoSuggestion(string? city)
    {
        var term = city?.Trim() ?? string.Empty;
        if (term.Length < 3)
        {
            return (false, null);
        }

        var knownCities = CitySuggestionService.GetSuggestions()
            .Select(s => s.City)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (knownCities.Any(c => c.StartsWith(term, StringComparison.OrdinalIgnoreCase)))
        {
            return (false, null);
        }

        string? best = null;
        var bestDistance = int.MaxValue;
        foreach (var known in knownCities)
        {
            var distance = EditDistance(term.ToUpperInvariant(), known.ToUpperInvariant());
            var allowed = known.Length >= 6 ? 2 : 1;
            if (distance <= allowed && distance < bestDistance)
            {
                best = known;
                bestDistance = distance;
            }
        }

        return best is null ? (false, null) : (true, best);
    }

    /// <summary>
    /// Levenshtein distance: insertions, deletions and substitutions each cost one.
    /// </summary>
    private static int EditDistance(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }
}
