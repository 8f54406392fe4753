/*
 * Wraps the ID card print log, which holds bulk batches over a range of numeric household codes
 * and single prints for one household. A bulk high-water mark tracks the highest code printed
 * going forward and supplies the next default starting code. Each method opens and disposes its
 * own connection from the factory. The full history merges both kinds of record into one list,
 * newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;

namespace PantryDeskCore.Services;

public sealed class IdCardPrintService
{
    private readonly Func<SqliteConnection> _connectionFactory;

    public IdCardPrintService()
        : this(() => DatabaseManager.GetConnection())
    {
    }

    public IdCardPrintService(Func<SqliteConnection> connectionFactory)
    {
        // Unlike HouseholdProfileService, this constructor rejects a null factory instead of
        // falling back to a default.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    public int GetBulkHighWater()
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.GetBulkHighWater(conn);
    }

    /// <summary>
    /// For example, a high-water mark of 120 suggests 121 as the next bulk starting code.
    /// </summary>
    public int GetDefaultStartingCode() => GetBulkHighWater() + 1;

    public int RecordBulkPrint(int startCodeNum, int endCodeNum, int cardsPerCode)
    {
        using var conn = _connectionFactory();
        var highWater = IdCardPrintRepository.GetBulkHighWater(conn);
        // Only a batch ending past the current mark counts as advancing the cursor. With a mark of
        // 120, printing 100 to 110 is recorded as not advancing, while 115 to 130 is recorded as
        // advancing.
        var advancesCursor = endCodeNum > highWater;
        return IdCardPrintRepository.RecordBulkBatch(conn, startCodeNum, endCodeNum, cardsPerCode, advancesCursor);
    }

    public void RecordHouseholdPrint(string householdCode, int cardCount)
    {
        using var conn = _connectionFactory();
        IdCardPrintRepository.RecordHouseholdPrint(conn, householdCode, cardCount);
    }

    public IReadOnlyList<IdCardPrintBatch> ListIdCardBatches()
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.ListIdCardBatches(conn);
    }

    public IReadOnlyList<IdCardPrintLine> ListIndividualIdCardPrints()
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.ListIndividualIdCardPrints(conn);
    }

    public IReadOnlyList<IdCardPrintHistoryEntry> ListFullIdCardPrintHistory()
    {
        // Each list call opens its own connection, so the two reads are separate.
        var batches = ListIdCardBatches();
        var singles = ListIndividualIdCardPrints();
        var entries = new List<IdCardPrintHistoryEntry>(batches.Count + singles.Count);

        foreach (var b in batches)
        {
            // Code ranges are inclusive: codes 101 to 110 span 10 households, and at 2 copies each
            // that makes 20 cards.
            var householdSpan = b.EndCodeNum - b.StartCodeNum + 1;
            // TypeLabel mirrors the AdvancesCursor flag that RecordBulkPrint stored for the batch.
            entries.Add(new IdCardPrintHistoryEntry
            {
                IsBulk = true,
                EntryId = b.Id,
                PrintedAt = b.PrintedAt,
                CodeRangeDisplay = $"{FormatHouseholdCode(b.StartCodeNum)} – {FormatHouseholdCode(b.EndCodeNum)}",
                Copies = b.CardsPerCode,
                HouseholdCount = householdSpan,
                TotalCards = householdSpan * b.CardsPerCode,
                TypeLabel = b.AdvancesCursor ? "Forward" : "Historical"
            });
        }

        foreach (var line in singles)
        {
            entries.Add(new IdCardPrintHistoryEntry
            {
                IsBulk = false,
                EntryId = line.Id,
                PrintedAt = line.PrintedAt,
                CodeRangeDisplay = line.HouseholdCode,
                Copies = line.CardCount,
                HouseholdCount = 1,
                TotalCards = line.CardCount,
                TypeLabel = "Individual"
            });
        }

        // Entries are ordered newest first. A batch and a single print can share an EntryId, so
        // only IsBulk together with EntryId identifies an entry.
        return entries
            .OrderByDescending(e => e.PrintedAt)
            .ThenByDescending(e => e.EntryId)
            .ToList();
    }

    public IReadOnlyList<IdCardPrintLine> ListHouseholdHistory(string householdCode)
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.ListLinesByHouseholdCode(conn, householdCode);
    }

    public IdCardPrintHistorySummary GetHouseholdSummary(string householdCode)
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.GetHistorySummary(conn, householdCode);
    }

    public void DeleteBatch(int batchId)
    {
        using var conn = _connectionFactory();
        IdCardPrintRepository.DeleteBatch(conn, batchId);
    }

    public bool DeleteHouseholdLine(int lineId)
    {
        using var conn = _connectionFactory();
        return IdCardPrintRepository.DeleteHouseholdLine(conn, lineId);
    }

    public void ClearHouseholdHistory(string householdCode)
    {
        using var conn = _connectionFactory();
        IdCardPrintRepository.ClearHouseholdHistory(conn, householdCode);
    }

    public void ResetAllHistory()
    {
        using var conn = _connectionFactory();
        IdCardPrintRepository.ResetAllHistory(conn);
    }

    /// <summary>
    /// Uses the same five-digit padding as HouseholdProfileService, so 7 becomes "H00007".
    /// </summary>
    private static string FormatHouseholdCode(int codeNum) => $"H{codeNum:D5}";
}
