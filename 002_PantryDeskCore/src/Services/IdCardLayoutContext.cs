using Microsoft.Data.Sqlite;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;

namespace PantryDeskCore.Services;

/// <summary>
/// The pantry details printed on client ID cards, read once before the PDF is rendered so the
/// rendering does not need the database.
/// </summary>
public sealed class IdCardLayoutContext
{
    public string PantryName { get; init; } = PantryConfigKeys.DefaultFoodBankName;

    /// <summary>
    /// Config id_card_return_address; empty when none is set.
    /// </summary>
    public string ReturnAddress { get; init; } = string.Empty;

    /// <summary>
    /// One line per pantry schedule, e.g. "May-Jun: 2nd &amp; 4th Fri. Noon-3PM".
    /// </summary>
    public IReadOnlyList<string> ScheduleLines { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A blank food_bank_name falls back to the default pantry name.
    /// </summary>
    public static IdCardLayoutContext Load(SqliteConnection connection)
    {
        var pantryName = ConfigRepository.GetValue(connection, PantryConfigKeys.FoodBankName);
        var returnAddress = ConfigRepository.GetValue(connection, PantryConfigKeys.IdCardReturnAddress);
        var schedules = PantryScheduleRepository.GetAll(connection);

        return new IdCardLayoutContext
        {
            PantryName = string.IsNullOrWhiteSpace(pantryName) ? PantryConfigKeys.DefaultFoodBankName : pantryName.Trim(),
            ReturnAddress = returnAddress?.Trim() ?? string.Empty,
            ScheduleLines = PantryScheduleIdCardFormatter.FormatScheduleLines(schedules)
        };
    }
}
