namespace PantryDeskApp.Controls;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

/// <summary>
/// Parts of the calendar date picker template that <see cref="Build"/> refers to.
/// </summary>
public static partial class CalendarDatePickerTemplate
{
    /// <summary>
    /// Template of the drop-down button: a "Background" border (painted on pointer-over by the
    /// picker's styles), a "Highlight" border shown while pressed, and a calendar icon.
    /// </summary>
    private static Control BuildDropDownButton(Button button, INameScope scope)
    {
        var background = new Border { Name = "Background", CornerRadius = new CornerRadius(4) };
        scope.Register("Background", background);
        background.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        var highlight = new Border { Name = "Highlight", CornerRadius = new CornerRadius(4), Opacity = 0.3 };
        scope.Register("Highlight", highlight);
        highlight.Bind(Border.BackgroundProperty, highlight.GetResourceObservable("WheatBrush"));

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.Calendar,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

        return new Panel { Children = { background, highlight, icon } };
    }

    /// <summary>
    /// The text box sits inside the picker's own border, so it paints no fill when focused.
    /// </summary>
    private static object? BuildFocusedBackground(IServiceProvider? serviceProvider) => Brushes.Transparent;

    /// <summary>
    /// Likewise no fill on pointer-over.
    /// </summary>
    private static object? BuildPointerOverBackground(IServiceProvider? serviceProvider) => Brushes.Transparent;
}
