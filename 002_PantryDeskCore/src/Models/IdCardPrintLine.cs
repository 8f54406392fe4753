namespace PantryDeskCore.Models;

/// <summary>
/// Cards printed for one household code (id_card_print_lines); BatchId is null for single prints.
/// </summary>
public sealed class IdCardPrintLine
{
    public int Id { get; set; }
    public int? BatchId { get; set; }
    public string HouseholdCode { get; set; } = string.Empty;
    public DateTime PrintedAt { get; set; }
    public int CardCount { get; set; }
    public string PrintKind { get; set; } = string.Empty;
}
