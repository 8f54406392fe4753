using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;

namespace PantryDeskCore.Services;

/// <summary>
/// Writes the pantry's data out of the active database as CSV files or one JSON file. Every client
/// and service table is included with all its columns as stored; sign-in hashes (auth_roles),
/// settings (config) and internal bookkeeping (app_metadata) are not.
/// </summary>
public static class ExportService
{
    private static readonly string[] Tables =
    [
        "households",
        "household_members",
        "member_races",
        "household_notes",
        "service_events",
        "pantry_days",
        "pantry_schedules",
        "deck_stats_monthly",
        "id_card_print_batches",
        "id_card_print_lines"
    ];

    /// <summary>
    /// Writes one file per table into <paramref name="folder"/>, named base name, dash, table name,
    /// e.g. pantrydesk-export-2024-05-01-households.csv. Existing files are overwritten.
    /// </summary>
    public static void ExportToCsv(string folder, string baseName)
    {
        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);

        foreach (var table in Tables)
        {
            var path = Path.Combine(folder, $"{baseName}-{table}.csv");
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            using var command = new SqliteCommand($"SELECT * FROM {table} ORDER BY rowid", connection);
            using var reader = command.ExecuteReader();

            var header = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
                header[i] = EscapeCsv(reader.GetName(i));
            writer.WriteLine(string.Join(",", header));

            var fields = new string[reader.FieldCount];
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                    fields[i] = reader.IsDBNull(i) ? string.Empty : EscapeCsv(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty);
                writer.WriteLine(string.Join(",", fields));
            }
        }
    }

    /// <summary>
    /// Writes one JSON object whose properties are the table names, each an array of row objects
    /// keyed by column name. Existing files are overwritten.
    /// </summary>
    public static void ExportToJson(string path)
    {
        using var connection = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(connection);

        using var stream = File.Create(path);
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        json.WriteStartObject();
        json.WriteString("exported_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

        foreach (var table in Tables)
        {
            json.WriteStartArray(table);
            using var command = new SqliteCommand($"SELECT * FROM {table} ORDER BY rowid", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                json.WriteStartObject();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    switch (reader.IsDBNull(i) ? null : reader.GetValue(i))
                    {
                        case null:
                            json.WriteNull(name);
                            break;
                        case long l:
                            json.WriteNumber(name, l);
                            break;
                        case double d:
                            json.WriteNumber(name, d);
                            break;
                        case byte[] bytes:
                            json.WriteBase64String(name, bytes);
                            break;
                        case var other:
                            json.WriteString(name, Convert.ToString(other, CultureInfo.InvariantCulture));
                            break;
                    }
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }

        json.WriteEndObject();
    }

    /// <summary>
    /// Quotes a field that holds a comma, quote or line break, doubling any quotes (RFC 4180).
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
            return value;

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
