/*
 * Code-behind for the appointments calendar view, turning a press on a day cell into the view
 * model's add-appointment command for that day.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class AppointmentsView : UserControl
{
    public AppointmentsView()
    {
        InitializeComponent();
    }

    private void AppointmentDay_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that do not come from a control bound to a day cell row are ignored.
        if (sender is not Control control || control.DataContext is not AppointmentDayCellRow row)
        {
            return;
        }

        if (DataContext is AppointmentsViewModel vm)
        {
            // ReactiveCommand.Execute returns a cold observable, so the Subscribe call is what
            // actually runs the command.
            vm.OpenAddAppointmentForDayCommand.Execute(row.Day).Subscribe();
        }
    }
}
