/*
 * Records and reads ID card print history in SQLite. A bulk print writes one row to
 * id_card_print_batches plus one id_card_print_lines row for each household code in its range. A
 * single household print writes one line with no batch. Every public method except
 * DeleteLinesByHouseholdCodes opens the given connection through
 * DatabaseManager.OpenWithForeignKeys and closes it in a finally block, so the connection is
 * closed when the call returns. DeleteLinesByHouseholdCodes works on the caller's already open
 * connection and optional transaction instead.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

public static class IdCardPrintRepository
{
    /// <summary>
    /// Values stored in print_kind; the 'household' literal written into several queries below must
    /// stay equal to PrintKindHousehold.
    /// </summary>
    public const string PrintKindBulk = "bulk";
    public const string PrintKindHousehold = "household";

    /// <summary>
    /// Returns the highest end_code_num among batches flagged advances_cursor = 1, so batches
    /// recorded with advancesCursor false never move it. COALESCE turns the NULL from no matching
    /// rows into 0. For example, an advancing batch 1–50 and a non-advancing batch 10–20 give 50.
    /// </summary>
    public static int GetBulkHighWater(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using var command = new SqliteCommand(
                """
        SELECT COALESCE(MAX(end_code_num), 0)
        FROM id_card_print_batches
        WHERE advances_cursor = 1
        """,
                connection);

            return Convert.ToInt32(command.ExecuteScalar());
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Inserts the batch header, then one line per code from startCodeNum to endCodeNum inclusive,
    /// all in one transaction so a failure leaves neither. For example, start 3 and end 5 write
    /// lines H00003, H00004 and H00005, each with card_count = cardsPerCode. If start exceeds end,
    /// the loop writes no lines but the batch row is still stored. Returns the new batch id.
    /// </summary>
    public static int RecordBulkBatch(
        SqliteConnection connection,
        int startCodeNum,
        int endCodeNum,
        int cardsPerCode,
        bool advancesCursor)
    {
        DatabaseManager.OpenWithForeignKeys(connection);

        using var transaction = connection.BeginTransaction();
        try
        {
            // One timestamp is shared by the batch and all its lines, in round-trip "o" format,
            // which ReadBatch and ReadLine parse back with RoundtripKind.
            var printedAt = DateTime.UtcNow.ToString("o");

            int batchId;
            using (var command = new SqliteCommand(
                       """
        INSERT INTO id_card_print_batches (
            printed_at, start_code_num, end_code_num, cards_per_code, advances_cursor
        )
        VALUES (
            @printed_at, @start_code_num, @end_code_num, @cards_per_code, @advances_cursor
        )
        """,
                       connection,
                       transaction))
            {
                command.Parameters.AddWithValue("@printed_at", printedAt);
                command.Parameters.AddWithValue("@start_code_num", startCodeNum);
                command.Parameters.AddWithValue("@end_code_num", endCodeNum);
                command.Parameters.AddWithValue("@cards_per_code", cardsPerCode);
                command.Parameters.AddWithValue("@advances_cursor", advancesCursor ? 1 : 0);

                command.ExecuteNonQuery();

                // last_insert_rowid is read on the same connection right after the batch insert
                // and before any line insert, so it yields the batch's id.
                using var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection, transaction);
                batchId = Convert.ToInt32(idCommand.ExecuteScalar());
            }

            using (var command = new SqliteCommand(
                       """
        INSERT INTO id_card_print_lines (
            batch_id, household_code, printed_at, card_count, print_kind
        )
        VALUES (
            @batch_id, @household_code, @printed_at, @card_count, @print_kind
        )
        """,
                       connection,
                       transaction))
            {
                // Parameters are declared once and only their values change per code, so one
                // command serves the whole range.
                command.Parameters.Add("@batch_id", SqliteType.Integer);
                command.Parameters.Add("@household_code", SqliteType.Text);
                command.Parameters.AddWithValue("@printed_at", printedAt);
                command.Parameters.AddWithValue("@card_count", cardsPerCode);
                command.Parameters.AddWithValue("@print_kind", PrintKindBulk);

                for (var codeNum = startCodeNum; codeNum <= endCodeNum; codeNum++)
                {
                    command.Parameters["@batch_id"].Value = batchId;
                    command.Parameters["@household_code"].Value = FormatHouseholdCode(codeNum);

                    command.ExecuteNonQuery();
                }
            }

            transaction.Commit();
            return batchId;
        }
        catch
        {
            // Rolls back, then rethrows the original exception; the finally block still closes the
            // connection.
            transaction.Rollback();
            throw;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Stores a standalone print with NULL batch_id and kind "household". That is exactly the
    /// combination ListIndividualIdCardPrints and DeleteHouseholdLine filter on. householdCode is
    /// stored as given, not reformatted. It is a single statement without a transaction, and the
    /// returned id comes from last_insert_rowid on the same open connection.
    /// </summary>
    public static int RecordHouseholdPrint(
        SqliteConnection connection,
        string householdCode,
        int cardCount)
    {
        DatabaseManager.OpenWithForeignKeys(connection);

        try
        {
            var printedAt = DateTime.UtcNow.ToString("o");

            using var command = new SqliteCommand(
                """
        INSERT INTO id_card_print_lines (
            batch_id, household_code, printed_at, card_count, print_kind
        )
        VALUES (
            @batch_id, @household_code, @printed_at, @card_count, @print_kind
        )
        """,
                connection);

            command.Parameters.AddWithValue("@batch_id", DBNull.Value);
            command.Parameters.AddWithValue("@household_code", householdCode);
            command.Parameters.AddWithValue("@printed_at", printedAt);
            command.Parameters.AddWithValue("@card_count", cardCount);
            command.Parameters.AddWithValue("@print_kind", PrintKindHousehold);

            command.ExecuteNonQuery();

            using var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection);
            return Convert.ToInt32(idCommand.ExecuteScalar());
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Newest first; batches with equal printed_at are ordered by id descending.
    /// </summary>
    public static IReadOnlyList<IdCardPrintBatch> ListIdCardBatches(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            var batches = new List<IdCardPrintBatch>();

            using var command = new SqliteCommand(
                """
        SELECT id, printed_at, start_code_num, end_code_num, cards_per_code, advances_cursor
        FROM id_card_print_batches
        ORDER BY printed_at DESC, id DESC
        """,
                connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                batches.Add(ReadBatch(reader));
            }

            return batches;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Only standalone household prints; lines belonging to bulk batches are excluded by the
    /// batch_id IS NULL condition.
    /// </summary>
    public static IReadOnlyList<IdCardPrintLine> ListIndividualIdCardPrints(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            var lines = new List<IdCardPrintLine>();

            using var command = new SqliteCommand(
                """
        SELECT id, batch_id, household_code, printed_at, card_count, print_kind
        FROM id_card_print_lines
        WHERE print_kind = 'household' AND batch_id IS NULL
        ORDER BY printed_at DESC, id DESC
        """,
                connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                lines.Add(ReadLine(reader));
            }

            return lines;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns both bulk and standalone lines for the code, newest first.
    /// </summary>
    public static IReadOnlyList<IdCardPrintLine> ListLinesByHouseholdCode(
        SqliteConnection connection,
        string householdCode)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            var lines = new List<IdCardPrintLine>();

            using var command = new SqliteCommand(
                """
        SELECT id, batch_id, household_code, printed_at, card_count, print_kind
        FROM id_card_print_lines
        WHERE household_code = @household_code
        ORDER BY printed_at DESC, id DESC
        """,
                connection);

            command.Parameters.AddWithValue("@household_code", householdCode);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                lines.Add(ReadLine(reader));
            }

            return lines;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// An aggregate query without GROUP BY yields one row even when no lines match, and COALESCE
    /// makes the card total 0 in that case. So a code with no history gives PrintCount 0 and
    /// TotalCards 0.
    /// </summary>
    public static IdCardPrintHistorySummary GetHistorySummary(SqliteConnection connection, string householdCode)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using var command = new SqliteCommand(
                """
        SELECT COUNT(*) AS print_count, COALESCE(SUM(card_count), 0) AS total_cards
        FROM id_card_print_lines
        WHERE household_code = @household_code
        """,
                connection);

            command.Parameters.AddWithValue("@household_code", householdCode);

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return new IdCardPrintHistorySummary();
            }

            return new IdCardPrintHistorySummary
            {
                PrintCount = reader.GetInt32(0),
                TotalCards = reader.GetInt32(1)
            };
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Removes only the batch row, and nothing here deletes id_card_print_lines. What happens to
    /// its lines follows the foreign key rules enforced on this connection. An unknown id deletes
    /// nothing, without an error.
    /// </summary>
    public static void DeleteBatch(SqliteConnection connection, int batchId)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using var command = new SqliteCommand(
                """
        DELETE FROM id_card_print_batches WHERE id = @id
        """,
                connection);

            command.Parameters.AddWithValue("@id", batchId);
            command.ExecuteNonQuery();
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// True only when a standalone household line with that id was removed. Lines of bulk batches
    /// never match because of the batch_id and print_kind conditions.
    /// </summary>
    public static bool DeleteHouseholdLine(SqliteConnection connection, int lineId)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using var command = new SqliteCommand(
                """
        DELETE FROM id_card_print_lines
        WHERE id = @id AND batch_id IS NULL AND print_kind = 'household'
        """,
                connection);

            command.Parameters.AddWithValue("@id", lineId);
            return command.ExecuteNonQuery() > 0;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Deletes every line for the code, bulk and standalone alike. Batch rows stay, so
    /// GetBulkHighWater is unchanged.
    /// </summary>
    public static void ClearHouseholdHistory(SqliteConnection connection, string householdCode)
    {
        DatabaseManager.OpenWithForeignKeys(connection);
        try
        {
            using var command = new SqliteCommand(
                """
        DELETE FROM id_card_print_lines WHERE household_code = @household_code
        """,
                connection);

            command.Parameters.AddWithValue("@household_code", householdCode);
            command.ExecuteNonQuery();
        }
        finally
        {
            connection.Close();
        }
    }

    public static int DeleteLinesByHouseholdCodes(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        IReadOnlyList<string> householdCodes)
    {
        if (householdCodes.Count == 0)
        {
            return 0;
        }

        var paramList = string.Join(", ",
            householdCodes.Select((_, i) => "@code" + i));

        using var command = new SqliteCommand(
            $"DELETE FROM id_card_print_lines WHERE household_code IN ({paramList});",
            connection,
            transaction);

        for (var i = 0; i < householdCodes.Count; i++)
        {
            command.Parameters.AddWithValue("@code" + i, householdCodes[i]);
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lines are deleted before batches, inside one transaction, so no line is left referring to a
    /// removed batch while foreign keys are enforced. Either both tables are emptied or neither is.
    /// </summary>
    public static void ResetAllHistory(SqliteConnection connection)
    {
        DatabaseManager.OpenWithForeignKeys(connection);

        using var transaction = connection.BeginTransaction();
        try
        {
            using (var command = new SqliteCommand(
                       """
        DELETE FROM id_card_print_lines
        """,
                       connection,
                       transaction))
            {
                command.ExecuteNonQuery();
            }

            using (var command = new SqliteCommand(
                       """
        DELETE FROM id_card_print_batches
        """,
                       connection,
                       transaction))
            {
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Column indexes must match the SELECT order in ListIdCardBatches; a nonzero advances_cursor
    /// reads as true.
    /// </summary>
    private static IdCardPrintBatch ReadBatch(SqliteDataReader reader)
    {
        return new IdCardPrintBatch
        {
            Id = reader.GetInt32(0),
            PrintedAt = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
            StartCodeNum = reader.GetInt32(2),
            EndCodeNum = reader.GetInt32(3),
            CardsPerCode = reader.GetInt32(4),
            AdvancesCursor = reader.GetInt32(5) != 0
        };
    }

    /// <summary>
    /// Column indexes must match the SELECT order used by both line queries; a NULL batch_id
    /// becomes a null BatchId.
    /// </summary>
    private static IdCardPrintLine ReadLine(SqliteDataReader reader)
    {
        return new IdCardPrintLine
        {
            Id = reader.GetInt32(0),
            BatchId = reader.IsDBNull(1) ? null : reader.GetInt32(1),
            HouseholdCode = reader.GetString(2),
            PrintedAt = DateTime.Parse(reader.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind),
            CardCount = reader.GetInt32(4),
            PrintKind = reader.GetString(5)
        };
    }

    /// <summary>
    /// D5 pads to at least five digits: 42 gives "H00042". Larger numbers are not cut, so 123456
    /// gives "H123456".
    /// </summary>
    private static string FormatHouseholdCode(int codeNum) =>
        $"H{codeNum:D5}";
}
