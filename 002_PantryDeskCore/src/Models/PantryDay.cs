namespace PantryDeskCore.Models;

/// <summary>
/// A dated pantry day (pantry_days table).
/// </summary>
public sealed class PantryDay
{
    public int Id { get; set; }
    public DateTime PantryDate { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }
}
