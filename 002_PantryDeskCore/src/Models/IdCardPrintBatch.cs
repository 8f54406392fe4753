namespace PantryDeskCore.Models;

/// <summary>
/// A bulk ID card print run over a range of household code numbers (id_card_print_batches).
/// </summary>
public sealed class IdCardPrintBatch
{
    public int Id { get; set; }
    public DateTime PrintedAt { get; set; }
    public int StartCodeNum { get; set; }
    public int EndCodeNum { get; set; }
    public int CardsPerCode { get; set; }
    public bool AdvancesCursor { get; set; }
}
