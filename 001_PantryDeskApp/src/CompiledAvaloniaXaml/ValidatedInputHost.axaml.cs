/*
 * Builds, in code, one control template for the ValidatedInputHost control and one MenuItem
 * control theme, passing the same serviceProvider through so that every named static resource is
 * looked up as each tree is built. Build_16 lays a right-aligned pair of status icons over the
 * host's content, with each icon's visibility tied to a flag on the templated control. Build_17
 * assembles the MenuItem theme from fixed setters and a template that calls Build_18 on each
 * application and registers the new tree's names. A nested :separator style swaps in Build_19.
 * SetStaticResource and RegisterNames are the helpers these builders share.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using PantryDeskApp.Attached;
using PantryDeskApp.Controls;

namespace CompiledAvaloniaXaml {
    public partial class oe {
        private partial class XamlClosure_9 {
            /// <summary>
            /// Returns a Grid whose two children set no row or column, so both fill the same cell
            /// and the icon panel is drawn over the presented content.
            /// </summary>
            public static object Build_16(IServiceProvider serviceProvider)
            {
                var root = new Grid();

                var presenter = new ContentPresenter();
                root.Children.Add(presenter);
                // These template bindings only resolve once the tree is the template of a
                // ContentControl, which then supplies Content and ContentTemplate.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

                var iconPanel = new Panel();
                root.Children.Add(iconPanel);
                // Values set at Template priority take precedence over style setters but not over
                // local values set on these elements.
                iconPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
                iconPanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                iconPanel.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0), BindingPriority.Template);
                // Turning off hit testing lets pointer input pass through the icon overlay to the
                // content beneath it.
                iconPanel.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

                var validIcon = new MaterialIcon();
                iconPanel.Children.Add(validIcon);
                validIcon.SetValue(MaterialIcon.KindProperty, (MaterialIconKind)1690, BindingPriority.Template);
                validIcon.SetValue(Layoutable.WidthProperty, 18d, BindingPriority.Template);
                validIcon.SetValue(Layoutable.HeightProperty, 18d, BindingPriority.Template);
                // The brush is resolved once, when this tree is built, from the resource key.
                SetStaticResource(validIcon, TemplatedControl.ForegroundProperty, "FernBrush", serviceProvider);
                // Each icon follows its own flag. Both sit in one Panel at the same position, so
                // if both flags are true they are drawn on top of each other.
                validIcon.Bind(Visual.IsVisibleProperty, new TemplateBinding(ValidatedInputHost.ShowValidIconProperty));

                var invalidIcon = new MaterialIcon();
                iconPanel.Children.Add(invalidIcon);
                invalidIcon.SetValue(MaterialIcon.KindProperty, (MaterialIconKind)1896, BindingPriority.Template);
                invalidIcon.SetValue(Layoutable.WidthProperty, 18d, BindingPriority.Template);
                invalidIcon.SetValue(Layoutable.HeightProperty, 18d, BindingPriority.Template);
                SetStaticResource(invalidIcon, TemplatedControl.ForegroundProperty, "RoosterBrush", serviceProvider);
                invalidIcon.Bind(Visual.IsVisibleProperty, new TemplateBinding(ValidatedInputHost.ShowInvalidIconProperty));

                return root;
            }

            /// <summary>
            /// Returns a theme that styles every MenuItem it is applied to: no background or
            /// border, rounded corners, padding, and font and foreground taken from resources.
            /// </summary>
            public static object Build_17(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(MenuItem));
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
                theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)));
                theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("SoilBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, new StaticResourceExtension("InterFontFamily").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, new StaticResourceExtension("FontSizeBody").ProvideValue(serviceProvider)));
                // Each application of the template builds a new tree with Build_18 and registers
                // its names in the scope it is given, so the PART_ names can be found by name.
                theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((menuItem, nameScope) => RegisterNames((Control)Build_18(serviceProvider), nameScope))));

                // Matches the themed MenuItem itself whenever it carries the :separator
                // pseudo-class, and replaces its whole template with a plain Separator.
                var separatorStyle = new Style { Selector = Selectors.Class(Selectors.Nesting(null), ":separator") };
                separatorStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((menuItem, nameScope) => (Control)Build_19(serviceProvider))));
                theme.Children.Add(separatorStyle);

                return theme;
            }

            /// <summary>
            /// Returns the item body: a Border whose brush, thickness, corner radius and padding
            /// all come from the templated MenuItem, around a horizontal row holding the icon slot
            /// and then the header text.
            /// </summary>
            public static object Build_18(IServiceProvider serviceProvider)
            {
                var root = new Border { Name = "root" };
                root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var content = new StackPanel();
                root.Child = content;
                content.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                content.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                // The slot has a fixed width of 16, so header text begins at the same offset
                // whether or not the item has an icon.
                var iconSlot = new Panel();
                content.Children.Add(iconSlot);
                iconSlot.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
                iconSlot.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                iconSlot.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                var iconPlaceholder = new Border();
                iconSlot.Children.Add(iconPlaceholder);
                iconPlaceholder.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent), BindingPriority.Template);
                iconPlaceholder.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
                iconPlaceholder.SetValue(Layoutable.HeightProperty, 16d, BindingPriority.Template);
                // Exactly one of the placeholder and the icon is visible. The placeholder shows
                // when IconKind is null and the icon shows when it is not, and both are 16 by 16,
                // so the slot's size does not change.
                iconPlaceholder.Bind(Visual.IsVisibleProperty,
                    new TemplateBinding(MenuItemProperties.IconKindProperty) { Converter = ObjectConverters.IsNull });

                var menuIcon = new MaterialIcon { Name = "PART_MenuIcon" };
                iconSlot.Children.Add(menuIcon);
                menuIcon.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
                menuIcon.SetValue(Layoutable.HeightProperty, 16d, BindingPriority.Template);
                SetStaticResource(menuIcon, TemplatedControl.ForegroundProperty, "SoilBrush", serviceProvider);
                // The icon's kind comes from the IconKind attached property on the templated item.
                menuIcon.Bind(MaterialIcon.KindProperty, new TemplateBinding(MenuItemProperties.IconKindProperty));
                menuIcon.Bind(Visual.IsVisibleProperty,
                    new TemplateBinding(MenuItemProperties.IconKindProperty) { Converter = ObjectConverters.IsNotNull });

                // Placed after the icon slot and spaced 6 from it by the left margin.
                var headerText = new TextBlock { Name = "PART_HeaderText" };
                content.Children.Add(headerText);
                headerText.SetValue(Layoutable.MarginProperty, new Thickness(6, 0, 0, 0), BindingPriority.Template);
                headerText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                headerText.Bind(TextBlock.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                // Text is bound to the templated item's Header property.
                headerText.Bind(TextBlock.TextProperty, new TemplateBinding(HeaderedSelectingItemsControl.HeaderProperty));

                return root;
            }

            /// <summary>
            /// Used as the whole template for items in the :separator state.
            /// </summary>
            public static object Build_19(IServiceProvider serviceProvider)
            {
                return new Separator();
            }

            /// <summary>
            /// Resolves resourceKey through serviceProvider. A value that is itself a binding is
            /// bound to the property. Any other value is set at Template priority, the same level
            /// as the fixed values in these templates.
            /// </summary>
            private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey, IServiceProvider serviceProvider)
            {
                var value = new StaticResourceExtension(resourceKey).ProvideValue(serviceProvider);
                if (value is IBinding binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value, BindingPriority.Template);
            }

            /// <summary>
            /// Visits the root and each of its logical descendants, and registers every element
            /// with a non-null Name in nameScope. For Build_18 that is "root", "PART_MenuIcon" and
            /// "PART_HeaderText". The same root is returned so the call can wrap the builder
            /// directly.
            /// </summary>
            private static Control RegisterNames(Control templateRoot, INameScope nameScope)
            {
                foreach (var element in templateRoot.GetSelfAndLogicalDescendants())
                {
                    if (element is StyledElement { Name: { } name } named)
                        nameScope.Register(name, named);
                }
                return templateRoot;
            }
        }
    }
}
