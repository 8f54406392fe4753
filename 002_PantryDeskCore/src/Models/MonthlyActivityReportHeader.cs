namespace PantryDeskCore.Models;

/// <summary>
/// Pantry details printed at the top of the monthly activity report.
/// </summary>
public sealed class MonthlyActivityReportHeader
{
    public string FoodBankName { get; set; } = string.Empty;
    public string County { get; set; } = string.Empty;
    public string PreparedBy { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}
