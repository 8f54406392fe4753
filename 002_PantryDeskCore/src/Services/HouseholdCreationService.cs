/*
 * Turns a NewHouseholdRequest into a stored household with its members, after a separate step that
 * reports validation errors and warnings; it can also preview the next household code.
 * ValidateAsync only reports problems. CreateAsync checks the member rules again, replaces a
 * likely misspelled city with the suggested spelling (and may take that suggestion's zip),
 * normalizes the other fields and writes everything through HouseholdRepository. Each database
 * call opens and disposes its own connection from one factory. All methods run synchronously and
 * return already completed tasks.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class HouseholdCreationService
{
    private readonly Func<SqliteConnection> _connectionFactory;

    public HouseholdCreationService() : this(null)
    {
    }

    public HouseholdCreationService(Func<SqliteConnection>? connectionFactory)
    {
        // A null factory falls back to DatabaseManager.GetConnection, which is what the
        // parameterless constructor uses; callers can pass another connection source instead.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
    }

    public Task<string> GetNextHouseholdCodeAsync()
    {
        // Any failure, including opening the connection, gives an empty string instead of an
        // exception, so callers must treat "" as no preview.
        try
        {
            using var conn = _connectionFactory();
            return Task.FromResult(CodeCounter.GetNextHouseholdCodePreview(conn));
        }
        catch
        {
            return Task.FromResult(string.Empty);
        }
    }

    public Task<ValidationResult> ValidateAsync(NewHouseholdRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var errors = new List<ValidationFieldError>();
        var warnings = new List<ValidationFieldError>();

        // Zero members and a primary count other than one each add a single Members error; for
        // example, two members both marked primary give "One member must be set as primary
        // contact."
        if (request.Members.Count == 0)
        {
            errors.Add(new ValidationFieldError("Members", "At least one household member is required."));
        }
        else if (request.Members.Count(m => m.IsPrimary) != 1)
        {
            errors.Add(new ValidationFieldError("Members", "One member must be set as primary contact."));
        }

        var (street1Valid, street1Error) = HouseholdValidationHelper.ValidateAddress(request.Address1);
        if (!street1Valid)
        {
            errors.Add(new ValidationFieldError("Address1", street1Error));
        }

        var (zipValid, zipError) = HouseholdValidationHelper.ValidateZip(request.Zip);
        if (!zipValid)
        {
            errors.Add(new ValidationFieldError("Zip", zipError));
        }

        var (stateValid, stateError) = HouseholdValidationHelper.ValidateState(request.State);
        if (!stateValid)
        {
            errors.Add(new ValidationFieldError("State", stateError));
        }

        var (emailValid, emailError) = HouseholdValidationHelper.ValidateEmail(request.Email);
        // A rejected email is only a warning, and only when non-empty, so a blank email never
        // produces a message.
        if (!emailValid && !string.IsNullOrEmpty(request.Email))
        {
            warnings.Add(new ValidationFieldError("Email", emailError));
        }

        // Here a city typo is only a warning; CreateAsync applies the suggested city itself.
        var (isTypo, suggestedCity) = CityTypoHelper.GetTypoSuggestion(request.City);
        if (isTypo && !string.IsNullOrEmpty(suggestedCity))
        {
            warnings.Add(new ValidationFieldError(
                "City",
                $"City looks like a typo. Did you mean '{suggestedCity}'?"));
        }

        return Task.FromResult(ValidationResult.Create(errors, warnings));
    }

    public Task<Household> CreateAsync(NewHouseholdRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Members.Count == 0)
        {
            throw new InvalidOperationException("At least one household member is required.");
        }

        // With several primaries, the first in list order supplies PrimaryName; only a missing
        // primary throws.
        var primaryMember = request.Members.FirstOrDefault(m => m.IsPrimary)
            ?? throw new InvalidOperationException("One member must be set as primary contact.");

        var city = request.City?.Trim();
        var zip = request.Zip;

        // On a typo match, the zip the user entered is overwritten by the first cached suggestion
        // whose city matches the corrected name, ignoring case.
        var (isTypo, suggestedCity) = CityTypoHelper.GetTypoSuggestion(city);
        if (isTypo && !string.IsNullOrEmpty(suggestedCity))
        {
            city = suggestedCity;

            var matchingZip = CitySuggestionService.GetSuggestions()
                .FirstOrDefault(s => string.Equals(s.City, suggestedCity, StringComparison.OrdinalIgnoreCase));
            if (matchingZip != null)
            {
                zip = matchingZip.Zip;
            }
        }

        var normalizedStreet1 = HouseholdValidationHelper.NormalizeAddress(request.Address1);
        // A blank state is stored as "WA".
        var normalizedState = string.IsNullOrWhiteSpace(request.State)
            ?  "WA"
            : HouseholdValidationHelper.NormalizeState(request.State);
        var normalizedEmail = HouseholdValidationHelper.NormalizeEmail(request.Email);

        // Only the digits are kept, and they are stored only if exactly five remain. For example,
        // "98 101" is stored as "98101", while "98101-1234" keeps nine digits and is stored
        // trimmed as entered.
        var normalizedZip = new string((zip ?? string.Empty).Where(char.IsDigit).ToArray());
        var normalizedUnit = string.IsNullOrWhiteSpace(request.Unit) ? null : request.Unit.Trim();

        var household = new Household
        {
            PrimaryName = primaryMember.FullName,
            Address1 = string.IsNullOrEmpty(normalizedStreet1) ? null : normalizedStreet1,
            Unit = normalizedUnit,
            City = string.IsNullOrWhiteSpace(city) ? null : city.Trim(),
            State = string.IsNullOrEmpty(normalizedState) ? null : normalizedState,
            Zip = normalizedZip.Length == 5 ? normalizedZip : (string.IsNullOrWhiteSpace(zip) ? null : zip.Trim()),
            Phone = string.IsNullOrEmpty(request.Phone) ? null : request.Phone,
            Email = string.IsNullOrEmpty(normalizedEmail) ? null : normalizedEmail,
            ChildrenCount = 0,
            AdultsCount = 0,
            SeniorsCount = 0,
            IsActive = true
        };

        var members = request.Members.ToList();

        using (var conn = _connectionFactory())
        {
            // The suggestion caches are refreshed only after CreateWithMembers returns, so the new
            // city and names show up in later suggestions; an exception skips both refreshes.
            HouseholdRepository.CreateWithMembers(conn, household, members);
            CitySuggestionService.RefreshCache();
            NameSuggestionService.RefreshCache();
        }

        return Task.FromResult(household);
    }
}
