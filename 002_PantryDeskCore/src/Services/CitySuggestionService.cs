using System;
using System.Collections.Generic;
using System.Linq;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;

namespace PantryDeskCore.Services;

/// <summary>
/// Provides known-good (city, zip) pairs for the zip↔city combo sync.
/// Returns a hardcoded default set plus distinct City+Zip values from all
/// existing households. First occurrence of each city name wins (prevents
/// the bare-city autocomplete suggestion from showing a mixed zip list).
/// Cached in memory; cache invalidates after 24 h.
/// </summary>
public static class CitySuggestionService
{
    /// <summary>
    /// These pairs always come first in the result, even when the database cannot be read.
    /// </summary>
    private static readonly (string City, string Zip)[] HardcodedCities =
    [
        ("Winlock", "98596"),
        ("Vader",   "98593"),
        ("Ryderwood", "98581")
    ];

    private static List<(string City, string Zip)>? _cache;
    private static DateTime _cacheLoadedAt = DateTime.MinValue;
    private static readonly TimeSpan CacheStaleAfter = TimeSpan.FromDays(1);

    /// <summary>Returns all known (City, Zip) pairs, deduplicated. First occurrence of each city name wins.</summary>
    public static List<CityZipSuggestion> GetSuggestions()
    {
        EnsureCacheLoaded();
        return (_cache ?? []).Select(x => new CityZipSuggestion(x.City, x.Zip)).ToList();
    }

    /// <summary>Forces a fresh load from the database on the next GetSuggestions() call.</summary>
    public static void RefreshCache()
    {
        _cache = null;
        _cacheLoadedAt = DateTime.MinValue;
    }

    private static void EnsureCacheLoaded()
    {
        // The list is reused for up to one day after loading. DateTime.MinValue (set by
        // RefreshCache) always counts as stale, so the next call reloads.
        if (_cache is not null && (DateTime.UtcNow - _cacheLoadedAt) < CacheStaleAfter)
        {
            return;
        }

        // Start with hardcoded defaults as baseline (never empty).
        var result = new List<(string City, string Zip)>(HardcodedCities);

        // Any failure, even partway through reading rows, still caches whatever was gathered so
        // far. The load time is stamped as now, so the database is not retried until the day
        // passes or RefreshCache is called.
        try
        {
            using var connection = DatabaseManager.GetConnection();
            var pairs = HouseholdRepository.GetDistinctCityZip(connection);

            // Valid city+zip pairs: trimmed, non-empty, and city name <= 100 chars.
            // First occurrence wins: so the bare city list (no zip) gets the canonical zip
            // instead of a zip from a random duplicate.
            var hardcodedZips = new System.Collections.Generic.HashSet<string>(
                StringComparer.Ordinal) { "98596", "98593", "98581" };
            // This is pre-seeded with the hardcoded city names, so household rows never add a
            // second zip for them. The comparison ignores case, so "VADER" matches "Vader".
            var seenCities = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase)
                { "Winlock", "Vader", "Ryderwood" };

            foreach (var (city, zip) in pairs)
            {
                if (string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(zip))
                {
                    continue;
                }

                // The duplicate check and the length check both use the normalized name, not the
                // raw column value.
                var normalizedCity = AddressHelper.ToDisplayTitleCase(city);
                if (string.IsNullOrEmpty(normalizedCity))
                {
                    continue;
                }

                // Defensive check: verify zip is strictly 5 numeric chars and city <= 100 chars.
                var trimmedZip = zip.Trim();
                // Only exactly five digits pass. For example, "98596-1234" (10 chars) is skipped.
                if (trimmedZip.Length != 5 || !trimmedZip.All(char.IsDigit) || normalizedCity.Length > 100)
                {
                    continue;
                }

                bool isCanonicalCity = hardcodedZips.Contains(trimmedZip) && seenCities.Contains(normalizedCity);
                if (isCanonicalCity)
                {
                    continue;
                }

                // First occurrence of each city name wins — so bare city entries get
                // the canonical zip rather than a zip borrowed from a duplicate household.
                if (seenCities.Add(normalizedCity))
                {
                    // Later rows with the same city name in any case are dropped. Which zip is
                    // kept therefore depends on the row order from GetDistinctCityZip.
                    result.Add((normalizedCity, trimmedZip));
                }
            }
        }
        catch
        {
            // If we can't reach the DB, return hardcoded defaults rather than crashing.
            _cache = result;
            _cacheLoadedAt = DateTime.UtcNow;
            return;
        }

        _cache = result;
        _cacheLoadedAt = DateTime.UtcNow;
    }
}
