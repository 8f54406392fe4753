/*
 * Looks up US street addresses through two web services: Geoapify autocomplete returns up to five
 * typed suggestions, and the US Census one-line geocoder confirms an address and supplies its
 * coordinates. Validation and forward geocoding both go through the same Census fetch, and every
 * request shares one HttpClient. Each public method returns an empty list or null for blank input,
 * a non-success status, unexpected JSON or any other exception. Cancellation is the exception: it
 * is rethrown so callers can tell a cancel from a miss.
 */
using System.Net.Http;
using System.Text.Json;

namespace PantryDeskCore.Services;

public static class GeocodingService
{
    private const string GeoapifyAutocompleteUrl = "https://api.geoapify.com/v1/geocode/autocomplete";
    private const string CensusOnelineUrl = "https://geocoding.geo.census.gov/geocoder/locations/onelineaddress";

    /// <summary>
    /// 40 miles × 1609.344 m = 64,373.76 m, rounded to whole meters for the Geoapify circle filter.
    /// </summary>
    private const int ServiceAreaCircleRadiusMeters = 64_374; // 40 mi

    /// <summary>
    /// A single shared client is used for all calls. When the 5-second timeout is hit, HttpClient
    /// throws TaskCanceledException, which derives from OperationCanceledException, so a timeout
    /// passes through the rethrow blocks below rather than becoming an empty result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Query Geoapify autocomplete. Coordinates are the bias point; the autocomplete circle
    /// filter uses <see cref="ServiceAreaCircleRadiusMeters"/> (40 miles).
    /// </summary>
    public static async Task<IReadOnlyList<StreetAddressSuggestion>> GetAutocompleteSuggestionsAsync(
        string apiKey,
        string input,
        double? biasLongitude,
        double? biasLatitude,
        CancellationToken cancellationToken = default)
    {
        // A blank key or blank text returns at once without making a network call.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(input))
            return Array.Empty<StreetAddressSuggestion>();

        try
        {
            var url = BuildGeoapifyQuery(apiKey.Trim(), input.Trim(), biasLongitude, biasLatitude);
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<StreetAddressSuggestion>();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var root = doc.RootElement;

            // A body without a features array is treated as no suggestions.
            if (!root.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
                return Array.Empty<StreetAddressSuggestion>();

            var list = new List<StreetAddressSuggestion>();
            foreach (var feature in features.EnumerateArray())
            {
                // Features without properties are skipped, and ParseGeoapifyFeature drops those
                // with no display text, so the list can be shorter than the limit of 5.
                if (!feature.TryGetProperty("properties", out var props))
                    continue;

                var parsed = ParseGeoapifyFeature(props);
                if (parsed != null)
                    list.Add(parsed);
            }

            return list;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Network errors, malformed JSON and the like all collapse into an empty list, the
            // same as a search with no hits.
            return Array.Empty<StreetAddressSuggestion>();
        }
    }

    /// <summary>
    /// Null means the address could not be checked (blank input, HTTP failure or an unexpected
    /// body). A result with HasMatch false means Census answered but found nothing.
    /// </summary>
    public static async Task<CensusValidationResult?> ValidateAddressAsync(string formattedAddress, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(formattedAddress))
            return null;

        try
        {
            var match = await FetchCensusMatchAsync(formattedAddress.Trim(), cancellationToken).ConfigureAwait(false);
            return match;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Forward geocode via US Census one-line lookup (same service as address validation).</summary>
    public static async Task<GeocodeCoordinates?> GeocodeToCoordinatesAsync(string address, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(address))
            return null;

        try
        {
            var match = await FetchCensusMatchAsync(address.Trim(), cancellationToken).ConfigureAwait(false);
            // A coordinate pair is returned only when there is a match and both longitude and
            // latitude parsed. A match missing either one yields null.
            if (match?.HasMatch != true || match.Longitude is not { } lon || match.Latitude is not { } lat)
                return null;

            return new GeocodeCoordinates(lat, lon);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<CensusValidationResult?> FetchCensusMatchAsync(string address, CancellationToken cancellationToken)
    {
        // The address is escaped so commas and spaces survive in the query string. The benchmark
        // and format values are fixed for every call.
        var url =
            $"{CensusOnelineUrl}?address={Uri.EscapeDataString(address)}&benchmark=Public_AR_Current&format=json";

        using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;

        // The expected shape is result.addressMatches as an array. Anything else is reported as
        // null rather than as a non-match.
        if (!root.TryGetProperty("result", out var result) ||
            !result.TryGetProperty("addressMatches", out var matches) ||
            matches.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // An empty matches array is a definite non-match: HasMatch is false and every other field
        // is null.
        if (matches.GetArrayLength() == 0)
            return new CensusValidationResult(false, null, null, null, null, null, null);

        // Only the first candidate is used, even if Census returns several.
        var first = matches[0];
        var matchedAddress = first.TryGetProperty("matchedAddress", out var ma) ? ma.GetString() : null;

        string? city = null;
        string? state = null;
        string? zip = null;
        if (first.TryGetProperty("addressComponents", out var comps))
        {
            city = GetJsonString(comps, "city");
            state = GetJsonString(comps, "state");
            zip = GetJsonString(comps, "zip");
        }

        double? longitude = null;
        double? latitude = null;
        if (first.TryGetProperty("coordinates", out var coords))
        {
            // Census puts longitude in x and latitude in y. Each is set independently, so one can
            // stay null.
            if (coords.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out var x))
                longitude = x;
            if (coords.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out var y))
                latitude = y;
        }

        return new CensusValidationResult(true, matchedAddress, city, state, zip, longitude, latitude);
    }

    private static StreetAddressSuggestion? ParseGeoapifyFeature(JsonElement props)
    {
        var formatted = GetJsonString(props, "formatted");
        var line1 = GetJsonString(props, "address_line1");
        // Formatted text is preferred and address_line1 is the fallback. For example, a blank
        // formatted value with address_line1 "12 Elm St" gives a display text of "12 Elm St".
        var displayText = !string.IsNullOrWhiteSpace(formatted) ? formatted : line1;
        if (string.IsNullOrWhiteSpace(displayText))
            return null;

        var street = GetJsonString(props, "street");
        var houseNumber = GetJsonString(props, "housenumber");
        var city = GetJsonString(props, "city");
        // The state_code value is used first. The state value is used only when state_code is
        // missing or not a string, because an empty string is not null.
        var state = GetJsonString(props, "state_code") ?? GetJsonString(props, "state");
        var postal = GetJsonString(props, "postcode");

        double lon = 0, lat = 0;
        if (!props.TryGetProperty("lon", out var lonEl) || !lonEl.TryGetDouble(out lon) ||
            !props.TryGetProperty("lat", out var latEl) || !latEl.TryGetDouble(out lat))
        {
            // The reset is needed because TryGetDouble may already have written lon before the lat
            // lookup failed. This way a half-parsed pair becomes 0,0 instead of a mixed pair.
            lon = 0;
            lat = 0;
        }

        return new StreetAddressSuggestion(
            displayText,
            !string.IsNullOrWhiteSpace(formatted) ? formatted : displayText,
            line1,
            street,
            houseNumber,
            city,
            state,
            postal,
            lon,
            lat);
    }

    private static string BuildGeoapifyQuery(string apiKey, string input, double? biasLongitude, double? biasLatitude)
    {
        var parts = new List<string>
        {
            $"text={Uri.EscapeDataString(input)}",
            "limit=5",
            $"apiKey={Uri.EscapeDataString(apiKey)}"
        };
        // A bias point needs both values. With lon -93.5 and lat 44.9 the query adds
        // filter=circle:-93.5,44.9,64374 and bias=proximity:-93.5,44.9, with longitude first.
        // Without a point, results are only limited to the US.
        if (biasLongitude is not null && biasLatitude is not null)
        {
            // The invariant culture keeps the decimal point as '.', so a comma-decimal locale
            // cannot break the comma-separated circle value.
            var lon = biasLongitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var lat = biasLatitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            parts.Add($"filter=circle:{lon},{lat},{ServiceAreaCircleRadiusMeters}");
            parts.Add($"bias=proximity:{lon},{lat}");
        }
        else
            parts.Add("filter=countrycode:us");

        return GeoapifyAutocompleteUrl + "?" + string.Join('&', parts);
    }

    private static string? GetJsonString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var p))
            return null;
        // Numbers, nulls and objects all yield null. A numeric postcode, for example, comes back
        // as null.
        return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
