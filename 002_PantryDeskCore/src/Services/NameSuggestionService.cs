/*
 * Supplies autocomplete lists of first and last names taken from household member records, held in
 * process-wide static lists. Both getters call EnsureCacheLoaded, which reloads both lists
 * together when either is missing or the last load is at least a day old. RefreshCache makes the
 * next getter call reload. Each list is trimmed, deduplicated case-insensitively and sorted.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

/// <summary>
/// Distinct first/last names already on file, for autocomplete on add/edit client.
/// </summary>
public static class NameSuggestionService
{
    private static List<string>? _firstNamesCache;
    private static List<string>? _lastNamesCache;
    /// <summary>
    /// UTC time of the last load; MinValue marks the cache as never loaded, so the age check fails
    /// and the next call reloads.
    /// </summary>
    private static DateTime _cacheLoadedAt = DateTime.MinValue;
    private static readonly TimeSpan CacheStaleAfter = TimeSpan.FromDays(1);

    public static IReadOnlyList<string> GetFirstNameSuggestions()
    {
        EnsureCacheLoaded();

        return _firstNamesCache ?? new List<string>();
    }

    public static IReadOnlyList<string> GetLastNameSuggestions()
    {
        EnsureCacheLoaded();

        return _lastNamesCache ?? new List<string>();
    }

    /// <summary>
    /// Clears the cached name lists so the next load re-reads the database.
    /// </summary>
    public static void RefreshCache()
    {
        _firstNamesCache = null;
        _lastNamesCache = null;
        _cacheLoadedAt = DateTime.MinValue;
    }

    private static void EnsureCacheLoaded()
    {
        if (_firstNamesCache is not null &&
            _lastNamesCache is not null &&
            DateTime.UtcNow - _cacheLoadedAt < CacheStaleAfter)
        {
            return;
        }

        // A failed database read produces an empty or partial list. That list is cached like a
        // successful one until RefreshCache runs or a day passes.
        _firstNamesCache = LoadDistinctNames(isFirstName: true);
        _lastNamesCache = LoadDistinctNames(isFirstName: false);
        _cacheLoadedAt = DateTime.UtcNow;
    }

    private static List<string> LoadDistinctNames(bool isFirstName)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();

        try
        {
            using var connection = DatabaseManager.GetConnection();
            IReadOnlyList<string?> raw = isFirstName
                ? HouseholdMemberRepository.GetDistinctFirstNames(connection)
                : HouseholdMemberRepository.GetDistinctLastNames(connection);

            foreach (string? value in raw)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                string trimmed = value.Trim();
                // Values longer than 100 characters after trimming are left out of the
                // suggestions.
                if (trimmed.Length > 100)
                {
                    continue;
                }

                // HashSet.Add returns false for a case-insensitive duplicate, so the first
                // spelling seen is kept: "smith" after "Smith" is dropped.
                if (seen.Add(trimmed))
                {
                    names.Add(trimmed);
                }
            }
        }
        catch
        {
            // Suggestions are optional; avoid breaking the GUI if the database is unavailable.
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);

        return names;
    }
}
