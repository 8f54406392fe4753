/*
 * Builds the scroll bar's styling resources: a brush from a looked-up color, a Thumb theme with a
 * bordered template and a hover override, two RepeatButton themes drawn at zero opacity, and a
 * ScrollBar theme that chooses its template by orientation class. Each Build method takes the
 * service provider used to resolve static and dynamic resources. Themes capture that provider in
 * their template lambdas, so templates created later, when a control is templated, resolve against
 * the same provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class XamlResources
    {
        private partial class XamlClosure_9
        {
            public static object Build_3(IServiceProvider param)
            {
                var brush = new SolidColorBrush();
                // When the resource does not resolve to a Color, the brush is returned with its
                // default color.
                if (new StaticResourceExtension("SoilScrollThumbHoverColor").ProvideValue(param) is Color color)
                    brush.Color = color;
                return brush;
            }

            public static object Build_4(IServiceProvider param)
            {
                var theme = new ControlTheme(typeof(Thumb));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty,
                    new StaticResourceExtension("SoilBorder30Brush").ProvideValue(param)));
                theme.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)));
                theme.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)Build_5(param))));

                // The selector targets the Border inside the Thumb's template rather than the
                // Thumb itself, so while the pointer is over the thumb this setter writes the
                // Border's background directly instead of changing the theme's Background value.
                var pointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>());
                pointerOver.Add(new Setter(Border.BackgroundProperty,
                    new StaticResourceExtension("ScrollBarThumbHoverBrush").ProvideValue(param)));
                theme.Add(pointerOver);

                return theme;
            }

            public static object Build_5(IServiceProvider param)
            {
                var border = new Border();
                border.BeginInit();
                // Template bindings tie the Border to the templated Thumb's Background and
                // CornerRadius, so the theme setters above reach the visible Border; they are
                // attached between BeginInit and EndInit.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                border.EndInit();
                return border;
            }

            public static object Build_6(IServiceProvider param)
            {
                var theme = new ControlTheme(typeof(RepeatButton));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
                theme.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch));
                theme.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                // Opacity 0 makes the button invisible while it still stretches to fill its layout
                // slot.
                theme.Add(new Setter(Visual.OpacityProperty, 0d));
                theme.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)Build_7(param))));
                return theme;
            }

            public static object Build_7(IServiceProvider param)
            {
                var border = new Border();
                border.BeginInit();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.EndInit();
                return border;
            }

            public static object Build_8(IServiceProvider param)
            {
                // Unlike Build_6, this theme sets no background or alignment, and its template
                // does not bind to the button's Background.
                var theme = new ControlTheme(typeof(RepeatButton));
                theme.Add(new Setter(Visual.OpacityProperty, 0d));
                theme.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)Build_9(param))));
                return theme;
            }

            public static object Build_9(IServiceProvider param)
            {
                var border = new Border();
                border.BeginInit();
                // The brush is set at Template priority instead of bound, so this Border does not
                // follow the RepeatButton's Background property.
                border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
                border.EndInit();
                return border;
            }

            public static object Build_10(IServiceProvider param)
            {
                var theme = new ControlTheme(typeof(ScrollBar));
                // Both minimum width and minimum height read the same thickness key as dynamic
                // resources, so they follow later changes to that resource.
                theme.Add(new Setter(Layoutable.MinWidthProperty,
                    new DynamicResourceExtension("ScrollBarThickness").ProvideValue(param)));
                theme.Add(new Setter(Layoutable.MinHeightProperty,
                    new DynamicResourceExtension("ScrollBarThickness").ProvideValue(param)));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
                theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u)));

                // The :vertical and :horizontal pseudo-classes select the template from Build_11
                // or Build_12; a ScrollBar carrying neither class gets no template from this
                // theme.
                var vertical = new Style(x => x.Nesting().Class(":vertical"));
                vertical.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)Build_11(param))));
                theme.Add(vertical);

                var horizontal = new Style(x => x.Nesting().Class(":horizontal"));
                horizontal.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((parent, scope) => (Control)Build_12(param))));
                theme.Add(horizontal);

                return theme;
            }
        }
    }
}
