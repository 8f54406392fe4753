/*
 * Avalonia view for the member-duplicate modal, bound to MemberDuplicateViewModel, that asks for
 * all the space its parent offers.
 */
using Avalonia.Controls;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class MemberDuplicateModal : ActivatableUserControl<MemberDuplicateViewModel>
{
    public MemberDuplicateModal()
    {
        this.InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured, but the desired size they produce is discarded in favour of
        // the full available size.
        base.MeasureOverride(availableSize);
        return availableSize;
    }
}
