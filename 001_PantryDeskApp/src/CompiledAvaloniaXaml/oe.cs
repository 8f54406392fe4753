/*
 * Builds, in code, a control template for a horizontal scroll bar (Build_12) and a DataGrid
 * control theme (Build_13). Build_12 nests a transparent Border and a three-column Grid inside a
 * root Grid, with line buttons at both ends and a Track in the middle; the Track's range and value
 * are template-bound to the scroll bar, and the Track holds page buttons and a thumb. Every
 * element is pushed onto the context's parent stack while it is configured and popped afterwards.
 * The helpers register names, apply themes through resource lookups, and set ProvideTargetProperty
 * only for the duration of each markup-extension call.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class oe
    {
        private partial class XamlClosure_9
        {
            // Fully transparent white, so the parts stay hit-testable without being visible.
            private const uint TransparentWhite = 0x00FFFFFF;

            public static object Build_12(IServiceProvider P_0)
            {
                // Each PushParent below is matched by a PopParent before returning, so the stack
                // ends where it began.
                XamlIlContext.Context<Styles> context = CreateContext(P_0);

                var root = new Grid();
                context.IntermediateRoot = root;
                context.PushParent(root);
                RegisterName(context, root, "Root");

                var horizontalRoot = new Border();
                root.Children.Add(horizontalRoot);
                context.PushParent(horizontalRoot);
                RegisterName(context, horizontalRoot, "HorizontalRoot");
                horizontalRoot.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(TransparentWhite), BindingPriority.Template);
                horizontalRoot.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(TransparentWhite), BindingPriority.Template);
                // A zero border width means the Border takes no layout space for its outline.
                horizontalRoot.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0), BindingPriority.Template);

                var layout = new Grid();
                horizontalRoot.Child = layout;
                context.PushParent(layout);
                // The outer columns size to the line buttons and the middle column takes the rest;
                // in a 200-wide bar with 16-wide buttons, the track gets 168.
                layout.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                };

                var trackRect = new Rectangle();
                layout.Children.Add(trackRect);
                RegisterName(context, trackRect, "TrackRect");
                trackRect.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(TransparentWhite), BindingPriority.Template);
                trackRect.SetValue(Shape.StrokeProperty, new ImmutableSolidColorBrush(TransparentWhite), BindingPriority.Template);
                trackRect.SetValue(Shape.StrokeThicknessProperty, 0.0, BindingPriority.Template);
                trackRect.SetValue(Visual.OpacityProperty, 0.0, BindingPriority.Template);
                // Spanning all three columns puts the invisible rectangle behind both buttons and
                // the track.
                trackRect.SetValue(Grid.ColumnSpanProperty, 3, BindingPriority.Template);

                var lineUpButton = new RepeatButton();
                layout.Children.Add(lineUpButton);
                ConfigureLineButton(context, lineUpButton, "PART_LineUpButton", 0, "Column left");

                var track = new Track();
                layout.Children.Add(track);
                context.PushParent(track);
                track.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                // Minimum and maximum flow one way from the templated scroll bar.
                track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty).ProvideValue());
                track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty).ProvideValue());
                // TwoWay lets a thumb drag on the Track write the new Value back to the scroll
                // bar.
                track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty)
                {
                    Mode = BindingMode.TwoWay
                }.ProvideValue());
                // Reads the ScrollViewer attached property from the templated control, so deferred
                // scrolling there delays value updates until the drag ends.
                track.Bind(Track.DeferThumbDragProperty, new TemplateBinding(ScrollViewer.IsDeferredScrollingEnabledProperty).ProvideValue());
                track.Bind(Track.ViewportSizeProperty, new TemplateBinding(ScrollBar.ViewportSizeProperty).ProvideValue());
                track.Bind(Track.OrientationProperty, new TemplateBinding(ScrollBar.OrientationProperty).ProvideValue());

                var pageUpButton = new RepeatButton();
                // The decrease button fills the track between its start and the thumb, so clicks
                // there page backwards.
                track.SetValue(Track.DecreaseButtonProperty, pageUpButton, BindingPriority.Template);
                ConfigurePageButton(context, pageUpButton, "PART_PageUpButton", "Page left");

                var pageDownButton = new RepeatButton();
                // The increase button fills the space after the thumb.
                track.SetValue(Track.IncreaseButtonProperty, pageDownButton, BindingPriority.Template);
                ConfigurePageButton(context, pageDownButton, "PART_PageDownButton", "Page right");

                var thumb = new Thumb();
                track.Thumb = thumb;
                context.PushParent(thumb);
                ApplyTheme(context, thumb, "PantryDeskScrollBarThumb");
                // Height comes from a dynamic resource, so the thumb follows changes to that
                // resource.
                BindResource(context, thumb, Layoutable.HeightProperty, "ScrollBarThumbThickness");
                // MinWidth 24 keeps the thumb grabbable when the viewport is small compared with
                // the range.
                thumb.SetValue(Layoutable.MinWidthProperty, 24.0, BindingPriority.Template);
                thumb.SetValue(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0), BindingPriority.Template);
                thumb.SetValue(AutomationProperties.NameProperty, "Position", BindingPriority.Template);
                context.PopParent();

                // Closes the track, whose button and thumb children are all configured by this
                // point.
                context.PopParent();

                var lineDownButton = new RepeatButton();
                layout.Children.Add(lineDownButton);
                ConfigureLineButton(context, lineDownButton, "PART_LineDownButton", 2, "Column right");

                // Pops the layout grid, the border and the root, in reverse order of their pushes.
                context.PopParent();
                context.PopParent();
                context.PopParent();
                return root;
            }

            public static unsafe object Build_13(IServiceProvider P_0)
            {
                XamlIlContext.Context<Styles> context = CreateContext(P_0);

                var theme = new ControlTheme();
                context.PushParent(theme);
                theme.TargetType = typeof(DataGrid);
                // Only column headers are shown, both scroll bars appear only when needed, and
                // Extended selection allows several rows to be selected.
                theme.Add(new Setter(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column));
                theme.Add(new Setter(DataGrid.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
                theme.Add(new Setter(DataGrid.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
                theme.Add(new Setter(DataGrid.SelectionModeProperty, DataGridSelectionMode.Extended));

                var templateSetter = new Setter();
                context.PushParent(templateSetter);
                templateSetter.Property = TemplatedControl.TemplateProperty;
                var template = new ControlTemplate();
                context.PushParent(template);
                // The address of Build_14 is passed as a function pointer, which is why the method
                // is unsafe, so the template content is built by Build_14 later rather than here.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)&Build_14,
                    context);
                context.PopParent();
                templateSetter.Value = template;
                context.PopParent();
                theme.Add(templateSetter);

                // The nested selector targets, inside this theme's template, the
                // DataGridRowsPresenter named PART_RowsPresenter.
                var rowsPresenterStyle = new Style(x => x.Nesting().Template().OfType<DataGridRowsPresenter>().Name("PART_RowsPresenter"));
                // The presenter is stretched across two rows and three columns of the grid it sits
                // in.
                rowsPresenterStyle.Add(new Setter(Grid.RowSpanProperty, 2));
                rowsPresenterStyle.Add(new Setter(Grid.ColumnSpanProperty, 3));
                theme.Add(rowsPresenterStyle);

                context.PopParent();
                return theme;
            }

            /// <summary>
            /// Line buttons sit in column 0 or 2, are vertically centred, and take both their width
            /// and minimum height from ScrollBarThickness, so each is at least as tall as it is
            /// wide.
            /// </summary>
            private static void ConfigureLineButton(XamlIlContext.Context<Styles> context, RepeatButton button, string name, int column, string automationName)
            {
                context.PushParent(button);
                RegisterName(context, button, name);
                ApplyTheme(context, button, "PantryDeskScrollBarLineButton");
                button.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                button.SetValue(Grid.ColumnProperty, column, BindingPriority.Template);
                // Non-focusable, so clicking a button leaves keyboard focus where it was.
                button.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                BindResource(context, button, Layoutable.MinHeightProperty, "ScrollBarThickness");
                BindResource(context, button, Layoutable.WidthProperty, "ScrollBarThickness");
                button.SetValue(AutomationProperties.NameProperty, automationName, BindingPriority.Template);
                context.PopParent();
            }

            /// <summary>
            /// Page buttons take no grid column because the Track lays them out around the thumb.
            /// </summary>
            private static void ConfigurePageButton(XamlIlContext.Context<Styles> context, RepeatButton button, string name, string automationName)
            {
                context.PushParent(button);
                RegisterName(context, button, name);
                ApplyTheme(context, button, "PantryDeskScrollBarPageButton");
                button.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                button.SetValue(AutomationProperties.NameProperty, automationName, BindingPriority.Template);
                context.PopParent();
            }

            /// <summary>
            /// Sets the element's Name and registers it in the context's name scope, which is how
            /// PART_ names become discoverable once the template is applied.
            /// </summary>
            private static void RegisterName(XamlIlContext.Context<Styles> context, StyledElement element, string name)
            {
                element.Name = name;
                context.AvaloniaNameScope.Register(name, element);
            }

            /// <summary>
            /// Resolves a theme once through StaticResourceExtension with ThemeProperty as its
            /// target.
            /// </summary>
            private static void ApplyTheme(XamlIlContext.Context<Styles> context, StyledElement target, string key)
            {
                context.ProvideTargetProperty = StyledElement.ThemeProperty;
                object theme = new StaticResourceExtension(key).ProvideValue(context);
                // Clearing the target property keeps later extension calls from seeing a stale
                // target.
                context.ProvideTargetProperty = null;

                // A binding result is bound so the theme can arrive later; a ControlTheme is set
                // at Template priority; any other result leaves the theme unset.
                if (theme is BindingBase binding)
                {
                    target.Bind(StyledElement.ThemeProperty, binding);
                }
                else if (theme is ControlTheme controlTheme)
                {
                    target.SetValue(StyledElement.ThemeProperty, controlTheme, BindingPriority.Template);
                }
            }

            /// <summary>
            /// DynamicResourceExtension yields a binding, so the property follows later changes to
            /// the resource under the key, with the target property set only during ProvideValue.
            /// </summary>
            private static void BindResource(XamlIlContext.Context<Styles> context, AvaloniaObject target, AvaloniaProperty property, string key)
            {
                context.ProvideTargetProperty = property;
                BindingBase binding = new DynamicResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }
        }
    }
}
