using Avalonia;
using Avalonia.Controls;

namespace PantryDeskApp.Views.Admin;

/// <summary>
/// Add / edit pantry schedule modal. Its DataContext is the AdminPantrySettingsViewModel, whose
/// Editor* properties hold the schedule being edited.
/// </summary>
public partial class ScheduleEditorModal : UserControl
{
    public ScheduleEditorModal()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Claims the whole offered size so the dimmed backdrop covers the host; children are still
    /// measured so the card gets its size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
