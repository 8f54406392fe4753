/*
 * Hosts the check-in alert view model and always requests all the space its parent offers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using PantryDeskApp.ViewModels;
using ReactiveUI.Avalonia;

namespace PantryDeskApp.Views;

public partial class CheckInAlertModal : ActivatableUserControl<CheckInAlertViewModel>
{
    public CheckInAlertModal()
    {
        InitializeComponent();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are still measured here, but their desired size is discarded.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
