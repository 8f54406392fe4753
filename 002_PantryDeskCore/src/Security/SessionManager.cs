namespace PantryDeskCore.Security;

/// <summary>
/// The signed-in role of this app session: "Entry", "Admin" or "Deck". Role names compare
/// case-sensitively, the same as the login screen's own checks.
/// </summary>
public static class SessionManager
{
    public static string? CurrentRole { get; private set; }

    public static bool IsLoggedIn => CurrentRole != null;

    public static bool IsDeck => CurrentRole == "Deck";

    public static void Login(string role)
    {
        CurrentRole = role;
    }

    public static void Logout()
    {
        CurrentRole = null;
    }
}
