using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

/// <summary>
/// Cancellation modal.
/// Collects notes and commits cancellation.
/// </summary>
public partial class CancelAppointmentModal : ActivatableUserControl<CancelAppointmentModalViewModel>
{
    public CancelAppointmentModal()
    {
        InitializeComponent();
    }
    
    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
