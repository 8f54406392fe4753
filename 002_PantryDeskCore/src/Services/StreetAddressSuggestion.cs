/*
 * Holds one address suggestion's text parts and coordinates, and derives a street line and a
 * completeness check from the text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PantryDeskCore.Services
{
    public sealed record StreetAddressSuggestion(
        string DisplayText,
        string FormattedAddress,
        string AddressLine1,
        string Street,
        string HouseNumber,
        string City,
        string State,
        string Postcode,
        double Longitude,
        double Latitude)
    {
        /// <summary>
        /// Takes the first usable form: a non-blank AddressLine1, else house number plus street
        /// ("12" and " Oak St" give "12 Oak St"), else street alone, else empty.
        /// </summary>
        public string GetStreetLine()
        {
            if (!string.IsNullOrWhiteSpace(AddressLine1))
            {
                return AddressLine1.Trim();
            }

            if (!string.IsNullOrWhiteSpace(HouseNumber) && !string.IsNullOrWhiteSpace(Street))
            {
                return $"{HouseNumber.Trim()} {Street.Trim()}";
            }

            if (!string.IsNullOrWhiteSpace(Street))
            {
                return Street.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Whitespace-only values count as missing, so all three must hold text.
        /// </summary>
        public bool HasCityStateZip()
        {
            return !string.IsNullOrWhiteSpace(City) &&
                   !string.IsNullOrWhiteSpace(State) &&
                   !string.IsNullOrWhiteSpace(Postcode);
        }
    }
}
