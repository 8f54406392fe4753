namespace PantryDeskCore.Helpers;

public static class NotesMergeHelper
{
    /// <summary>
    /// Appends the override reason to the notes on a new line as "Override: reason". A blank
    /// reason leaves the notes as they are; blank notes and a blank reason give null.
    /// </summary>
    public static string? MergeWithOverride(string? notes, string? overrideReason)
    {
        var trimmedNotes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        if (string.IsNullOrWhiteSpace(overrideReason))
        {
            return trimmedNotes;
        }

        var overrideLine = "Override: " + overrideReason.Trim();
        return trimmedNotes is null ? overrideLine : trimmedNotes + Environment.NewLine + overrideLine;
    }
}
