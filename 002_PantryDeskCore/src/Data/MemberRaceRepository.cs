/*
 * Stores each member's race values as rows in member_races. Each method opens the connection only
 * if it is not already open and closes it only in that case, so it can run on a caller's open
 * connection. SetRaces replaces a member's whole set: it deletes the old rows, then inserts the
 * cleaned, distinct values. If nothing remains, it stores "Not Specified".
 */
using Microsoft.Data.Sqlite;
using System.Data;
using ConnectionState = System.Data.ConnectionState;

namespace PantryDeskCore.Data;

public static class MemberRaceRepository
{
    internal const char RaceSeparator = '\u001F';

    public static IReadOnlyList<string> GetByMemberId(SqliteConnection connection, int memberId)
    {
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
        {
            connection.Open();
        }

        try
        {
            using var command = new SqliteCommand(
                """
        SELECT race FROM member_races
        WHERE member_id = @member_id
        ORDER BY id
        """,
                connection);

            command.Parameters.AddWithValue("@member_id", memberId);

            // Ordered by row id, so races come back in the order SetRaces inserted them.
            var races = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                races.Add(reader.GetString(0));
            }

            return races;
        }
        finally
        {
            if (shouldClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// When a transaction is passed, the delete and every insert run inside it. Without one, each
    /// statement commits on its own.
    /// </summary>
    public static void SetRaces(
        SqliteConnection connection,
        int memberId,
        IReadOnlyList<string> races,
        SqliteTransaction? transaction = null)
    {
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
        {
            connection.Open();
        }

        try
        {
            using var deleteCommand = new SqliteCommand(
                """
        DELETE FROM member_races WHERE member_id = @member_id
        """,
                connection,
                transaction);

            deleteCommand.Parameters.AddWithValue("@member_id", memberId);
            deleteCommand.ExecuteNonQuery();

            // Drops null, empty and whitespace-only entries, then removes exact duplicates with
            // case-sensitive comparison, keeping first occurrences. For example, ["Asian", " ",
            // "Asian", "asian"] becomes ["Asian", "asian"].
            var distincted = races.Count > 0
                ? races.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.Ordinal).ToList()
                : new List<string>();
            // After SetRaces, a member always has at least one row; an empty or all-blank list
            // stores "Not Specified".
            if (distincted.Count == 0)
            {
                distincted.Add("Not Specified");
            }

            foreach (var race in distincted)
            {
                using var insertCommand = new SqliteCommand(
                    """
        INSERT INTO member_races (member_id, race)
        VALUES (@member_id, @race)
        """,
                    connection,
                    transaction);

                insertCommand.Parameters.AddWithValue("@member_id", memberId);
                insertCommand.Parameters.AddWithValue("@race", race);
                insertCommand.ExecuteNonQuery();
            }
        }
        finally
        {
            if (shouldClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Removes all race rows for the member. It takes no transaction, so the delete commits on its
    /// own.
    /// </summary>
    public static void DeleteByMemberId(SqliteConnection connection, int memberId)
    {
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
        {
            connection.Open();
        }

        try
        {
            using var command = new SqliteCommand(
                """
        DELETE FROM member_races WHERE member_id = @member_id
        """,
                connection);

            command.Parameters.AddWithValue("@member_id", memberId);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (shouldClose)
            {
                connection.Close();
            }
        }
    }
}
