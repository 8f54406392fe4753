/*
 * Modal view that builds its UI from XAML and, when measured, claims all the space its parent
 * offers.
 */
using Avalonia;
using Avalonia.Controls;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class CompleteAppointmentModal : ActivatableUserControl<CompleteAppointmentModalViewModel>
{
    public CompleteAppointmentModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // Children are still measured above, but the desired size reported is the full available
        // size, not the content's size.
        return availableSize;
    }
}
