namespace PantryDeskCore.Data;

/// <summary>
/// Tells a first run on this computer apart from a returning one.
/// </summary>
public static class AppFirstRunDetector
{
    /// <summary>
    /// True when there is no database at <paramref name="databasePath"/> yet: the file is missing
    /// or empty. SQLite leaves a zero-byte file behind when a connection is opened on a missing
    /// path and nothing is written, so such a file still counts as a first run.
    /// </summary>
    public static bool IsFirstRun(string databasePath)
    {
        var file = new FileInfo(databasePath);
        return !file.Exists || file.Length == 0;
    }
}
