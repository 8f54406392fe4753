/*
 * Builds the visual tree for a vertical scroll bar. A named root Grid holds a Border, and the
 * Border's inner three-row Grid stacks a line-up button, a Track (with two page buttons and a
 * thumb) and a line-down button. Each element is created, given BeginInit, attached to its parent
 * and given its properties, and only then gets EndInit, so each element initializes inside its
 * parent's BeginInit/EndInit window. One context object carries the name scope, the parent stack
 * and the current target property through the whole build, and the PushParent and PopParent calls
 * must pair up in nesting order. Values come from constants, static and dynamic resource lookups,
 * and template bindings to the scroll bar that owns the template.
 */
#pragma warning disable 105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using System;
using System.Runtime.CompilerServices;
#pragma warning restore 105
namespace CompiledAvaloniaXaml
{
    #pragma warning disable CS0067, CS0103, CS0105, CS0108, CS0162, CS0219, CS0414, CS1591, CS8618, CA1416
    public partial class oe
    {
        private partial class XamlClosure_9
        {
            /// <summary>
            /// Wraps the caller's service provider in a context and returns the finished root Grid
            /// as an object. The many __w_ locals are aliases, and only the root Grid, Border,
            /// inner Grid, Rectangle, four RepeatButtons, Track and Thumb are distinct controls.
            /// All the __ctx names hold the one context object created first.
            /// </summary>
            public static object Build_11(global::System.IServiceProvider serviceProvider) 
            {
                // The context is created before anything else because every later name
                // registration, resource lookup and parent push goes through it.
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(serviceProvider);
                // The root Grid is stored as the intermediate root before any child exists, so
                // lookups made while its children are built can already reach it.
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                object rootobj = context.IntermediateRoot!;
                ((global::System.ComponentModel.ISupportInitialize)(rootobj)).BeginInit();
                global::Avalonia.Controls.Grid __w_1_12 = (global::Avalonia.Controls.Grid)rootobj;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx1 = context;
                // Pushed parents form a stack that resource lookups walk from the nearest element
                // outward. This push is matched by the last PopParent, just before the root's
                // EndInit.
                context.PushParent(__w_1_12);
                object __rootAssignHelper0 = rootobj;
                global::Avalonia.Controls.Grid __w_2_14 = __w_1_12;
                // Each name is registered in the context's name scope right after it is set, so
                // the element can later be found by name. Each name in this template is used only
                // once, which keeps the scope free of clashes.
                __w_1_12.Name = "Root";
                object __routedNameRegisterHelper0 = __w_1_12;
                context.AvaloniaNameScope.Register("Root", __routedNameRegisterHelper0);
                // Children is read through the Panel base type, and the Border is added to that
                // list.
                global::Avalonia.Controls.Controls __w_3_15 = ((global::Avalonia.Controls.Panel)__w_2_14).Children;
                // The Border is added to the root's children right after its BeginInit and before
                // its own properties are set. Its EndInit waits until its whole subtree is built,
                // near the end of the method.
                global::Avalonia.Controls.Border __w_4_16 = new global::Avalonia.Controls.Border();
                global::Avalonia.Controls.Border __w_5_16 = __w_4_16;
                ((global::System.ComponentModel.ISupportInitialize)(__w_4_16)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__w_3_15).Add((global::Avalonia.Controls.Control)__w_4_16);
                global::Avalonia.Controls.Border __w_6_16 = __w_5_16;
                global::Avalonia.Controls.Border __w_7_18 = __w_6_16;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx2 = __ctx1;
                context.PushParent(__w_7_18);
                global::Avalonia.Controls.Border __w_8_24 = __w_7_18;
                __w_7_18.Name = "VerticalRoot";
                __routedNameRegisterHelper0 = __w_7_18;
                // Registering through __ctx2 reaches the same name scope as context, because every
                // __ctx alias refers to the same object.
                __ctx2.AvaloniaNameScope.Register("VerticalRoot", __routedNameRegisterHelper0);
                ((global::Avalonia.AvaloniaObject)__w_8_24).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Border.BackgroundProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_8_24).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Border.BorderBrushProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_8_24).SetValue<global::Avalonia.Thickness>(global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Thickness(0d, 0d, 0d, 0d), global::Avalonia.Data.BindingPriority.Template);
                // The background and border brush above share one packed color value, and the
                // border thickness is zero on all sides. All three are set at template priority,
                // which outranks ordinary style setters but not local values.
                global::Avalonia.Controls.Border __w_9_25 = __w_8_24;
                // The inner Grid is assigned as the Border's single Child rather than added to a
                // list, since Border is a Decorator with one content slot.
                global::Avalonia.Controls.Grid __w_10_27 = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid __w_11_27 = __w_10_27;
                ((global::System.ComponentModel.ISupportInitialize)(__w_10_27)).BeginInit();
                ((global::Avalonia.Controls.Decorator)__w_9_25).Child = (global::Avalonia.Controls.Control)__w_10_27;
                global::Avalonia.Controls.Grid __w_12_28 = __w_11_27;
                global::Avalonia.Controls.Grid __w_13_30 = __w_12_28;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx3 = __ctx2;
                // Pushed so that controls built inside the inner Grid resolve resources with it as
                // their nearest parent. It is popped just before the inner Grid's EndInit.
                context.PushParent(__w_13_30);
                global::Avalonia.Controls.Grid __w_14_44 = __w_13_30;
                global::Avalonia.Controls.Grid __w_15_46 = __w_14_44;
                // The rows are Auto, Star, Auto: the first and last take the height of the line
                // buttons, and the middle row gets all the rest. For example, a 300-pixel bar with
                // 16-pixel line buttons leaves 268 pixels for the track. Capacity is preset to the
                // three rows added next.
                global::Avalonia.Controls.RowDefinitions __w_16_46 = new global::Avalonia.Controls.RowDefinitions();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)__w_16_46).Capacity = 3;
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)__w_16_46).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)__w_16_46).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)__w_16_46).Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto)));
                // The filled RowDefinitions collection replaces the grid's row set in a single
                // assignment.
                __w_15_46.RowDefinitions = __w_16_46;
                global::Avalonia.Controls.Controls __w_17_51 = ((global::Avalonia.Controls.Panel)__w_14_44).Children;
                // TrackRect is the first child of the inner grid, so it is drawn beneath the
                // buttons and track added after it. Its RowSpan of 3 stretches it over all three
                // rows.
                global::Avalonia.Controls.Shapes.Rectangle __w_18_52 = new global::Avalonia.Controls.Shapes.Rectangle();
                global::Avalonia.Controls.Shapes.Rectangle __w_19_53 = __w_18_52;
                ((global::System.ComponentModel.ISupportInitialize)(__w_18_52)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__w_17_51).Add((global::Avalonia.Controls.Control)__w_18_52);
                global::Avalonia.Controls.Shapes.Rectangle __w_20_52 = __w_19_53;
                global::Avalonia.Controls.Shapes.Rectangle __w_21_54 = __w_20_52;
                __w_20_52.Name = "TrackRect";
                __routedNameRegisterHelper0 = __w_20_52;
                __ctx3.AvaloniaNameScope.Register("TrackRect", __routedNameRegisterHelper0);
                ((global::Avalonia.AvaloniaObject)__w_21_54).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_21_54).SetValue<global::Avalonia.Media.IBrush>(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_21_54).SetValue<double>(global::Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 0d, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_21_54).SetValue<double>(global::Avalonia.Visual.OpacityProperty, 0d, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_21_54).SetValue<int>(global::Avalonia.Controls.Grid.RowSpanProperty, 3, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(__w_19_53)).EndInit();
                // TrackRect is left fully transparent with opacity 0 and a stroke thickness of 0,
                // so at build time it covers the whole bar without being visible.
                global::Avalonia.Controls.Controls __w_22_64 = ((global::Avalonia.Controls.Panel)__w_14_44).Children;
                // PART_LineUpButton sits in row 0, centered horizontally, and is not focusable.
                // Its name follows the PART_ pattern that the ScrollBar control looks up when its
                // template is applied, so renaming it would disconnect it from line scrolling.
                global::Avalonia.Controls.RepeatButton __w_23_65 = new global::Avalonia.Controls.RepeatButton();
                global::Avalonia.Controls.RepeatButton __w_24_65 = __w_23_65;
                ((global::System.ComponentModel.ISupportInitialize)(__w_23_65)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__w_22_64).Add((global::Avalonia.Controls.Control)__w_23_65);
                global::Avalonia.Controls.RepeatButton __w_25_65 = __w_24_65;
                global::Avalonia.Controls.RepeatButton __w_26_67 = __w_25_65;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx4 = __ctx3;
                // The button is pushed as parent before its theme lookup, so the static resource
                // search starts from the button itself.
                context.PushParent(__w_26_67);
                global::Avalonia.Controls.RepeatButton __w_27_77 = __w_26_67;
                __w_26_67.Name = "PART_LineUpButton";
                __routedNameRegisterHelper0 = __w_26_67;
                __ctx4.AvaloniaNameScope.Register("PART_LineUpButton", __routedNameRegisterHelper0);
                ((global::Avalonia.AvaloniaObject)__w_27_77).SetValue<global::Avalonia.Layout.HorizontalAlignment>(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_28_78 = __w_27_77;
                global::Avalonia.Data.BindingPriority __w_29_79 = global::Avalonia.Data.BindingPriority.Template;
                // The button theme comes from a static resource and is resolved once, here.
                // ProvideTargetProperty is set to ThemeProperty only while ProvideValue runs and
                // is reset to null right after, so no later lookup sees a stale target.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __w_30_80 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"PantryDeskScrollBarLineButton");
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx5 = __ctx4;
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                global::System.IServiceProvider __w_31_80 = __ctx5;
                object __w_32_80 = __w_30_80.ProvideValue(__w_31_80);
                context.ProvideTargetProperty = null;
                // The button, template priority and the resolved theme object are handed together
                // to XamlDynamicSetters.grw.
                XamlDynamicSetters.grw(__w_28_78, __w_29_79, __w_32_80);
                ((global::Avalonia.AvaloniaObject)__w_27_77).SetValue<int>(global::Avalonia.Controls.Grid.RowProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_27_77).SetValue<bool>(global::Avalonia.Input.InputElement.FocusableProperty, false, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_33_80 = __w_27_77;
                global::Avalonia.StyledProperty<double> __w_34_80 = Avalonia.Layout.Layoutable.MinWidthProperty;
                // ScrollBarThickness is a dynamic resource, so ProvideValue returns a binding
                // rather than a value. Bind keeps MinWidth following the resource if it changes
                // later.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension __w_35_81 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                context.ProvideTargetProperty = Avalonia.Layout.Layoutable.MinWidthProperty;
                global::System.IServiceProvider __w_36_83 = __ctx5;
                global::Avalonia.Data.BindingBase __w_37_84 = __w_35_81.ProvideValue(__w_36_83);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__w_33_80).Bind(__w_34_80, __w_37_84);
                global::Avalonia.Controls.RepeatButton __w_38_85 = __w_27_77;
                global::Avalonia.StyledProperty<double> __w_39_85 = Avalonia.Layout.Layoutable.HeightProperty;
                // Height also tracks ScrollBarThickness, and that height is what row 0's Auto size
                // settles to.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension __w_40_86 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                context.ProvideTargetProperty = Avalonia.Layout.Layoutable.HeightProperty;
                global::System.IServiceProvider __w_41_87 = __ctx5;
                global::Avalonia.Data.BindingBase __w_42_88 = __w_40_86.ProvideValue(__w_41_87);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__w_38_85).Bind(__w_39_85, __w_42_88);
                ((global::Avalonia.AvaloniaObject)__w_27_77).SetValue<string>(global::Avalonia.Automation.AutomationProperties.NameProperty, "Line up", global::Avalonia.Data.BindingPriority.Template);
                // This pop ends the button's parent scope before its EndInit, keeping the stack in
                // step with the nesting.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_26_67)).EndInit();
                global::Avalonia.Controls.Controls __w_43_93 = ((global::Avalonia.Controls.Panel)__w_14_44).Children;
                // The Track fills the Star row and turns the owning scroll bar's range and value
                // into a thumb position and size.
                global::Avalonia.Controls.Primitives.Track __w_44_94 = new global::Avalonia.Controls.Primitives.Track();
                global::Avalonia.Controls.Primitives.Track __w_45_94 = __w_44_94;
                ((global::System.ComponentModel.ISupportInitialize)(__w_44_94)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__w_43_93).Add((global::Avalonia.Controls.Control)__w_44_94);
                global::Avalonia.Controls.Primitives.Track __w_46_94 = __w_45_94;
                global::Avalonia.Controls.Primitives.Track __w_47_96 = __w_46_94;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx6 = __ctx5;
                // The Track is pushed before its bindings, page buttons and thumb are set up, so
                // their theme lookups see the Track as nearest parent.
                context.PushParent(__w_47_96);
                global::Avalonia.Controls.Primitives.Track __w_48_110 = __w_47_96;
                ((global::Avalonia.AvaloniaObject)__w_48_110).SetValue<int>(global::Avalonia.Controls.Grid.RowProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.MinimumProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.RangeBase.MinimumProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.MaximumProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.RangeBase.MaximumProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.ValueProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.RangeBase.ValueProperty){Mode = Avalonia.Data.BindingMode.TwoWay}.ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.DeferThumbDragProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.ScrollViewer.IsDeferredScrollingEnabledProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.ViewportSizeProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.ScrollBar.ViewportSizeProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).Bind(global::Avalonia.Controls.Primitives.Track.OrientationProperty, new global::Avalonia.Data.TemplateBinding(global::Avalonia.Controls.Primitives.ScrollBar.OrientationProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)__w_48_110).SetValue<bool>(global::Avalonia.Controls.Primitives.Track.IsDirectionReversedProperty, true, global::Avalonia.Data.BindingPriority.Template);
                // Only the Value binding is two-way, so dragging the thumb writes the new position
                // back to the scroll bar, while Minimum, Maximum, ViewportSize and Orientation
                // flow only into the track. DeferThumbDrag reads the ScrollViewer
                // deferred-scrolling attached property from the templated parent.
                // IsDirectionReversed is fixed to true, which flips which end of the track holds
                // the minimum.
                global::Avalonia.Controls.Primitives.Track __w_49_121 = __w_48_110;
                global::Avalonia.StyledProperty<global::Avalonia.Controls.Button> __w_50_121 = global::Avalonia.Controls.Primitives.Track.DecreaseButtonProperty;
                // DecreaseButton is a property of the Track, not a panel child, so this page
                // button is stored with SetValue rather than added to a Children list. No row or
                // size is set on it because the Track arranges it beside the thumb.
                global::Avalonia.Controls.RepeatButton __w_51_121 = new global::Avalonia.Controls.RepeatButton();
                global::Avalonia.Controls.RepeatButton __w_52_121 = __w_51_121;
                ((global::System.ComponentModel.ISupportInitialize)(__w_51_121)).BeginInit();
                ((global::Avalonia.AvaloniaObject)__w_49_121).SetValue<global::Avalonia.Controls.Button>(__w_50_121, (global::Avalonia.Controls.Button)__w_51_121, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_53_121 = __w_52_121;
                global::Avalonia.Controls.RepeatButton __w_54_123 = __w_53_121;
                context.PushParent(__w_54_123);
                global::Avalonia.Controls.RepeatButton __w_55_133 = __w_54_123;
                __w_54_123.Name = "PART_PageUpButton";
                __routedNameRegisterHelper0 = __w_54_123;
                context.AvaloniaNameScope.Register("PART_PageUpButton", __routedNameRegisterHelper0);
                global::Avalonia.Controls.RepeatButton __w_56_134 = __w_55_133;
                global::Avalonia.Data.BindingPriority __w_57_135 = global::Avalonia.Data.BindingPriority.Template;
                // Both page buttons use the PantryDeskScrollBarPageButton theme and, like the line
                // buttons, are not focusable. Only their names and automation names differ.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __w_58_136 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"PantryDeskScrollBarPageButton");
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx7 = __ctx6;
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                global::System.IServiceProvider __w_59_136 = __ctx7;
                object __w_60_136 = __w_58_136.ProvideValue(__w_59_136);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.grw(__w_56_134, __w_57_135, __w_60_136);
                ((global::Avalonia.AvaloniaObject)__w_55_133).SetValue<bool>(global::Avalonia.Input.InputElement.FocusableProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_55_133).SetValue<string>(global::Avalonia.Automation.AutomationProperties.NameProperty, "Page up", global::Avalonia.Data.BindingPriority.Template);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_54_123)).EndInit();
                global::Avalonia.Controls.Primitives.Track __w_61_143 = __w_48_110;
                // IncreaseButton is filled the same way as DecreaseButton, with
                // PART_PageDownButton placed on the other side of the thumb.
                global::Avalonia.StyledProperty<global::Avalonia.Controls.Button> __w_62_143 = global::Avalonia.Controls.Primitives.Track.IncreaseButtonProperty;
                global::Avalonia.Controls.RepeatButton __w_63_143 = new global::Avalonia.Controls.RepeatButton();
                global::Avalonia.Controls.RepeatButton __w_64_143 = __w_63_143;
                ((global::System.ComponentModel.ISupportInitialize)(__w_63_143)).BeginInit();
                ((global::Avalonia.AvaloniaObject)__w_61_143).SetValue<global::Avalonia.Controls.Button>(__w_62_143, (global::Avalonia.Controls.Button)__w_63_143, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_65_143 = __w_64_143;
                global::Avalonia.Controls.RepeatButton __w_66_145 = __w_65_143;
                context.PushParent(__w_66_145);
                global::Avalonia.Controls.RepeatButton __w_67_155 = __w_66_145;
                __w_66_145.Name = "PART_PageDownButton";
                __routedNameRegisterHelper0 = __w_66_145;
                context.AvaloniaNameScope.Register("PART_PageDownButton", __routedNameRegisterHelper0);
                global::Avalonia.Controls.RepeatButton __w_68_156 = __w_67_155;
                global::Avalonia.Data.BindingPriority __w_69_157 = global::Avalonia.Data.BindingPriority.Template;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __w_70_158 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"PantryDeskScrollBarPageButton");
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx8 = __ctx7;
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                global::System.IServiceProvider __w_71_158 = __ctx8;
                object __w_72_158 = __w_70_158.ProvideValue(__w_71_158);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.grw(__w_68_156, __w_69_157, __w_72_158);
                ((global::Avalonia.AvaloniaObject)__w_67_155).SetValue<bool>(global::Avalonia.Input.InputElement.FocusableProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_67_155).SetValue<string>(global::Avalonia.Automation.AutomationProperties.NameProperty, "Page down", global::Avalonia.Data.BindingPriority.Template);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_66_145)).EndInit();
                global::Avalonia.Controls.Primitives.Track __w_73_165 = __w_48_110;
                // The Thumb goes into the Track's Thumb property and is sized by the Track from
                // the viewport-to-range ratio. For example, with Minimum 0, Maximum 300 and
                // ViewportSize 100, the thumb takes about a quarter of the track length.
                global::Avalonia.Controls.Primitives.Thumb __w_74_166 = new global::Avalonia.Controls.Primitives.Thumb();
                global::Avalonia.Controls.Primitives.Thumb __w_75_166 = __w_74_166;
                ((global::System.ComponentModel.ISupportInitialize)(__w_74_166)).BeginInit();
                __w_73_165.Thumb = __w_74_166;
                global::Avalonia.Controls.Primitives.Thumb __w_76_166 = __w_75_166;
                global::Avalonia.Controls.Primitives.Thumb __w_77_168 = __w_76_166;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx9 = __ctx8;
                context.PushParent(__w_77_168);
                global::Avalonia.Controls.Primitives.Thumb __w_78_182 = __w_77_168;
                global::Avalonia.Controls.Primitives.Thumb __w_79_184 = __w_78_182;
                global::Avalonia.Data.BindingPriority __w_80_185 = global::Avalonia.Data.BindingPriority.Template;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __w_81_186 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"PantryDeskScrollBarThumb");
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx10 = __ctx9;
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                global::System.IServiceProvider __w_82_186 = __ctx10;
                object __w_83_186 = __w_81_186.ProvideValue(__w_82_186);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.grw(__w_79_184, __w_80_185, __w_83_186);
                global::Avalonia.Controls.Primitives.Thumb __w_84_188 = __w_78_182;
                global::Avalonia.StyledProperty<double> __w_85_188 = Avalonia.Layout.Layoutable.WidthProperty;
                // Thumb width follows ScrollBarThumbThickness, a different resource from the
                // ScrollBarThickness used by the line buttons, so the thumb's width can differ
                // from the bar's.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension __w_86_189 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThumbThickness");
                context.ProvideTargetProperty = Avalonia.Layout.Layoutable.WidthProperty;
                global::System.IServiceProvider __w_87_191 = __ctx10;
                global::Avalonia.Data.BindingBase __w_88_192 = __w_86_189.ProvideValue(__w_87_191);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__w_84_188).Bind(__w_85_188, __w_88_192);
                ((global::Avalonia.AvaloniaObject)__w_78_182).SetValue<double>(global::Avalonia.Layout.Layoutable.MinHeightProperty, 24d, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_78_182).SetValue<global::Avalonia.Thickness>(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0d, 4d, 0d, 4d), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_78_182).SetValue<string>(global::Avalonia.Automation.AutomationProperties.NameProperty, "Position", global::Avalonia.Data.BindingPriority.Template);
                // The MinHeight of 24 above keeps the thumb at least 24 pixels tall even when the
                // viewport is tiny against the range. The margin insets it 4 pixels at the top and
                // bottom of its slot. This pop closes the Thumb's scope before its EndInit.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_77_168)).EndInit();
                // Closing the Track's scope returns the parent stack to the inner Grid before the
                // last row is built.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_47_96)).EndInit();
                global::Avalonia.Controls.Controls __w_89_199 = ((global::Avalonia.Controls.Panel)__w_14_44).Children;
                // PART_LineDownButton mirrors the line-up button in row 2. It has the same theme,
                // centering, focus setting and ScrollBarThickness bindings, and differs only in
                // its name and automation name.
                global::Avalonia.Controls.RepeatButton __w_90_200 = new global::Avalonia.Controls.RepeatButton();
                global::Avalonia.Controls.RepeatButton __w_91_200 = __w_90_200;
                ((global::System.ComponentModel.ISupportInitialize)(__w_90_200)).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)__w_89_199).Add((global::Avalonia.Controls.Control)__w_90_200);
                global::Avalonia.Controls.RepeatButton __w_92_200 = __w_91_200;
                global::Avalonia.Controls.RepeatButton __w_93_202 = __w_92_200;
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx11 = __ctx10;
                context.PushParent(__w_93_202);
                global::Avalonia.Controls.RepeatButton __w_94_212 = __w_93_202;
                __w_93_202.Name = "PART_LineDownButton";
                __routedNameRegisterHelper0 = __w_93_202;
                context.AvaloniaNameScope.Register("PART_LineDownButton", __routedNameRegisterHelper0);
                ((global::Avalonia.AvaloniaObject)__w_94_212).SetValue<global::Avalonia.Layout.HorizontalAlignment>(global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, global::Avalonia.Layout.HorizontalAlignment.Center, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_95_213 = __w_94_212;
                global::Avalonia.Data.BindingPriority __w_96_214 = global::Avalonia.Data.BindingPriority.Template;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension __w_97_215 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"PantryDeskScrollBarLineButton");
                XamlIlContext.Context<global::Avalonia.Styling.Styles> __ctx12 = __ctx11;
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                global::System.IServiceProvider __w_98_215 = __ctx12;
                object __w_99_215 = __w_97_215.ProvideValue(__w_98_215);
                context.ProvideTargetProperty = null;
                XamlDynamicSetters.grw(__w_95_213, __w_96_214, __w_99_215);
                ((global::Avalonia.AvaloniaObject)__w_94_212).SetValue<int>(global::Avalonia.Controls.Grid.RowProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)__w_94_212).SetValue<bool>(global::Avalonia.Input.InputElement.FocusableProperty, false, global::Avalonia.Data.BindingPriority.Template);
                global::Avalonia.Controls.RepeatButton __w_100_215 = __w_94_212;
                global::Avalonia.StyledProperty<double> __w_101_215 = Avalonia.Layout.Layoutable.MinWidthProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension __w_102_216 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                context.ProvideTargetProperty = Avalonia.Layout.Layoutable.MinWidthProperty;
                global::System.IServiceProvider __w_103_218 = __ctx12;
                global::Avalonia.Data.BindingBase __w_104_219 = __w_102_216.ProvideValue(__w_103_218);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__w_100_215).Bind(__w_101_215, __w_104_219);
                global::Avalonia.Controls.RepeatButton __w_105_220 = __w_94_212;
                global::Avalonia.StyledProperty<double> __w_106_220 = Avalonia.Layout.Layoutable.HeightProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension __w_107_221 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                context.ProvideTargetProperty = Avalonia.Layout.Layoutable.HeightProperty;
                global::System.IServiceProvider __w_108_222 = __ctx12;
                global::Avalonia.Data.BindingBase __w_109_223 = __w_107_221.ProvideValue(__w_108_222);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)__w_105_220).Bind(__w_106_220, __w_109_223);
                ((global::Avalonia.AvaloniaObject)__w_94_212).SetValue<string>(global::Avalonia.Automation.AutomationProperties.NameProperty, "Line down", global::Avalonia.Data.BindingPriority.Template);
                // The pops from here on unwind the line-down button, the inner Grid, the Border
                // and the root, each followed by that element's EndInit. The outermost EndInit
                // therefore runs last, after every descendant is complete.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_93_202)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_13_30)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__w_7_18)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(__rootAssignHelper0)).EndInit();
                // The root Grid is returned as an object, and the named parts remain reachable
                // through the context's name scope.
                return rootobj;
            }
        }
    }
}
