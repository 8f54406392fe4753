/*
 * Turns one ID-card print record into display values: a local short date and time, a Bulk or
 * Individual label and a singular or plural card count. It also sets admin-only flags that allow
 * deleting household prints and show an admin link for bulk prints.
 */
using PantryDeskCore.Models;

namespace PantryDeskApp.ViewModels;

public sealed class IdCardPrintHistoryRowViewModel : ViewModelBase
{
    public IdCardPrintHistoryRowViewModel(IdCardPrintLine line, bool isAdmin)
    {
        LineId = line.Id;
        PrintedAtDisplay = line.PrintedAt.ToLocalTime().ToString("g");
        KindLabel = line.PrintKind == "bulk" ? "Bulk" : "Individual";
        CardCount = line.CardCount;
        CardCountDisplay = line.CardCount == 1 ? "1 card" : $"{line.CardCount} cards";
        CanDelete = isAdmin && line.PrintKind == "household";
        ShowAdminLink = isAdmin && line.PrintKind == "bulk";
        BatchId = line.BatchId;
    }

    public int LineId { get; }
    public string PrintedAtDisplay { get; }
    public string KindLabel { get; }
    public int CardCount { get; }
    public string CardCountDisplay { get; }
    public bool CanDelete { get; }
    public bool ShowAdminLink { get; }
    public int? BatchId { get; }
}
