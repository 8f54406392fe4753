using Avalonia.Controls;

namespace PantryDeskApp.Views.Admin;

/// <summary>
/// Code-behind for the admin Data Purge page, where the retention period
/// and automatic purge are configured, a purge can be previewed and the
/// settings saved.
/// </summary>
public partial class AdminPurgeView : UserControl
{
    public AdminPurgeView()
    {
        // Loads the markup, whose bindings expect an AdminPurgeViewModel as DataContext.
        InitializeComponent();
    }
}
