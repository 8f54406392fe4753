/*
 * Builds, on each call, the visual tree of a time picker template: a DataValidationErrors root
 * holding a Grid with a stretched flyout button and a light-dismiss popup. For each element,
 * Build_8 begins initialization, attaches it to its parent, pushes it on the context's parent
 * stack and registers its name. It then sets template-priority values and bindings, and finally
 * pops and ends initialization in reverse order. The local helpers share the captured context,
 * except BindTemplate, which is static. The button's content grid alternates four text hosts with
 * three dividers across columns zero to six.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
namespace CompiledAvaloniaXaml;

public partial class oe
{
    private partial class XamlClosure_10
    {
        /// <summary>
        /// Returns a fresh tree on every call. The context built from serviceProvider carries the
        /// name scope and the parent stack, so every name registered below lands in that scope.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<ResourceDictionary> context = CreateContext(serviceProvider);
            DataValidationErrors root = new DataValidationErrors();
            context.IntermediateRoot = root;
            ((ISupportInitialize)root).BeginInit();
            // Every PushParent is matched by a later PopParent, and the root is popped last, so
            // the stack is balanced when the method returns.
            context.PushParent(root);

            Grid layoutRoot = new Grid();
            ((ISupportInitialize)layoutRoot).BeginInit();
            root.Content = layoutRoot;
            context.PushParent(layoutRoot);
            layoutRoot.Name = "LayoutRoot";
            context.AvaloniaNameScope.Register("LayoutRoot", layoutRoot);
            // LayoutRoot's margin follows the templated control's Padding, so the padding is
            // applied outside the button rather than inside it.
            BindTemplate(layoutRoot, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);

            Button flyoutButton = new Button();
            ((ISupportInitialize)flyoutButton).BeginInit();
            layoutRoot.Children.Add(flyoutButton);
            context.PushParent(flyoutButton);
            flyoutButton.Name = "PART_FlyoutButton";
            context.AvaloniaNameScope.Register("PART_FlyoutButton", flyoutButton);
            // As a dynamic resource, the minimum width updates whenever the resource changes in
            // the dictionaries in scope.
            BindDynamicResource(flyoutButton, Layoutable.MinWidthProperty, "TimePickerThemeMinWidth");
            // Template priority ranks below local values but above ordinary style setters.
            flyoutButton.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            flyoutButton.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
            // These template bindings forward the picker's own brushes, border, corner radius,
            // foreground and enabled state to the button, so styling the picker restyles the
            // button.
            BindTemplate(flyoutButton, TemplatedControl.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindTemplate(flyoutButton, TemplatedControl.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindTemplate(flyoutButton, TemplatedControl.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            BindTemplate(flyoutButton, TemplatedControl.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
            BindTemplate(flyoutButton, TemplatedControl.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindTemplate(flyoutButton, InputElement.IsEnabledProperty, InputElement.IsEnabledProperty);

            // The target property is set only while the resource is resolved and is cleared right
            // after, so later extensions never see a stale target. BindDynamicResource follows the
            // same pattern.
            context.ProvideTargetProperty = StyledElement.ThemeProperty;
            object theme = new StaticResourceExtension("PantryTimePickerFlyoutButton").ProvideValue(context);
            context.ProvideTargetProperty = null;
            // A static resource may resolve to a binding, which is bound. Any other value is set
            // directly at template priority.
            if (theme is BindingBase themeBinding)
                flyoutButton.Bind(StyledElement.ThemeProperty, themeBinding);
            else
                flyoutButton.SetValue(StyledElement.ThemeProperty, theme, BindingPriority.Template);

            Grid contentGrid = new Grid();
            ((ISupportInitialize)contentGrid).BeginInit();
            flyoutButton.Content = contentGrid;
            context.PushParent(contentGrid);
            contentGrid.Name = "PART_FlyoutButtonContentGrid";
            context.AvaloniaNameScope.Register("PART_FlyoutButtonContentGrid", contentGrid);

            // Hosts go in columns 0, 2, 4 and 6 (hour, minute, second, period) and dividers in 1,
            // 3 and 5.
            AddPickerHost(contentGrid, 0, "PART_FirstPickerHost", "PART_HourTextBlock", "StringTimePickerHourText");
            AddColumnDivider(contentGrid, 1, "PART_FirstColumnDivider");
            AddPickerHost(contentGrid, 2, "PART_SecondPickerHost", "PART_MinuteTextBlock", "StringTimePickerMinuteText");
            AddColumnDivider(contentGrid, 3, "PART_SecondColumnDivider");
            AddPickerHost(contentGrid, 4, "PART_ThirdPickerHost", "PART_SecondTextBlock", "StringTimePickerSecondText");
            AddColumnDivider(contentGrid, 5, "PART_ThirdColumnDivider");
            // With a null key, AddPickerHost skips the Text binding for the period block but still
            // binds its padding and fonts.
            AddPickerHost(contentGrid, 6, "PART_FourthPickerHost", "PART_PeriodTextBlock", null);

            // These pops mirror the pushes for the content grid and then the flyout button, so the
            // popup that follows is added at the layout root level.
            context.PopParent();
            ((ISupportInitialize)contentGrid).EndInit();
            context.PopParent();
            ((ISupportInitialize)flyoutButton).EndInit();

            Popup popup = new Popup();
            ((ISupportInitialize)popup).BeginInit();
            // Unlike the other elements, the popup and its presenter are never pushed, so no pops
            // follow and the stack top stays layoutRoot.
            layoutRoot.Children.Add(popup);
            popup.Name = "PART_Popup";
            context.AvaloniaNameScope.Register("PART_Popup", popup);
            // Light dismiss closes the popup on a click outside it, and bottom placement opens it
            // below its target.
            popup.SetValue(Popup.IsLightDismissEnabledProperty, true, BindingPriority.Template);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom, BindingPriority.Template);
            popup.Bind(Popup.PlacementTargetProperty, new TemplateBinding().ProvideValue());
            popup.SetValue(Popup.WindowManagerAddShadowHintProperty, false, BindingPriority.Template);
            TimePickerPresenter pickerPresenter = new TimePickerPresenter();
            ((ISupportInitialize)pickerPresenter).BeginInit();
            popup.Child = pickerPresenter;
            pickerPresenter.Name = "PART_PickerPresenter";
            context.AvaloniaNameScope.Register("PART_PickerPresenter", pickerPresenter);
            ((ISupportInitialize)pickerPresenter).EndInit();
            ((ISupportInitialize)popup).EndInit();

            context.PopParent();
            ((ISupportInitialize)layoutRoot).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // The root is returned only after every EndInit has run, so the whole tree has
            // finished initializing.
            return root;

            // Turns resourceKey into a binding through the shared context and binds it to the
            // property on target. It sets the context's target property first so the extension
            // knows which property it serves.
            void BindDynamicResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
            {
                context.ProvideTargetProperty = property;
                BindingBase binding = new DynamicResourceExtension(resourceKey).ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Static because it uses no captured state. Each call creates a new template binding
            // from the templated parent's sourceProperty to the target's property.
            static void BindTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty sourceProperty)
            {
                target.Bind(property, new TemplateBinding(sourceProperty).ProvideValue());
            }

            // Adds a stretched Border in the given column that holds one named TextBlock. Both
            // names are registered in the shared scope, so hostName and textBlockName must be
            // unique across the whole tree.
            void AddPickerHost(Grid parent, int column, string hostName, string textBlockName, string textResourceKey)
            {
                Border host = new Border();
                ((ISupportInitialize)host).BeginInit();
                parent.Children.Add(host);
                context.PushParent(host);
                host.Name = hostName;
                context.AvaloniaNameScope.Register(hostName, host);
                host.SetValue(Grid.ColumnProperty, column, BindingPriority.Template);
                host.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
                host.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

                TextBlock textBlock = new TextBlock();
                ((ISupportInitialize)textBlock).BeginInit();
                host.Child = textBlock;
                context.PushParent(textBlock);
                textBlock.Name = textBlockName;
                context.AvaloniaNameScope.Register(textBlockName, textBlock);
                // Only the period host passes null here, so it alone gets no text resource.
                if (textResourceKey != null)
                    BindDynamicResource(textBlock, TextBlock.TextProperty, textResourceKey);
                BindDynamicResource(textBlock, TextBlock.PaddingProperty, "TimePickerHostPadding");
                // The text is centered inside a host that stretches, so it sits in the middle of
                // its column.
                textBlock.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                BindTemplate(textBlock, TextBlock.FontFamilyProperty, TemplatedControl.FontFamilyProperty);
                BindTemplate(textBlock, TextBlock.FontSizeProperty, TemplatedControl.FontSizeProperty);
                context.PopParent();
                ((ISupportInitialize)textBlock).EndInit();

                context.PopParent();
                ((ISupportInitialize)host).EndInit();
            }

            // Adds a named Rectangle in the given column, with width and fill taken from dynamic
            // resources. It is centered horizontally so it sits in the middle of its column.
            void AddColumnDivider(Grid parent, int column, string dividerName)
            {
                Rectangle divider = new Rectangle();
                ((ISupportInitialize)divider).BeginInit();
                parent.Children.Add(divider);
                context.PushParent(divider);
                divider.Name = dividerName;
                context.AvaloniaNameScope.Register(dividerName, divider);
                divider.SetValue(Grid.ColumnProperty, column, BindingPriority.Template);
                BindDynamicResource(divider, Layoutable.WidthProperty, "TimePickerSpacerThemeWidth");
                divider.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                BindDynamicResource(divider, Shape.FillProperty, "TimePickerSpacerFill");
                context.PopParent();
                ((ISupportInitialize)divider).EndInit();
            }
        }
    }
}
