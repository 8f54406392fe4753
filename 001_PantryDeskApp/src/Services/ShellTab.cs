namespace PantryDeskApp.Services;

/// <summary>
/// Tabs of the staff shell, in the order of the top bar.
/// </summary>
public enum ShellTab
{
    CheckIn,
    Appointments,
    Households,
    ServiceHistory,
    Reports,
    Admin,
    Help
}
