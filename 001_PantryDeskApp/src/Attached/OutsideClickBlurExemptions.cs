using Avalonia;
using Avalonia.Controls;

namespace PantryDeskApp.Attached;

/// <summary>
/// Marks a host (e.g. an autocomplete suggestions panel) whose presses must not clear keyboard
/// focus; read by OutsideClickBlurService.
/// </summary>
public static class OutsideClickBlurExemptions
{
    public static readonly AttachedProperty<bool> IsAutocompleteSuggestionsProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsAutocompleteSuggestions", typeof(OutsideClickBlurExemptions));

    public static bool GetIsAutocompleteSuggestions(Control element) => element.GetValue(IsAutocompleteSuggestionsProperty);

    public static void SetIsAutocompleteSuggestions(Control element, bool value) => element.SetValue(IsAutocompleteSuggestionsProperty, value);
}
