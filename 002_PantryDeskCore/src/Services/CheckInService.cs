/*
 * Serves member search and appointment listing from SQLite. Each public method opens its own
 * connection from the factory and disposes it before returning. A query the parser recognizes as a
 * code goes to code search, and any other query goes to name search. The work runs synchronously,
 * and the returned task is already completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Helpers;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class CheckInService
{
    /// <summary>
    /// Called once per public method, and the connection it returns is disposed by that method, so
    /// the factory should return a new connection on each call.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;

    public CheckInService()
        : this(null)
    {
    }

    public CheckInService(Func<SqliteConnection>? connectionFactory)
    {
        // A null factory, including the one passed by the parameterless constructor, falls back to
        // DatabaseManager.GetConnection.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
    }

    /// <summary>
    /// Search members by name or by household/member code.
    /// Query can be plain text or code format (e.g. PHT-2-2K47, PH-2-2K47).
    /// </summary>
    public Task<IReadOnlyList<MemberSearchResult>> SearchMembersAsync(string query)
    {
        // Null, empty or whitespace-only queries return an empty list without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<IReadOnlyList<MemberSearchResult>>(Array.Empty<MemberSearchResult>());
        }

        var trimmed = query.Trim();

        using var connection = _connectionFactory();
        // The parser sees the trimmed text, and name search gets that same trimmed text when the
        // parser does not report a code search.
        var parsed = SearchInputParser.Parse(trimmed);

        if (parsed.IsCodeSearch)
        {
            var results = MemberSearchService.SearchByCode(connection, parsed);
            return Task.FromResult<IReadOnlyList<MemberSearchResult>>(results);
        }

        var nameResults = HouseholdMemberRepository.SearchMembersByName(connection, trimmed);
        return Task.FromResult<IReadOnlyList<MemberSearchResult>>(nameResults);
    }

    /// <summary>
    /// Load scheduled appointments.
    /// </summary>
    public Task<IReadOnlyList<AppointmentRow>> LoadFutureAppointmentsAsync(DateOnly fromDate)
    {
        using var connection = _connectionFactory();
        var appointments = ServiceEventRepository.GetAppointmentsScheduled(connection);
        return Task.FromResult<IReadOnlyList<AppointmentRow>>(appointments);
    }
}
