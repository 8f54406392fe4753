/*
 * Builds the visual tree for a CalendarDatePicker template entirely in code. Build creates an
 * outer border, then a two-column grid holding a text box, a drop-down button and a popup that
 * contains a Calendar. It registers each part by name in the supplied name scope. Most properties
 * are set at Template priority or tied to the picker through TemplateBindings, so the picker's own
 * settings flow into the parts. Styles on the grid give the button its template and its pressed
 * and hover looks.
 */
namespace PantryDeskApp.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>
/// Template of the shared modern calendar date picker with textual input.
/// </summary>
public static partial class CalendarDatePickerTemplate
{
    /// <summary>
    /// Creates a new tree on each call and returns the outer Border as its root. Every named part
    /// is registered in scope so the templated control can find it by name after the template is
    /// applied.
    /// </summary>
    public static Control Build(TemplatedControl templatedParent, INameScope scope)
    {
        var border = new Border { Name = "border" };
        scope.Register("border", border);
        // The outer border copies the picker's background, border and corner radius, so the text
        // box and button inside can stay transparent and borderless.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        // The text box takes the remaining width in column 0, and the button takes only its own
        // width in column 1.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        border.Child = grid;

        // Any Button with the CalendarDropDown class inside this grid gets the template from
        // BuildDropDownButton. The following styles reach into that template by element name.
        grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarDropDown"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildDropDownButton)),
            },
        });
        // The Border named Highlight is hidden by default and shown only while the button has the
        // :pressed pseudo-class.
        grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarDropDown").Template().OfType<Border>().Name("Highlight"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false),
            },
        });
        grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarDropDown").Class(":pressed").Template().OfType<Border>().Name("Highlight"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true),
            },
        });
        // If Application.Current is null or has no WheatBrush resource, the setter value is null.
        grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarDropDown").Class(":pointerover").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Application.Current?.FindResource("WheatBrush")),
            },
        });

        var textBox = new TextBox();
        grid.Children.Add(textBox);
        textBox.Name = "PART_TextBox";
        scope.Register("PART_TextBox", textBox);
        // Values set at Template priority can still be overridden by local values set on the part.
        textBox.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        textBox.Bind(TemplatedControl.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        textBox.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        textBox.Bind(TextBox.HorizontalContentAlignmentProperty, new TemplateBinding(CalendarDatePicker.HorizontalContentAlignmentProperty));
        textBox.Bind(TextBox.VerticalContentAlignmentProperty, new TemplateBinding(CalendarDatePicker.VerticalContentAlignmentProperty));
        // The text box is transparent and borderless so only the outer border is drawn around the
        // whole picker.
        textBox.SetValue(TemplatedControl.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
        textBox.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        textBox.Bind(DataValidationErrors.ErrorsProperty, new TemplateBinding(DataValidationErrors.ErrorsProperty));
        textBox.Bind(TextBox.UseFloatingPlaceholderProperty, new TemplateBinding(CalendarDatePicker.UseFloatingPlaceholderProperty));
        textBox.Bind(TextBox.PlaceholderTextProperty, new TemplateBinding(CalendarDatePicker.PlaceholderTextProperty));
        textBox.Bind(TextBox.PlaceholderForegroundProperty, new TemplateBinding(CalendarDatePicker.PlaceholderForegroundProperty));
        // These keys replace the TextBox theme's focused and pointer-over backgrounds and its
        // focused border thickness. Without them the text box would show its own focus and hover
        // look inside the outer border. Deferred entries are built only when first looked up.
        var textBoxResources = (ResourceDictionary)textBox.Resources;
        textBoxResources.AddDeferred("TextControlBackgroundFocused", BuildFocusedBackground);
        textBoxResources.AddDeferred("TextControlBackgroundPointerOver", BuildPointerOverBackground);
        textBoxResources.Add("TextControlBorderThemeThicknessFocused", new Thickness(0));

        var button = new Button();
        grid.Children.Add(button);
        button.Name = "PART_Button";
        scope.Register("PART_Button", button);
        button.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        button.SetValue(Layoutable.MinWidthProperty, 28d, BindingPriority.Template);
        // MinWidth and Width are both 28, so the button stays a fixed square-ish slot next to the
        // text.
        button.SetValue(Layoutable.WidthProperty, 28d, BindingPriority.Template);
        button.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0), BindingPriority.Template);
        button.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
        button.SetValue(TemplatedControl.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
        button.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
        button.Classes.Add("CalendarDropDown");
        button.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
        // Because the button is not focusable, clicking it does not take keyboard focus away from
        // the text box.
        button.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
        button.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

        var popup = new Popup();
        grid.Children.Add(popup);
        popup.Name = "PART_Popup";
        scope.Register("PART_Popup", popup);
        // A TemplateBinding with no property binds to the templated parent itself, so the popup is
        // placed relative to the whole picker. With light dismiss on, a click outside closes it.
        popup.Bind(Popup.PlacementTargetProperty, new TemplateBinding());
        popup.SetValue(Popup.IsLightDismissEnabledProperty, true, BindingPriority.Template);

        var calendar = new Calendar();
        popup.Child = calendar;
        calendar.Name = "PART_Calendar";
        scope.Register("PART_Calendar", calendar);
        calendar.Bind(Calendar.DisplayDateProperty, new TemplateBinding(CalendarDatePicker.DisplayDateProperty));
        calendar.Bind(Calendar.DisplayDateEndProperty, new TemplateBinding(CalendarDatePicker.DisplayDateEndProperty));
        calendar.Bind(Calendar.DisplayDateStartProperty, new TemplateBinding(CalendarDatePicker.DisplayDateStartProperty));
        calendar.Bind(Calendar.FirstDayOfWeekProperty, new TemplateBinding(CalendarDatePicker.FirstDayOfWeekProperty));
        calendar.Bind(Calendar.IsTodayHighlightedProperty, new TemplateBinding(CalendarDatePicker.IsTodayHighlightedProperty));
        // Only SelectedDate is two-way, so choosing a day in the calendar writes back to the
        // picker. The other calendar settings only follow the picker.
        calendar.Bind(Calendar.SelectedDateProperty, new TemplateBinding(CalendarDatePicker.SelectedDateProperty) { Mode = BindingMode.TwoWay });

        return border;
    }
}
