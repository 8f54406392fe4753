namespace PantryDeskApp.Models;

/// <summary>
/// A note in the What's New list, with whether its "new" dot is lit.
/// </summary>
public sealed class WhatsNewNoteRow
{
    public WhatsNewNoteRow(WhatsNewNote note, bool showNewDot)
    {
        Note = note;
        ShowNewDot = showNewDot;
    }

    public WhatsNewNote Note { get; }

    public bool ShowNewDot { get; }
}
