using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

/// <summary>
/// Check-in modal. Shows household identity and eligibility; lets the user
/// pick the member, date, time and visit type and enter visit notes.
/// </summary>
public partial class CheckInModal : ActivatableUserControl<CheckInModalViewModel>
{
    public CheckInModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Still measures the children so the card gets its size, though the result is discarded.
        base.MeasureOverride(availableSize);
        // Claims all offered space so the dimming backdrop covers the whole host.
        return availableSize;
    }
}
