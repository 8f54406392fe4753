namespace PantryDeskCore.Helpers;

/// <summary>
/// Builds LIKE patterns for queries that use ESCAPE '\'.
/// </summary>
public static class SqlLikeHelper
{
    /// <summary>
    /// Escapes \, % and _ with a backslash and wraps the trimmed value in %, so "50%" matches the
    /// literal text "50%" anywhere in the column.
    /// </summary>
    public static string ToContainsPattern(string value)
    {
        var escaped = (value ?? string.Empty).Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        return "%" + escaped + "%";
    }
}
