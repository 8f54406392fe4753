/*
 * Reads and writes pantry household rows in SQLite through static methods that each take a
 * SqliteConnection. Before writing, the methods normalize the address with AddressHelper and stamp
 * updated_at as UTC text; both create paths take codes from CodeCounter inside a transaction,
 * insert, read back last_insert_rowid and then commit or roll back. The lookups that return a
 * single household map the row with MapFromReader, attach members from HouseholdMemberRepository
 * and replace PrimaryName with the primary member's full name. Some methods always open and close
 * the connection themselves, while others open it only when it is closed and leave a caller's open
 * connection open. The reporting methods count completed service_events by day, by month or by
 * city.
 */
using Microsoft.Data.Sqlite;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Data;

public static class HouseholdRepository
{
    /// <summary>
    /// Creates a new household using the next code from the DB counter. Normalizes address before insert.
    /// household_code is UNIQUE in DB; code is allocated and inserted in a transaction.
    /// </summary>
    public static Household Create(SqliteConnection connection, Household household)
    {
        // Normalization changes the caller's Household in place before any database work, so the
        // object holds the normalized address even if the insert later fails.
        AddressHelper.ApplyStorageNormalization(household);
        var now = DateTime.UtcNow;
        // created_at and updated_at are written from one captured instant. The same DateTime is
        // copied to the object after commit, so the in-memory timestamps match the stored text
        // except for sub-second precision, which this format drops.
        var nowStr = now.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var updatedAtStr = nowStr;

        // The connection is opened without checking its state and is closed in the finally block,
        // so it is closed when the method returns or throws after opening.
        connection.Open();
        try
        {
            using var transaction = connection.BeginTransaction();
            try
            {
                // The code is requested through the insert's transaction, so any database work the
                // counter does is committed or rolled back together with the household row. The
                // object keeps the assigned code even after a rollback.
                household.HouseholdCode = CodeCounter.GetNextHouseholdCode(connection, transaction);

                using var command = new SqliteCommand(@"
        INSERT INTO households (
            household_code, primary_name, address1, unit, city, state, zip, phone, email,
            children_count, adults_count, seniors_count,
            is_active, created_at, updated_at
        )
        VALUES (
            @household_code, @primary_name, @address1, @unit, @city, @state, @zip, @phone, @email,
            @children_count, @adults_count, @seniors_count,
            @is_active, @created_at, @updated_at
        )", connection, transaction);

                command.Parameters.AddWithValue("@household_code", household.HouseholdCode);
                command.Parameters.AddWithValue("@primary_name", household.PrimaryName);
                // Null text fields are mapped to DBNull.Value so that the column receives SQL
                // NULL.
                command.Parameters.AddWithValue("@address1", (object?)household.Address1 ?? DBNull.Value);
                command.Parameters.AddWithValue("@unit", (object?)household.Unit ?? DBNull.Value);
                command.Parameters.AddWithValue("@city", (object?)household.City ?? DBNull.Value);
                command.Parameters.AddWithValue("@state", (object?)household.State ?? DBNull.Value);
                command.Parameters.AddWithValue("@zip", (object?)household.Zip ?? DBNull.Value);
                command.Parameters.AddWithValue("@phone", (object?)household.Phone ?? DBNull.Value);
                command.Parameters.AddWithValue("@email", (object?)household.Email ?? DBNull.Value);
                command.Parameters.AddWithValue("@children_count", household.ChildrenCount);
                command.Parameters.AddWithValue("@adults_count", household.AdultsCount);
                command.Parameters.AddWithValue("@seniors_count", household.SeniorsCount);
                // is_active is stored as the integer 1 or 0, and MapFromReader reads any nonzero
                // value back as true.
                command.Parameters.AddWithValue("@is_active", household.IsActive ? 1 : 0);
                command.Parameters.AddWithValue("@created_at", nowStr);
                command.Parameters.AddWithValue("@updated_at", updatedAtStr);

                command.ExecuteNonQuery();

                // last_insert_rowid reports the rowid of the most recent insert on this
                // connection, so it is queried right after the INSERT and before commit. The long
                // it returns is narrowed to int for Household.Id.
                using (var cmd = new SqliteCommand("SELECT last_insert_rowid()", connection, transaction))
                {
                    var id = (long)cmd.ExecuteScalar()!;
                    household.Id = (int)id;
                    // Commit happens only after the id has been read. An exception from the
                    // insert, the id query or the commit itself falls to the catch, which rolls
                    // back and rethrows the original exception.
                    transaction.Commit();
                }
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        finally
        {
            connection.Close();
        }

        // These assignments run only after a successful commit, because an exception leaves the
        // method before it reaches them.
        household.CreatedAt = now;
        household.UpdatedAt = now;

        return household;
    }

    public static Household? GetById(SqliteConnection connection, int id)
    {
        // The connection is opened here and closed in finally, and the member load below runs
        // while it is still open.
        connection.Open();
        try
        {
            Household? household;
            using (var command = new SqliteCommand(@"
        SELECT id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
               children_count, adults_count, seniors_count,
               is_active, created_at, updated_at
        FROM households
        WHERE id = @id", connection))
            {
                command.Parameters.AddWithValue("@id", id);

                using var reader = command.ExecuteReader();
                // Read returns false when no row has this id. The reader and command are disposed
                // at the end of this block, before the member query uses the same connection.
                household = reader.Read() ? MapFromReader(reader) : null;
            }

            if (household == null)
                return null;

            // Load members
            var members = HouseholdMemberRepository.GetByHouseholdId(connection, id);
            // Members are loaded only on the single-household lookups. GetAll and the searches
            // return households without loading members.
            household.Members = members;

            // Derive PrimaryName from primary member
            var primaryMember = members.FirstOrDefault(m => m.IsPrimary);
            // If several members are flagged primary, FirstOrDefault takes the first one in the
            // order GetByHouseholdId returns them. If none is flagged, the stored primary_name
            // column is kept.
            if (primaryMember != null)
            {
                household.PrimaryName = primaryMember.FullName;
            }

            return household;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns every household row, active and inactive, sorted by the stored primary_name column.
    /// Members are not loaded, so PrimaryName is the stored value rather than one derived from a
    /// member.
    /// </summary>
    public static List<Household> GetAll(SqliteConnection connection)
    {
        var households = new List<Household>();

        connection.Open();
        try
        {
            using var command = new SqliteCommand(@"
        SELECT id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
               children_count, adults_count, seniors_count,
               is_active, created_at, updated_at
        FROM households
        ORDER BY primary_name", connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                households.Add(MapFromReader(reader));
            }
        }
        finally
        {
            connection.Close();
        }

        return households;
    }

    /// <summary>
    /// Updates a household. Normalizes address before update.
    /// </summary>
    public static void Update(SqliteConnection connection, Household household)
    {
        // The address is normalized in place on the caller's object, as in Create.
        AddressHelper.ApplyStorageNormalization(household);
        // The SQL leaves household_code, is_active and created_at untouched; is_active changes go
        // through SetIsActive or Delete.
        var updatedAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        connection.Open();
        try
        {
            using var command = new SqliteCommand(@"
        UPDATE households
        SET primary_name = @primary_name,
            address1 = @address1,
            unit = @unit,
            city = @city,
            state = @state,
            zip = @zip,
            phone = @phone,
            email = @email,
            children_count = @children_count,
            adults_count = @adults_count,
            seniors_count = @seniors_count,
            updated_at = @updated_at
        WHERE id = @id", connection);

            command.Parameters.AddWithValue("@id", household.Id);
            command.Parameters.AddWithValue("@primary_name", household.PrimaryName);
            command.Parameters.AddWithValue("@address1", (object?)household.Address1 ?? DBNull.Value);
            command.Parameters.AddWithValue("@unit", (object?)household.Unit ?? DBNull.Value);
            command.Parameters.AddWithValue("@city", (object?)household.City ?? DBNull.Value);
            command.Parameters.AddWithValue("@state", (object?)household.State ?? DBNull.Value);
            command.Parameters.AddWithValue("@zip", (object?)household.Zip ?? DBNull.Value);
            command.Parameters.AddWithValue("@phone", (object?)household.Phone ?? DBNull.Value);
            command.Parameters.AddWithValue("@email", (object?)household.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("@children_count", household.ChildrenCount);
            command.Parameters.AddWithValue("@adults_count", household.AdultsCount);
            command.Parameters.AddWithValue("@seniors_count", household.SeniorsCount);
            command.Parameters.AddWithValue("@updated_at", updatedAtStr);

            // An id with no matching row updates nothing and raises no error.
            command.ExecuteNonQuery();
            household.UpdatedAt = DateTime.UtcNow;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Updates only the IsActive field for a household (lightweight toggle operation).
    /// </summary>
    public static void SetIsActive(SqliteConnection connection, int householdId, bool isActive)
    {
        // Only is_active and updated_at change, and no Household object is touched, so a caller
        // holding one has to update its IsActive itself. An unknown id updates nothing and raises
        // no error.
        var updatedAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        connection.Open();
        try
        {
            using var command = new SqliteCommand(@"
        UPDATE households
        SET is_active = @is_active, updated_at = @updated_at
        WHERE id = @id", connection);

            command.Parameters.AddWithValue("@id", householdId);
            command.Parameters.AddWithValue("@is_active", isActive ? 1 : 0);
            command.Parameters.AddWithValue("@updated_at", updatedAtStr);

            command.ExecuteNonQuery();
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Runs the same UPDATE as SetIsActive with false. The household can still be read through
    /// GetById, GetByHouseholdCode, FindByAddress and the searches, none of which filter on
    /// is_active.
    /// </summary>
    public static void Delete(SqliteConnection connection, int id)
    {
        var updatedAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        connection.Open();
        try
        {
            // Soft delete: set is_active = 0 instead of removing the row
            // This preserves service_events and other dependencies
            using var command = new SqliteCommand(@"
        UPDATE households
        SET is_active = 0, updated_at = @updated_at
        WHERE id = @id", connection);

            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@updated_at", updatedAtStr);

            command.ExecuteNonQuery();
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Searches households by member name (INNER JOIN to household_members).
    /// Returns distinct households where member's first or last name matches the search term.
    /// </summary>
    public static List<Household> SearchByName(SqliteConnection connection, string searchTerm)
    {
        // Interactive name filter should include member matches.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return GetAll(connection);

        // Any non-blank term is passed on untrimmed. Blank or whitespace-only input gets the full
        // GetAll list, inactive households included.
        return SearchByMemberName(connection, searchTerm);
    }

    /// <summary>
    /// Returns households that have at least one member whose name matches the given search term.
    /// </summary>
    public static List<Household> SearchByMemberName(SqliteConnection connection, string searchTerm)
    {
        var households = new List<Household>();
        // SqlLikeHelper builds the LIKE pattern. Because the query uses ESCAPE '\', a backslash in
        // that pattern marks the next % or _ as a literal character.
        var searchPattern = SqlLikeHelper.ToContainsPattern(searchTerm);

        connection.Open();
        try
        {
            // The three tests let a term match the first name, the last name, or text that spans
            // both. A term containing a space can match only through the first_name || ' ' ||
            // last_name form, because neither name column alone holds the joining space. DISTINCT
            // keeps a household once when several of its members match, and NOCASE compares ASCII
            // letters without regard to case.
            using var command = new SqliteCommand(@"
        SELECT DISTINCT h.id, h.household_code, h.primary_name, h.address1, h.unit, h.city, h.state, h.zip, h.phone, h.email,
               h.children_count, h.adults_count, h.seniors_count,
               h.is_active, h.created_at, h.updated_at
        FROM households h
        INNER JOIN household_members m ON m.household_id = h.id
        WHERE (m.first_name || ' ' || m.last_name) LIKE @search_term ESCAPE '\' COLLATE NOCASE
           OR m.first_name LIKE @search_term ESCAPE '\' COLLATE NOCASE
           OR m.last_name LIKE @search_term ESCAPE '\' COLLATE NOCASE
        ORDER BY h.primary_name", connection);

            command.Parameters.AddWithValue("@search_term", searchPattern);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Households come back without members, so PrimaryName is the stored column value
                // and the list is ordered by it.
                households.Add(MapFromReader(reader));
            }
        }
        finally
        {
            connection.Close();
        }

        return households;
    }

    /// <summary>
    /// Looks up a household by the printed household code (e.g. "25-1-HH-42").
    /// Matches on households.household_code only — not member codes. Returns null if not found.
    /// </summary>
    public static Household? GetByHouseholdCode(SqliteConnection connection, string code)
    {
        // A null code becomes an empty string through ?. and ??, so null, empty and
        // whitespace-only input all return null without touching the connection.
        var trimmed = code?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmed))
            return null;

        connection.Open();
        try
        {
            Household? household;
            // Both sides are trimmed and lowercased in SQL, so input such as ' 25-1-hh-42 '
            // matches a stored 25-1-HH-42. LIMIT 1 returns a single row even if more than one
            // stored code reduces to the same trimmed, lowercased text.
            using (var command = new SqliteCommand(@"
        SELECT id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
               children_count, adults_count, seniors_count,
               is_active, created_at, updated_at
        FROM households
        WHERE LOWER(TRIM(household_code)) = LOWER(TRIM(@code))
        LIMIT 1", connection))
            {
                command.Parameters.AddWithValue("@code", trimmed);

                using var reader = command.ExecuteReader();
                household = reader.Read() ? MapFromReader(reader) : null;
            }

            if (household == null)
                return null;

            // Load members
            var members = HouseholdMemberRepository.GetByHouseholdId(connection, household.Id);
            household.Members = members;

            // Derive PrimaryName from primary member
            var primaryMember = members.FirstOrDefault(m => m.IsPrimary);
            if (primaryMember != null)
            {
                household.PrimaryName = primaryMember.FullName;
            }

            return household;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Looks up a household by an individual member's printed code (e.g. "26-412-71-3"),
    /// returning the household and the matched member. Returns (null, null) if not found.
    /// </summary>
    public static (Household? Household, HouseholdMember? Member) GetHouseholdByMemberCode(SqliteConnection connection, string memberCode)
    {
        // As in GetByHouseholdCode, null, empty or whitespace-only input returns (null, null)
        // before the connection is opened.
        var trimmed = memberCode?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(trimmed))
            return (null, null);

        connection.Open();
        try
        {
            int memberId;
            int householdId;

            // The first query resolves the code to a member id and a household id, with the same
            // trimmed, case-insensitive comparison. It sits in its own block so that its reader is
            // disposed before the household query runs.
            using (var mcmd = new SqliteCommand(@"
        SELECT m.id, m.household_id
        FROM household_members m
        WHERE LOWER(TRIM(m.member_code)) = LOWER(TRIM(@member_code))
        LIMIT 1", connection))
            {
                mcmd.Parameters.AddWithValue("@member_code", trimmed);
                using var mreader = mcmd.ExecuteReader();
                // When no member code matches, the lookup ends here, and the finally block still
                // closes the connection.
                if (!mreader.Read())
                    return (null, null);

                memberId = mreader.GetInt32(0);
                householdId = mreader.GetInt32(1);
            }

            Household? household;
            using (var hcmd = new SqliteCommand(@"
        SELECT id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
               children_count, adults_count, seniors_count,
               is_active, created_at, updated_at
        FROM households
        WHERE id = @id", connection))
            {
                hcmd.Parameters.AddWithValue("@id", householdId);
                using var hreader = hcmd.ExecuteReader();
                household = hreader.Read() ? MapFromReader(hreader) : null;
            }

            // A member whose household_id has no households row also yields (null, null).
            if (household == null)
                return (null, null);

            var members = HouseholdMemberRepository.GetByHouseholdId(connection, household.Id);
            household.Members = members;

            var primaryMember = members.FirstOrDefault(m => m.IsPrimary);
            if (primaryMember != null)
                household.PrimaryName = primaryMember.FullName;

            // The matched member is taken by id from the freshly loaded list, so it carries
            // whatever fields GetByHouseholdId fills. If that list lacks the id, the household is
            // returned with a null member.
            var queriedMember = members.FirstOrDefault(m => m.Id == memberId);
            return (household, queriedMember);
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Finds a household by address (for duplicate detection).
    /// Case-insensitive match on normalized address1, unit, city, state, zip.
    /// </summary>
    public static Household? FindByAddress(SqliteConnection connection, string address, string unit, string city, string state, string zip)
    {
        // wasOpen records whether the caller passed an open connection. Only a connection opened
        // here is closed in finally, so this lookup can run on a connection the caller already
        // holds open without closing it.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();
        
        try
        {
            // COALESCE turns a NULL column into '' before the comparison, so an empty argument
            // matches both an empty and a NULL stored value. For example, unit '' against a stored
            // NULL unit compares '' with '' and matches. is_active is not tested, so an inactive
            // household at the same address is returned too.
            using var command = new SqliteCommand(@"
        SELECT id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
               children_count, adults_count, seniors_count,
               is_active, created_at, updated_at
        FROM households
        WHERE LOWER(TRIM(COALESCE(address1, ''))) = LOWER(TRIM(@address1))
          AND LOWER(TRIM(COALESCE(unit, ''))) = LOWER(TRIM(@unit))
          AND LOWER(TRIM(COALESCE(city, ''))) = LOWER(TRIM(@city))
          AND LOWER(TRIM(COALESCE(state, ''))) = LOWER(TRIM(@state))
          AND LOWER(TRIM(COALESCE(zip, ''))) = LOWER(TRIM(@zip))
        LIMIT 1", connection);

            // Each argument is trimmed here and again in SQL, and a null argument throws at Trim
            // before any query runs. The arguments do not go through AddressHelper, so they match
            // only when the argument and the stored value are equal after trimming and
            // lowercasing.
            command.Parameters.AddWithValue("@address1", address.Trim());
            command.Parameters.AddWithValue("@unit", unit.Trim());
            command.Parameters.AddWithValue("@city", city.Trim());
            command.Parameters.AddWithValue("@state", state.Trim());
            command.Parameters.AddWithValue("@zip", zip.Trim());

            using var reader = command.ExecuteReader();
            return reader.Read() ? MapFromReader(reader) : null;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Creates a household with members atomically in a single transaction.
    /// Normalizes address before insert.
    /// household_code is UNIQUE in DB; code is allocated and inserted in a transaction.
    /// </summary>
    public static Household CreateWithMembers(SqliteConnection connection, Household household, List<HouseholdMember> members)
    {
        // Same in-place normalization and single captured timestamp as in Create.
        AddressHelper.ApplyStorageNormalization(household);
        var now = DateTime.UtcNow;
        var nowStr = now.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var updatedAtStr = nowStr;

        // Open connection if needed
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        // One transaction covers the household insert, every member insert and each member's race
        // rows. An exception at any step rolls all of them back.
        using var transaction = connection.BeginTransaction();
        try
        {
            // The household code is requested through this transaction, as in Create.
            household.HouseholdCode = CodeCounter.GetNextHouseholdCode(connection, transaction);

            // Insert household
            using (var command = new SqliteCommand(@"
        INSERT INTO households (
            household_code, primary_name, address1, unit, city, state, zip, phone, email,
            children_count, adults_count, seniors_count,
            is_active, created_at, updated_at
        )
        VALUES (
            @household_code, @primary_name, @address1, @unit, @city, @state, @zip, @phone, @email,
            @children_count, @adults_count, @seniors_count,
            @is_active, @created_at, @updated_at
        )", connection, transaction))
            {
                command.Parameters.AddWithValue("@household_code", household.HouseholdCode);
                command.Parameters.AddWithValue("@primary_name", household.PrimaryName);
                command.Parameters.AddWithValue("@address1", (object?)household.Address1 ?? DBNull.Value);
                command.Parameters.AddWithValue("@unit", (object?)household.Unit ?? DBNull.Value);
                command.Parameters.AddWithValue("@city", (object?)household.City ?? DBNull.Value);
                command.Parameters.AddWithValue("@state", (object?)household.State ?? DBNull.Value);
                command.Parameters.AddWithValue("@zip", (object?)household.Zip ?? DBNull.Value);
                command.Parameters.AddWithValue("@phone", (object?)household.Phone ?? DBNull.Value);
                command.Parameters.AddWithValue("@email", (object?)household.Email ?? DBNull.Value);
                command.Parameters.AddWithValue("@children_count", household.ChildrenCount);
                command.Parameters.AddWithValue("@adults_count", household.AdultsCount);
                command.Parameters.AddWithValue("@seniors_count", household.SeniorsCount);
                command.Parameters.AddWithValue("@is_active", household.IsActive ? 1 : 0);
                command.Parameters.AddWithValue("@created_at", nowStr);
                command.Parameters.AddWithValue("@updated_at", updatedAtStr);

                command.ExecuteNonQuery();
            }

            // Get inserted ID
            using (var cmd = new SqliteCommand("SELECT last_insert_rowid()", connection, transaction))
            {
                var id = (long)cmd.ExecuteScalar()!;
                // The rowid is read right after the household insert and before any member insert,
                // which would replace the value last_insert_rowid reports.
                household.Id = (int)id;
            }

            // These timestamps are set before the members are inserted, so after a rollback the
            // object still carries them, along with its Id and code.
            household.CreatedAt = now;
            household.UpdatedAt = now;

            // Insert members
            foreach (var member in members)
            {
                member.HouseholdId = household.Id;

                // Assign member code from SQLite counter
                member.MemberCode = CodeCounter.GetNextMemberCode(connection, transaction);

                // is_primary is written as 1 or 0 exactly as the member gives it; nothing here
                // checks how many members are flagged primary.
                using (var memberCommand = new SqliteCommand(@"
        INSERT INTO household_members (
            household_id, member_code, first_name, last_name, birthday, is_primary,
            veteran_status, disabled_status
        )
        VALUES (
            @household_id, @member_code, @first_name, @last_name, @birthday, @is_primary,
            @veteran_status, @disabled_status
        )", connection, transaction))
                {
                    memberCommand.Parameters.AddWithValue("@household_id", member.HouseholdId);
                    memberCommand.Parameters.AddWithValue("@member_code", member.MemberCode);
                    memberCommand.Parameters.AddWithValue("@first_name", member.FirstName);
                    memberCommand.Parameters.AddWithValue("@last_name", member.LastName);
                    // Birthday is stored as yyyy-MM-dd text with no time part.
                    memberCommand.Parameters.AddWithValue("@birthday", member.Birthday.ToString("yyyy-MM-dd"));
                    memberCommand.Parameters.AddWithValue("@is_primary", member.IsPrimary ? 1 : 0);
                    memberCommand.Parameters.AddWithValue("@veteran_status", (object?)member.VeteranStatus ?? DBNull.Value);
                    memberCommand.Parameters.AddWithValue("@disabled_status", (object?)member.DisabledStatus ?? DBNull.Value);

                    memberCommand.ExecuteNonQuery();
                }

                // Get inserted member ID
                using (var cmd = new SqliteCommand("SELECT last_insert_rowid()", connection, transaction))
                {
                    // This query must follow each member insert directly, because
                    // last_insert_rowid reflects only the latest insert on the connection.
                    var id = (long)cmd.ExecuteScalar()!;
                    member.Id = (int)id;
                }

                // Races are written with the member's new Id and through the same transaction, so
                // they are committed or rolled back together with the household.
                MemberRaceRepository.SetRaces(connection, member.Id, member.Races, transaction);
            }

            // Commit runs only after every member and every member's races have been written.
            transaction.Commit();
        }
        catch
        {
            // Rolling back and then rethrowing passes the original exception to the caller.
            transaction.Rollback();
            throw;
        }
        finally
        {
            // Only a connection opened by this method is closed here.
            if (!wasOpen)
                connection.Close();
        }

        // Members is assigned only on success. It is the caller's own list, and its items now
        // carry their database ids and member codes.
        household.Members = members;
        return household;
    }


    /// <summary>
    /// Returns each distinct pair of trimmed city and zip that passes the filters, ordered by
    /// trimmed city. Cities that differ only in case appear as separate pairs, because DISTINCT
    /// compares exact text.
    /// </summary>
    public static List<(string City, string Zip)> GetDistinctCityZip(SqliteConnection connection)
    {
        var list = new List<(string City, string Zip)>();
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen) connection.Open();
        try
        {
            // The zip must trim to five characters and the untrimmed column must GLOB-match five
            // digits, so a zip stored with surrounding spaces or with a hyphenated extension is
            // left out. Cities that are empty after trimming or longer than 100 characters are
            // left out too.
            using var cmd = new SqliteCommand(@"
        SELECT DISTINCT TRIM(city) AS city, TRIM(zip) AS zip
        FROM households
        WHERE city IS NOT NULL AND TRIM(city) != ''
          AND zip IS NOT NULL AND LENGTH(TRIM(zip)) = 5
          AND zip GLOB '[0-9][0-9][0-9][0-9][0-9]'
          AND LENGTH(TRIM(city)) <= 100
        ORDER BY city", connection);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // GetString never meets NULL here, because the WHERE clause excludes NULL city and
                // zip.
                var city = reader.GetString(0);
                var zip = reader.GetString(1);
                list.Add((city, zip));
            }
        }
        finally
        {
            if (!wasOpen) connection.Close();
        }
        return list;
    }

    /// <summary>
    /// Returns per-city counts of unique households served on a single pantry day.
    /// </summary>
    public static IReadOnlyList<(string City, int Count)> GetCityDistributionForPantryDay(
        SqliteConnection connection, DateOnly date)
    {
        var items = new List<(string City, int Count)>();
        // The date is formatted as yyyy-MM-dd and compared for equality, so an event matches only
        // when event_date holds exactly that text.
        var dateStr = date.ToString("yyyy-MM-dd");

        connection.Open();
        try
        {
            // Only Completed events count, and COUNT(DISTINCT household_id) counts a household
            // once per city even when it has several events that day. A NULL city is grouped as
            // Other, but an empty-string city forms its own group. For example, two households in
            // one city with three completed events between them give that city a count of 2.
            using (var command = new SqliteCommand(@"
        SELECT
            COALESCE(h.city, 'Other') as city,
            COUNT(DISTINCT se.household_id) as count
        FROM service_events se
        INNER JOIN households h ON se.household_id = h.id
        WHERE se.event_status = 'Completed'
        AND se.event_date = @event_date
        GROUP BY COALESCE(h.city, 'Other')
        ORDER BY city", connection))
            {
                command.Parameters.AddWithValue("@event_date", dateStr);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Each household row has one city, so the counts across all groups add up to
                    // GetUniqueHouseholdsServedForPantryDay for the same date, except for events
                    // whose household row is missing, which the INNER JOIN drops.
                    items.Add((reader.GetString(0), reader.GetInt32(1)));
                }
            }
        }
        finally
        {
            connection.Close();
        }

        return items;
    }

    /// <summary>
    /// Returns per-city distribution for a month: cities and unique household counts.
    /// </summary>
    public static IReadOnlyList<(string City, int HouseholdsServed)> GetCityDistributionForMonth(
        SqliteConnection connection, int year, int month)
    {
        // The month runs from day 1 through DaysInMonth inclusive; month 2 of a leap year ends on
        // day 29. A month outside 1 to 12 makes the DateOnly constructor throw
        // ArgumentOutOfRangeException.
        var start = new DateOnly(year, month, 1);
        var end = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        var startStr = start.ToString("yyyy-MM-dd");
        // Both bounds are yyyy-MM-dd text, which sorts in date order, so >= and <= on event_date
        // select the whole month when event_date uses the same form.
        var endStr = end.ToString("yyyy-MM-dd");

        var items = new List<(string City, int HouseholdsServed)>();

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            // Grouping works as in the pantry-day version: a household served in the month counts
            // once in its city no matter how many completed events it had. Inactive households are
            // counted here, unlike in GetActiveThisMonthCount.
            using var command = new SqliteCommand(@"
        SELECT 
            COALESCE(h.city, 'Other') as city,
            COUNT(DISTINCT se.household_id) as households_served,
            COUNT(*) as services_completed
        FROM service_events se
        INNER JOIN households h ON se.household_id = h.id
        WHERE se.event_status = 'Completed'
        AND se.event_date >= @start_date AND se.event_date <= @end_date
        GROUP BY COALESCE(h.city, 'Other')
        ORDER BY city", connection);

            command.Parameters.AddWithValue("@start_date", startStr);
            command.Parameters.AddWithValue("@end_date", endStr);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                items.Add((reader.GetString(0), reader.GetInt32(1)));
            }
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        return items;
    }

    /// <summary>
    /// Counts all active households (is_active = 1), regardless of last service date.
    /// </summary>
    public static int GetTotalActiveCount(SqliteConnection connection)
    {
        // Same open-only-if-closed pattern as FindByAddress, so the count can run on a connection
        // the caller holds open.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT COUNT(*) FROM households WHERE is_active = 1", connection);

            // COUNT(*) yields one integer row, which arrives as a long that Convert.ToInt32
            // narrows. A null or DBNull result would map to 0.
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value
                ? Convert.ToInt32(result)
                : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Month stat helper.
    /// Counts unique active households with at least one completed service event whose
    /// event_date falls within the specified calendar month (inclusive).
    /// </summary>
    public static int GetActiveThisMonthCount(SqliteConnection connection, int year, int month)
    {
        // Builds the same inclusive month bounds as GetCityDistributionForMonth.
        var start = new DateOnly(year, month, 1);
        var end = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        var startStr = start.ToString("yyyy-MM-dd");
        var endStr = end.ToString("yyyy-MM-dd");

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            // EXISTS lets a household with several completed events in the month count once. The
            // h.is_active = 1 test drops households that were served but are now inactive, so this
            // count can be lower than the sum of GetCityDistributionForMonth for the same month.
            using var command = new SqliteCommand(@"
        SELECT COUNT(DISTINCT h.id)
        FROM households h
        WHERE h.is_active = 1
        AND EXISTS (
            SELECT 1
            FROM service_events se
            WHERE se.household_id = h.id
            AND se.event_status = 'Completed'
            AND se.event_date >= @start_date
            AND se.event_date <= @end_date
        )", connection);

            command.Parameters.AddWithValue("@start_date", startStr);
            command.Parameters.AddWithValue("@end_date", endStr);

            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value
                ? Convert.ToInt32(result)
                : 0;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// Returns the number of unique households with at least one completed service event
    /// on the given pantry day (event_date = <paramref name="date"/>).
    /// </summary>
    public static int GetUniqueHouseholdsServedForPantryDay(SqliteConnection connection, DateOnly date)
    {
        var dateStr = date.ToString("yyyy-MM-dd");

        connection.Open();
        try
        {
            // This reads service_events alone, with no join to households, so it counts inactive
            // households and any household_id that has no matching households row.
            using var command = new SqliteCommand(@"
        SELECT COUNT(DISTINCT household_id)
        FROM service_events
        WHERE event_status = 'Completed'
        AND event_date = @event_date", connection);
            command.Parameters.AddWithValue("@event_date", dateStr);
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns the sum of household member counts for households with at least one completed
    /// service event on the given pantry day (event_date = <paramref name="date"/>).
    /// </summary>
    public static int GetTotalPeopleServedForPantryDay(SqliteConnection connection, DateOnly date)
    {
        var dateStr = date.ToString("yyyy-MM-dd");

        connection.Open();
        try
        {
            // The inner query lists each household with a completed event that day once; joining
            // it to household_members and grouping by household gives a member count per served
            // household, which the outer SUM adds up. For example, served households with 3 and 2
            // member rows give 5. A served household with no member rows adds nothing, and the
            // stored children, adults and seniors counts are not used. COALESCE returns 0 when no
            // household was served, because SUM over no rows is NULL.
            using var command = new SqliteCommand(@"
        SELECT COALESCE(SUM(member_count), 0) FROM (
            SELECT COUNT(m.id) as member_count
            FROM household_members m
            INNER JOIN (
                SELECT DISTINCT household_id
                FROM service_events
                WHERE event_status = 'Completed'
                AND event_date = @event_date
            ) served ON served.household_id = m.household_id
            GROUP BY m.household_id
        ) counts", connection);
            command.Parameters.AddWithValue("@event_date", dateStr);
            var result = command.ExecuteScalar();
            return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Reads columns by position, so every query that calls it must select the sixteen columns in
    /// the order id, household_code, primary_name, address1, unit, city, state, zip, phone, email,
    /// the three counts, is_active, created_at, updated_at. A NULL household_code becomes an empty
    /// string and the optional text fields become null. primary_name, the counts, is_active and
    /// both timestamps are read without a NULL check, so a NULL in any of them throws. The
    /// timestamps are parsed from their stored text with DateTime.Parse.
    /// </summary>
    private static Household MapFromReader(SqliteDataReader reader)
    {
        return new Household
        {
            Id = reader.GetInt32(0),
            HouseholdCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            PrimaryName = reader.GetString(2),
            Address1 = reader.IsDBNull(3) ? null : reader.GetString(3),
            Unit = reader.IsDBNull(4) ? null : reader.GetString(4),
            City = reader.IsDBNull(5) ? null : reader.GetString(5),
            State = reader.IsDBNull(6) ? null : reader.GetString(6),
            Zip = reader.IsDBNull(7) ? null : reader.GetString(7),
            Phone = reader.IsDBNull(8) ? null : reader.GetString(8),
            Email = reader.IsDBNull(9) ? null : reader.GetString(9),
            ChildrenCount = reader.GetInt32(10),
            AdultsCount = reader.GetInt32(11),
            SeniorsCount = reader.GetInt32(12),
            IsActive = reader.GetInt32(13) != 0,
            CreatedAt = DateTime.Parse(reader.GetString(14)),
            UpdatedAt = DateTime.Parse(reader.GetString(15))
        };
    }
}
