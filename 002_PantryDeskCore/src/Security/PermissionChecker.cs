namespace PantryDeskCore.Security;

/// <summary>
/// Guards admin-only operations against the current session role.
/// </summary>
public static class PermissionChecker
{
    /// <summary>
    /// Throws <see cref="UnauthorizedAccessException"/> unless the session is signed in as Admin.
    /// </summary>
    public static void RequireAdmin()
    {
        if (SessionManager.CurrentRole != "Admin")
        {
            throw new UnauthorizedAccessException("This action requires the Admin role.");
        }
    }
}
