/*
 * Hands out sequential household and member codes: a letter prefix plus a zero-padded number. The
 * next number to issue is kept as text in the config table. Issuing reads and advances it inside
 * the caller's transaction, so the counter moves only if the caller commits, and previewing reads
 * it without writing.
 */
using Microsoft.Data.Sqlite;

namespace PantryDeskCore.Data;

public static class CodeCounter
{
    /// <summary>
    /// Each key stores the next number to hand out, not the last one issued.
    /// </summary>
    private const string HouseholdCodeKey = "HouseholdCodeNext";
    private const string MemberCodeKey = "MemberCodeNext";

    public static string GetNextHouseholdCode(SqliteConnection connection, SqliteTransaction transaction)
    {
        return GetNextCode(connection, transaction, HouseholdCodeKey, 'H');
    }

    public static string GetNextMemberCode(SqliteConnection connection, SqliteTransaction transaction)
    {
        return GetNextCode(connection, transaction, MemberCodeKey, 'M');
    }

    /// <summary>
    /// Returns what the next household code would be without advancing the
    /// counter, by reading the current counter value and formatting it directly.
    /// </summary>
    public static string GetNextHouseholdCodePreview(SqliteConnection connection)
    {
        string configValue = ConfigRepository.GetValue(connection, HouseholdCodeKey);
        int nextNumber = 1;

        if (configValue != null && int.TryParse(configValue, out int currentNumber))
        {
            // There is no increment here because the stored value already is the next number; a
            // missing or non-numeric value previews as H00001.
            nextNumber = currentNumber;
        }

        return "H" + nextNumber.ToString("00000");
    }

    private static string GetNextCode(SqliteConnection connection, SqliteTransaction transaction, string configKey, char prefix)
    {
        using SqliteCommand selectCommand = new(
            "\r\n        SELECT value FROM config WHERE key = @key", connection, transaction);
        selectCommand.Parameters.AddWithValue("@key", configKey);

        // Runs on the caller's open connection and transaction and never opens or closes them
        // itself.
        string configValue = selectCommand.ExecuteScalar()?.ToString();
        int nextNumber = 1;

        if (configValue != null && int.TryParse(configValue, out int currentNumber))
        {
            nextNumber = currentNumber;
        }

        // The format pads to at least five digits, so 7 gives H00007 and 123456 gives H123456 with
        // nothing cut off.
        string code = prefix + nextNumber.ToString("00000");

        using SqliteCommand updateCommand = new(
            "\r\n        INSERT INTO config (key, value)\r\n        VALUES (@key, @value)\r\n        ON CONFLICT(key) DO UPDATE SET value = @value",
            connection, transaction);
        updateCommand.Parameters.AddWithValue("@key", configKey);
        // Stores the number after the one just used: a stored 7 returns code 00007 and leaves 8,
        // and a missing key is created holding 2.
        updateCommand.Parameters.AddWithValue("@value", (nextNumber + 1).ToString());
        updateCommand.ExecuteNonQuery();

        return code;
    }
}
