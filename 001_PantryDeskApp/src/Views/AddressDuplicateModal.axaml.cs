/*
 * Modal view for AddressDuplicateViewModel that takes all the space its parent offers.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class AddressDuplicateModal : ActivatableUserControl<AddressDuplicateViewModel>
{
    public AddressDuplicateModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        base.MeasureOverride(availableSize);
        // Children are measured above, but their desired size is ignored so the modal fills its
        // host.
        return availableSize;
    }
}
