/*
 * A read-only display row that copies one print history entry into ready-to-show properties when
 * it is constructed.
 */
using PantryDeskCore.Models;

namespace PantryDeskApp.ViewModels.Admin;

/// <summary>
/// Display row for Advanced → View Full (all rows).
/// </summary>
public sealed class IdCardPrintHistoryFullViewModel : ViewModelBase
{
    public IdCardPrintHistoryFullViewModel(IdCardPrintHistoryEntry entry)
    {
        IsBulk = entry.IsBulk;
        EntryId = entry.EntryId;
        // The id gets a prefix by kind, so entries with the same EntryId still get distinct keys.
        // For example, a bulk entry 7 gives "B7" and any other entry 7 gives "L7".
        SelectionKey = entry.IsBulk ? $"B{entry.EntryId}" : $"L{entry.EntryId}";
        // The time is first converted to local time, then formatted with the current culture's "g"
        // short date and time pattern.
        PrintedAtDisplay = entry.PrintedAt.ToLocalTime().ToString("g");
        RangeDisplay = entry.CodeRangeDisplay;
        Copies = entry.Copies;
        HouseholdCount = entry.HouseholdCount;
        TotalCards = entry.TotalCards;
        TypeLabel = entry.TypeLabel;
    }

    public bool IsBulk { get; }

    public int EntryId { get; }

    public string SelectionKey { get; }

    public string PrintedAtDisplay { get; }

    public string RangeDisplay { get; }

    public int Copies { get; }

    public int HouseholdCount { get; }

    public int TotalCards { get; }

    public string TypeLabel { get; }
}
