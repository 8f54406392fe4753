/*
 * Code-behind for the household member editor: it fills the space offered and hides name
 * autocomplete suggestions when a name box loses focus, picking the field by the TextBox's string
 * Tag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

/// <summary>Add / edit household member — <see cref="HouseholdMemberEditorModal.axaml"/>.</summary>
public partial class HouseholdMemberEditorModal : ActivatableUserControl<HouseholdMemberEditorViewModel>
{
    public HouseholdMemberEditorModal()
    {
        InitializeComponent();
    }

    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        // Children are still measured, but the control reports the full available size.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void AutocompleteTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Does nothing when there is no view model or the sender is not a TextBox with a string
        // Tag.
        if (ViewModel is null || sender is not TextBox { Tag: string fieldTag })
            return;

        // Tags other than "FirstName" and "LastName" are ignored.
        if (fieldTag == "FirstName")
            ViewModel.FirstNameField.HideSuggestionsOnBlur();
        else if (fieldTag == "LastName")
            ViewModel.LastNameField.HideSuggestionsOnBlur();
    }
}
