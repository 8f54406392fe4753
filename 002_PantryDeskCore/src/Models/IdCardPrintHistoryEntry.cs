namespace PantryDeskCore.Models;

/// <summary>
/// One entry of the ID card print history: a bulk batch or a single household print.
/// </summary>
public sealed class IdCardPrintHistoryEntry
{
    public bool IsBulk { get; set; }

    /// <summary>
    /// The batch id for bulk entries, the line id for single prints.
    /// </summary>
    public int EntryId { get; set; }
    public DateTime PrintedAt { get; set; }
    public string CodeRangeDisplay { get; set; } = string.Empty;
    public int Copies { get; set; }
    public int HouseholdCount { get; set; }
    public int TotalCards { get; set; }
    public string TypeLabel { get; set; } = string.Empty;
}
