/*
 * Immutable row data for one scan-history entry: scan time, household name, status badge text and
 * badge kind.
 */
using System;

namespace PantryDeskApp.ViewModels
{
    public sealed class DeckScanHistoryRow
    {
        public DateTimeOffset ScanTime { get; init; }
        public string HouseholdName { get; init; } = string.Empty;
        public string StatusBadge { get; init; } = string.Empty;
        public string BadgeKind { get; init; } = string.Empty;
    }
}
