/*
 * A user control bound to AddEditNoteViewModel that always asks for the full size its parent
 * offers when measured.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class AddEditNoteModal : ActivatableUserControl<AddEditNoteViewModel>
{
    public AddEditNoteModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Fill the host overlay cell.
        base.MeasureOverride(availableSize);
        // The base call still measures the child controls, but its size is ignored.
        return availableSize;
    }
}
