using System.Globalization;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

/// <summary>
/// Reads and writes household_members rows, and the member-based report figures. birthday is
/// stored as yyyy-MM-dd text. "Served" below means the household has at least one Completed
/// service event in the period. A caller-opened connection is left open; one opened here is closed
/// again on return.
/// </summary>
public static class HouseholdMemberRepository
{
    private const string MemberColumns = @"
               m.id, m.household_id, m.member_code, m.first_name, m.last_name, m.birthday,
               m.is_primary, m.veteran_status, m.disabled_status";

    // The household columns follow the member columns in search queries, in the same order
    // HouseholdRepository selects them.
    private const string HouseholdColumns = @"
               h.id, h.household_code, h.primary_name, h.address1, h.unit, h.city, h.state, h.zip,
               h.phone, h.email, h.children_count, h.adults_count, h.seniors_count,
               h.is_active, h.created_at, h.updated_at";

    // Households with at least one Completed event between @start_date and @end_date inclusive.
    private const string ServedHouseholds = @"
            SELECT DISTINCT household_id
            FROM service_events
            WHERE event_status = 'Completed'
            AND event_date >= @start_date AND event_date <= @end_date";

    private static readonly string[] AgeGroupOrder = { "Infant", "Child", "Adult", "Senior" };

    /// <summary>
    /// Inserts the member with the next member code, then sets its Id and MemberCode. Races are
    /// not written here; see <see cref="MemberRaceRepository.SetRaces"/>.
    /// </summary>
    public static void Create(SqliteConnection connection, HouseholdMember member)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        // The code is drawn in the same transaction as the insert, so a failed insert does not
        // use up a code.
        using var transaction = connection.BeginTransaction();
        try
        {
            var memberCode = CodeCounter.GetNextMemberCode(connection, transaction);

            using (var command = new SqliteCommand(@"
        INSERT INTO household_members (
            household_id, member_code, first_name, last_name, birthday, is_primary,
            veteran_status, disabled_status
        )
        VALUES (
            @household_id, @member_code, @first_name, @last_name, @birthday, @is_primary,
            @veteran_status, @disabled_status
        )", connection, transaction))
            {
                AddMemberParameters(command, member);
                command.Parameters.AddWithValue("@member_code", memberCode);
                command.ExecuteNonQuery();
            }

            int id;
            using (var idCommand = new SqliteCommand("SELECT last_insert_rowid()", connection, transaction))
            {
                id = (int)(long)idCommand.ExecuteScalar()!;
            }

            transaction.Commit();
            member.Id = id;
            member.MemberCode = memberCode;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Rewrites the member's household, names, birthday, primary flag and statuses. The member
    /// code and races are left as they are.
    /// </summary>
    public static void Update(SqliteConnection connection, HouseholdMember member)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        UPDATE household_members
        SET household_id = @household_id,
            first_name = @first_name,
            last_name = @last_name,
            birthday = @birthday,
            is_primary = @is_primary,
            veteran_status = @veteran_status,
            disabled_status = @disabled_status
        WHERE id = @id", connection);
            AddMemberParameters(command, member);
            command.Parameters.AddWithValue("@id", member.Id);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Deletes the member and its races. Events still pointing at the member must be unlinked
    /// first (<see cref="ServiceEventRepository.ClearScheduledForMemberIds"/>).
    /// </summary>
    public static void Delete(SqliteConnection c, int memberId)
    {
        var wasOpen = c.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            c.Open();

        try
        {
            MemberRaceRepository.DeleteByMemberId(c, memberId);

            using var command = new SqliteCommand(@"
        DELETE FROM household_members WHERE id = @id", c);
            command.Parameters.AddWithValue("@id", memberId);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                c.Close();
        }
    }

    /// <summary>
    /// The household's members with their races, primary member first, then in the order they
    /// were added.
    /// </summary>
    public static List<HouseholdMember> GetByHouseholdId(SqliteConnection connection, int householdId)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            var members = new List<HouseholdMember>();
            using (var command = new SqliteCommand(@"
        SELECT" + MemberColumns + @"
        FROM household_members m
        WHERE m.household_id = @household_id
        ORDER BY m.is_primary DESC, m.id", connection))
            {
                command.Parameters.AddWithValue("@household_id", householdId);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                    members.Add(MapMember(reader, 0));
            }

            // Races are read after the member reader is closed.
            foreach (var member in members)
                member.Races = MemberRaceRepository.GetByMemberId(connection, member.Id);

            return members;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Every member of every household, without races.
    /// </summary>
    public static List<HouseholdMember> GetAll(SqliteConnection c)
    {
        var members = new List<HouseholdMember>();

        var wasOpen = c.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            c.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT" + MemberColumns + @"
        FROM household_members m
        ORDER BY m.household_id, m.is_primary DESC, m.id", c);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                members.Add(MapMember(reader, 0));
        }
        finally
        {
            if (!wasOpen)
                c.Close();
        }

        return members;
    }

    /// <summary>
    /// Members whose first name, last name or "first last" contains <paramref name="searchTerm"/>
    /// (case-insensitive), each with its household (without members or races), ordered by last
    /// and first name.
    /// </summary>
    public static IReadOnlyList<MemberSearchResult> SearchMembersByName(SqliteConnection connection, string searchTerm)
    {
        var searchPattern = SqlLikeHelper.ToContainsPattern(searchTerm);

        return QueryWithHousehold(connection, @"
        WHERE (m.first_name || ' ' || m.last_name) LIKE @search_term ESCAPE '\' COLLATE NOCASE
           OR m.first_name LIKE @search_term ESCAPE '\' COLLATE NOCASE
           OR m.last_name LIKE @search_term ESCAPE '\' COLLATE NOCASE
        ORDER BY m.last_name COLLATE NOCASE, m.first_name COLLATE NOCASE, m.id",
            command => command.Parameters.AddWithValue("@search_term", searchPattern));
    }

    /// <summary>
    /// The first member (lowest id) with exactly this first and last name, ignoring case and
    /// surrounding spaces, and its household (without members). Members of
    /// <paramref name="excludeHouseholdId"/> are skipped. Returns (null, null) when none matches.
    /// </summary>
    public static (Household? Household, HouseholdMember? Member) FindMemberByName(
        SqliteConnection c,
        string firstName,
        string lastName,
        int? excludeHouseholdId = null)
    {
        var results = QueryWithHousehold(c, @"
        WHERE LOWER(TRIM(m.first_name)) = LOWER(TRIM(@first_name))
          AND LOWER(TRIM(m.last_name)) = LOWER(TRIM(@last_name))
          AND (@exclude_household_id IS NULL OR m.household_id <> @exclude_household_id)
        ORDER BY m.id
        LIMIT 1",
            command =>
            {
                command.Parameters.AddWithValue("@first_name", firstName ?? string.Empty);
                command.Parameters.AddWithValue("@last_name", lastName ?? string.Empty);
                command.Parameters.AddWithValue("@exclude_household_id", (object?)excludeHouseholdId ?? DBNull.Value);
            });

        return results.Count > 0 ? (results[0].Household, results[0].Member) : (null, null);
    }

    /// <summary>
    /// Distinct stored first names, for name suggestions.
    /// </summary>
    public static IReadOnlyList<string?> GetDistinctFirstNames(SqliteConnection connection)
    {
        return QueryStrings(connection, "SELECT DISTINCT first_name FROM household_members");
    }

    /// <summary>
    /// Distinct stored last names, for name suggestions.
    /// </summary>
    public static IReadOnlyList<string?> GetDistinctLastNames(SqliteConnection connection)
    {
        return QueryStrings(connection, "SELECT DISTINCT last_name FROM household_members");
    }

    /// <summary>
    /// Number of members in active households.
    /// </summary>
    public static int GetTotalActiveMemberCount(SqliteConnection connection)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT COUNT(*)
        FROM household_members m
        INNER JOIN households h ON h.id = m.household_id
        WHERE h.is_active = 1", connection);
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Number of members in the households served in the month.
    /// </summary>
    public static int GetTotalPeopleServedForMonth(SqliteConnection connection, int year, int month)
    {
        var (start, end) = MonthBounds(year, month);

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT COUNT(m.id)
        FROM household_members m
        INNER JOIN (" + ServedHouseholds + @"
        ) served ON served.household_id = m.household_id", connection);
            AddRangeParameters(command, start, end);
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Members of the households served in the month per age group (ages at the month's last day).
    /// </summary>
    public static IReadOnlyList<(string AgeGroup, int HouseholdsServed)> GetAgeGroupDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        var (start, end) = MonthBounds(year, month);
        return AgeGroupCounts(c, start, end, end);
    }

    /// <summary>
    /// Members of the households served on the day per age group (ages on that day).
    /// </summary>
    public static IReadOnlyList<(string Band, int Count)> GetAgeGroupDistributionForPantryDay(
        SqliteConnection c, DateOnly date)
    {
        return AgeGroupCounts(c, date, date, date);
    }

    /// <summary>
    /// Members of the households served in the month per race. A member with several races counts
    /// once in each; a member with none counts as "Not Specified".
    /// </summary>
    public static IReadOnlyList<(string Race, int HouseholdsServed)> GetRaceDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        var (start, end) = MonthBounds(year, month);
        return LabelCounts(c, start, end, RaceCountsSql);
    }

    /// <summary>
    /// Members of the households served on the day per race, counted as in
    /// <see cref="GetRaceDistributionForMonth"/>.
    /// </summary>
    public static IReadOnlyList<(string Race, int Count)> GetRaceDistributionForPantryDay(
        SqliteConnection c, DateOnly date)
    {
        return LabelCounts(c, date, date, RaceCountsSql);
    }

    /// <summary>
    /// Members of the households served in the month per veteran status ("Not Specified" when
    /// empty).
    /// </summary>
    public static IReadOnlyList<(string VeteranStatus, int HouseholdsServed)> GetVeteranStatusDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        var (start, end) = MonthBounds(year, month);
        return LabelCounts(c, start, end, StatusCountsSql("veteran_status"));
    }

    /// <summary>
    /// Members of the households served on the day per veteran status ("Not Specified" when empty).
    /// </summary>
    public static IReadOnlyList<(string Status, int Count)> GetVeteranStatusDistributionForPantryDay(
        SqliteConnection c, DateOnly date)
    {
        return LabelCounts(c, date, date, StatusCountsSql("veteran_status"));
    }

    /// <summary>
    /// Members of the households served in the month per disability status ("Not Specified" when
    /// empty).
    /// </summary>
    public static IReadOnlyList<(string DisabilityStatus, int HouseholdsServed)> GetDisabilityStatusDistributionForMonth(
        SqliteConnection c, int year, int month)
    {
        var (start, end) = MonthBounds(year, month);
        return LabelCounts(c, start, end, StatusCountsSql("disabled_status"));
    }

    /// <summary>
    /// Members of the households served on the day per disability status ("Not Specified" when
    /// empty).
    /// </summary>
    public static IReadOnlyList<(string Status, int Count)> GetDisabilityStatusDistributionForPantryDay(
        SqliteConnection c, DateOnly date)
    {
        return LabelCounts(c, date, date, StatusCountsSql("disabled_status"));
    }

    private const string RaceCountsSql = @"
        SELECT COALESCE(r.race, 'Not Specified') AS label, COUNT(DISTINCT m.id)
        FROM household_members m
        INNER JOIN (" + ServedHouseholds + @"
        ) served ON served.household_id = m.household_id
        LEFT JOIN member_races r ON r.member_id = m.id
        GROUP BY label
        ORDER BY label";

    /// <summary>
    /// Member counts per value of a household_members status column; the column name is one of
    /// this class's constants, never user input.
    /// </summary>
    private static string StatusCountsSql(string column) => @"
        SELECT COALESCE(NULLIF(TRIM(m." + column + @"), ''), 'Not Specified') AS label, COUNT(*)
        FROM household_members m
        INNER JOIN (" + ServedHouseholds + @"
        ) served ON served.household_id = m.household_id
        GROUP BY label
        ORDER BY label";

    private static List<(string Label, int Count)> AgeGroupCounts(
        SqliteConnection connection, DateOnly start, DateOnly end, DateOnly asOf)
    {
        var birthdays = new List<DateTime>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT m.birthday
        FROM household_members m
        INNER JOIN (" + ServedHouseholds + @"
        ) served ON served.household_id = m.household_id", connection);
            AddRangeParameters(command, start, end);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                birthdays.Add(ParseBirthday(reader.GetString(0)));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        var asOfDate = asOf.ToDateTime(TimeOnly.MinValue);
        // Groups are listed youngest to oldest; any other group name the helper returns goes last.
        return birthdays
            .GroupBy(b => AgeGroupHelper.GetAgeGroup(b, asOfDate))
            .Select(g => (Label: g.Key, Count: g.Count()))
            .OrderBy(g => AgeGroupRank(g.Label))
            .ThenBy(g => g.Label, StringComparer.Ordinal)
            .ToList();
    }

    private static int AgeGroupRank(string ageGroup)
    {
        var index = Array.IndexOf(AgeGroupOrder, ageGroup);
        return index >= 0 ? index : AgeGroupOrder.Length;
    }

    /// <summary>
    /// Runs a query returning (text, count) rows for the range bound to @start_date and @end_date.
    /// </summary>
    private static List<(string Label, int Count)> LabelCounts(
        SqliteConnection connection, DateOnly start, DateOnly end, string sql)
    {
        var items = new List<(string Label, int Count)>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            AddRangeParameters(command, start, end);

            using var reader = command.ExecuteReader();
            while (reader.Read())
                items.Add((reader.GetString(0), reader.GetInt32(1)));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return items;
    }

    private static List<MemberSearchResult> QueryWithHousehold(
        SqliteConnection connection, string whereAndOrder, Action<SqliteCommand> addParameters)
    {
        var results = new List<MemberSearchResult>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT" + MemberColumns + "," + HouseholdColumns + @"
        FROM household_members m
        INNER JOIN households h ON h.id = m.household_id
        " + whereAndOrder, connection);
            addParameters(command);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var household = MapHousehold(reader, 9);
                results.Add(new MemberSearchResult
                {
                    Member = MapMember(reader, 0),
                    Household = household,
                    PrimaryName = household.PrimaryName
                });
            }
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return results;
    }

    private static List<string?> QueryStrings(SqliteConnection connection, string sql)
    {
        var values = new List<string?>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                values.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return values;
    }

    private static (DateOnly Start, DateOnly End) MonthBounds(int year, int month)
    {
        return (new DateOnly(year, month, 1), new DateOnly(year, month, DateTime.DaysInMonth(year, month)));
    }

    private static void AddRangeParameters(SqliteCommand command, DateOnly start, DateOnly end)
    {
        command.Parameters.AddWithValue("@start_date", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@end_date", end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private static void AddMemberParameters(SqliteCommand command, HouseholdMember member)
    {
        command.Parameters.AddWithValue("@household_id", member.HouseholdId);
        command.Parameters.AddWithValue("@first_name", member.FirstName);
        command.Parameters.AddWithValue("@last_name", member.LastName);
        command.Parameters.AddWithValue("@birthday", member.Birthday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@is_primary", member.IsPrimary ? 1 : 0);
        command.Parameters.AddWithValue("@veteran_status", (object?)member.VeteranStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("@disabled_status", (object?)member.DisabledStatus ?? DBNull.Value);
    }

    private static DateTime ParseBirthday(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps the nine <see cref="MemberColumns"/> starting at <paramref name="offset"/>.
    /// </summary>
    private static HouseholdMember MapMember(SqliteDataReader reader, int offset)
    {
        return new HouseholdMember
        {
            Id = reader.GetInt32(offset),
            HouseholdId = reader.GetInt32(offset + 1),
            MemberCode = reader.GetString(offset + 2),
            FirstName = reader.GetString(offset + 3),
            LastName = reader.GetString(offset + 4),
            Birthday = ParseBirthday(reader.GetString(offset + 5)),
            IsPrimary = reader.GetInt32(offset + 6) != 0,
            VeteranStatus = reader.IsDBNull(offset + 7) ? null : reader.GetString(offset + 7),
            DisabledStatus = reader.IsDBNull(offset + 8) ? null : reader.GetString(offset + 8)
        };
    }

    /// <summary>
    /// Maps the sixteen <see cref="HouseholdColumns"/> starting at <paramref name="offset"/>.
    /// </summary>
    private static Household MapHousehold(SqliteDataReader reader, int offset)
    {
        string? Text(int i) => reader.IsDBNull(offset + i) ? null : reader.GetString(offset + i);

        return new Household
        {
            Id = reader.GetInt32(offset),
            HouseholdCode = Text(1) ?? string.Empty,
            PrimaryName = reader.GetString(offset + 2),
            Address1 = Text(3),
            Unit = Text(4),
            City = Text(5),
            State = Text(6),
            Zip = Text(7),
            Phone = Text(8),
            Email = Text(9),
            ChildrenCount = reader.GetInt32(offset + 10),
            AdultsCount = reader.GetInt32(offset + 11),
            SeniorsCount = reader.GetInt32(offset + 12),
            IsActive = reader.GetInt32(offset + 13) != 0,
            CreatedAt = DateTime.Parse(reader.GetString(offset + 14), CultureInfo.InvariantCulture),
            UpdatedAt = DateTime.Parse(reader.GetString(offset + 15), CultureInfo.InvariantCulture)
        };
    }
}
