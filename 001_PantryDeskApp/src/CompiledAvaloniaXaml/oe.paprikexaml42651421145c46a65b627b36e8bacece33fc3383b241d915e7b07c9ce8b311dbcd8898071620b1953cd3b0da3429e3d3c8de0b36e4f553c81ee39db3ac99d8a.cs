/*
 * Builds the ControlTheme for CalendarDayButton and returns it from Build_1. The theme has base
 * setters for colour, font, alignment, minimum size, padding and focusability, plus a Template
 * setter whose visual tree is built later by Build_2. After those comes a long run of nested
 * styles keyed on the button's pseudo-classes, such as :pointerover, :pressed, :selected, :today,
 * :inactive, :blackout and :dayfocused. One context is created from the incoming service provider
 * and carried through every StaticResource lookup; each theme, style or setter is pushed as the
 * current parent before a lookup and popped afterwards. The nested styles are added in a
 * deliberate order, because when two matching styles set the same property, the one added later
 * wins.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class oe
    {
        private partial class XamlClosure_5
        {
            /// <summary>
            /// Produces the whole theme in one pass and returns it as object. Every brush and font
            /// that comes from a resource key is resolved here, once, through
            /// StaticResourceExtension.ProvideValue, so a change to that resource entry after the
            /// theme is built is not picked up by this theme. Setters with literal values (numbers,
            /// enums, booleans, the Background brush) need no lookup and are created directly in
            /// object initializers without touching the parent stack.
            /// </summary>
            public static unsafe object Build_1(global::System.IServiceProvider sp)
            {
                // __p carries the parent stack and the ProvideTargetProperty slot that every
                // ProvideValue call below reads, so it must exist before the first push and be the
                // provider handed to each lookup.
                var __p = CreateContext(sp);
                var obj = new global::Avalonia.Styling.ControlTheme();
                global::Avalonia.Styling.ControlTheme obj2;
                // The theme is the first parent pushed, and it is popped only just before the
                // return. Every lookup in between therefore sees the theme at the bottom of the
                // parent stack, with the current style and setter above it.
                __p.PushParent((obj2 = obj));
                // TargetType restricts the theme to CalendarDayButton. The setters below name
                // properties declared on TemplatedControl, Layoutable, ContentControl,
                // InputElement and Visual, which the button inherits, so they can be applied to
                // it.
                obj2.TargetType = typeof(global::Avalonia.Controls.Primitives.CalendarDayButton);
                // obj3, obj5 and the later objNN aliases all point at the same ControlTheme as
                // obj2. Add(SetterBase) puts an entry in the theme's Setters, and Add(IStyle) puts
                // one in its Children, so every alias feeds the single theme that is returned.
                var obj3 = obj2;
                var obj5 = obj2;
                // The Setter is created and pushed before its Value is resolved, so the resource
                // lookup sees the setter as its immediate parent, with the theme beneath it.
                var obj6 = new global::Avalonia.Styling.Setter();
                global::Avalonia.Styling.Setter obj4 = obj6;
                __p.PushParent(obj4);
                // The base Foreground is SoilBrush. Every state style further down either
                // reapplies SoilBrush or replaces it with WheatBrush, RoosterBrush or
                // SoilMutedBrush.
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                global::Avalonia.Styling.Setter obj7 = obj4;
                // The key is passed as a plain string; StaticResourceExtension resolves it through
                // the context when ProvideValue is called, not when the extension is constructed.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"SoilBrush");
                // ProvideTargetProperty is filled from XamlIlHelpers.dvt() just for this one
                // ProvideValue call and reset to default right after it. Each lookup below repeats
                // the same set-resolve-reset sequence, so no lookup sees a target left over from
                // the previous one.
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj9 = (global::Avalonia.Styling.Setter)obj7;
                // The lookup happens here, with the setter and the theme on the parent stack.
                // Whatever object the key resolves to becomes the setter's value unchanged.
                object obj10 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj8).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj9.Value = (object)obj10;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj5).Add((global::Avalonia.Styling.SetterBase)obj6);
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // Background is set from a literal packed colour wrapped in an
                    // ImmutableSolidColorBrush rather than from a resource key. It needs no parent
                    // push, and being immutable, the one brush instance can be held by every day
                    // button that uses this theme.
                    @Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    @Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush((uint)16777215)
                });
                // This section repeats the push, set-target, resolve, reset and pop sequence from
                // the Foreground setter, this time for FontFamily.
                var obj11 = obj3;
                var obj13 = new global::Avalonia.Styling.Setter();
                obj4 = obj13;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty;
                global::Avalonia.Styling.Setter obj14 = obj4;
                // FontFamily comes from the InterFontFamily resource. If that key resolves to
                // something else, only this setter's value changes.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj15 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"InterFontFamily");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj16 = (global::Avalonia.Styling.Setter)obj14;
                object obj17 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj15).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj16.Value = (object)obj17;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj11).Add((global::Avalonia.Styling.SetterBase)obj13);
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // FontSize is a double property, so the value is written as 13.0. The same
                    // applies to the MinWidth and MinHeight values below.
                    @Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                    @Value = 13.0
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // The two alignment setters centre the button inside the space its parent
                    // gives it, so a cell wider or taller than the button leaves equal gaps on
                    // both sides.
                    @Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty,
                    @Value = global::Avalonia.Layout.HorizontalAlignment.Center
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty,
                    @Value = global::Avalonia.Layout.VerticalAlignment.Center
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // The two content alignment setters centre the day number inside the button
                    // itself, separately from where the button sits in its cell.
                    @Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty,
                    @Value = global::Avalonia.Layout.HorizontalAlignment.Center
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty,
                    @Value = global::Avalonia.Layout.VerticalAlignment.Center
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // With MinWidth and MinHeight at 36 and Padding of 6,4,6,4, a button at its
                    // minimum size leaves 36 - 6 - 6 = 24 units of width and 36 - 4 - 4 = 28 units
                    // of height for the content presenter.
                    @Property = global::Avalonia.Layout.Layoutable.MinWidthProperty,
                    @Value = 36.0
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Layout.Layoutable.MinHeightProperty,
                    @Value = 36.0
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // The Thickness arguments are left, top, right, bottom, so horizontal padding
                    // is 6 and vertical padding is 4.
                    @Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                    @Value = new global::Avalonia.Thickness(6.0, 4.0, 6.0, 4.0)
                });
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // Focusable is false, so the day button itself does not take keyboard focus.
                    // The :dayfocused style at the end also hides FocusVisual, so that indicator
                    // is not shown by this theme either.
                    @Property = global::Avalonia.Input.InputElement.FocusableProperty,
                    @Value = false
                });
                // The Template setter section pushes two parents in turn: the setter, then the
                // ControlTemplate. It pops them in reverse order, so the template is off the stack
                // before the setter's Value is assigned.
                var obj18 = obj3;
                var obj20 = new global::Avalonia.Styling.Setter();
                obj4 = obj20;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                global::Avalonia.Styling.Setter obj21 = obj4;
                // A single ControlTemplate instance becomes the setter's value. Per-button
                // controls come from its deferred Content, not from this object.
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate obj22 = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                global::Avalonia.Markup.Xaml.Templates.ControlTemplate obj19;
                __p.PushParent((obj19 = obj22));
                // Content is a deferred factory wrapping a function pointer to Build_2 together
                // with the current context __p, so no template controls are created here. Each
                // time a day button applies the template, the factory calls Build_2 to build a
                // fresh tree for that button. The nested styles below target named parts of that
                // tree (PART_ContentPresenter, Background, SelectedBackground, TodayBackground,
                // BlackoutVisual, FocusVisual). A part that the tree does not contain is simply
                // not matched.
                obj19.@Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((global::System.IntPtr)(delegate* <global::System.IServiceProvider, object>)&Build_2, __p);
                __p.PopParent();
                ((global::Avalonia.Styling.Setter)obj21).@Value = (object)obj22;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj18).Add((global::Avalonia.Styling.SetterBase)obj20);
                // The nested styles start here. Each one is pushed as a parent, given a selector,
                // filled with one setter, popped, and added to the theme's Children. Order matters
                // from this point: if a button matches two styles that set the same property, the
                // style added later supplies the value.
                var obj23 = obj3;
                var obj25 = new global::Avalonia.Styling.Style();
                var obj24 = obj25;
                __p.PushParent(obj24);
                // Selectors.Nesting(null) stands for the button the theme is applied to, written ^
                // in selector text. Class then appends a pseudo-class, so this selector reads
                // ^:pointerover and matches while the pointer is over the button.
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pointerover");
                var obj26 = obj24;
                var obj28 = new global::Avalonia.Styling.Setter();
                obj4 = obj28;
                __p.PushParent(obj4);
                // While hovered, the button's own Foreground switches from SoilBrush to
                // WheatBrush.
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj29 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj30 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj31 = obj29;
                object obj32 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj30).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj31.Value = (object)obj32;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj26).Add((global::Avalonia.Styling.SetterBase)obj28);
                // The style is popped only after its setter has been added, mirroring the setter's
                // own push and pop inside it.
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj23).Add((global::Avalonia.Styling.IStyle)obj25);
                // This companion style sets Foreground on the content presenter inside the
                // template, not only on the button. The presenter therefore receives WheatBrush
                // from a style aimed at it directly, instead of only through inheritance from the
                // button.
                var obj33 = obj3;
                var obj35 = new global::Avalonia.Styling.Style();
                obj24 = obj35;
                __p.PushParent(obj24);
                // The selector is built inside out. Nesting gives ^; Class gives ^:pointerover;
                // Template gives ^:pointerover /template/; OfType adds ContentPresenter; Name adds
                // #PART_ContentPresenter. The result matches only a presenter with that name
                // inside the hovered button's template.
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj36 = obj24;
                var obj38 = new global::Avalonia.Styling.Setter();
                obj4 = obj38;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj39 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj40 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj41 = obj39;
                object obj42 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj40).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj41.Value = (object)obj42;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj36).Add((global::Avalonia.Styling.SetterBase)obj38);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj33).Add((global::Avalonia.Styling.IStyle)obj35);
                // While hovered, the template Rectangle named Background is hidden. Because its
                // setter value is a literal, this style is built in one initializer with no parent
                // pushes.
                var obj43 = obj3;
                var obj44 = new global::Avalonia.Styling.Style
                {
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pointerover")), typeof(global::Avalonia.Controls.Shapes.Rectangle)), "Background")
                };
                ((global::Avalonia.Styling.StyleBase)obj44).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // With IsVisible false, the rectangle is neither rendered nor hit-tested while
                    // the style matches. When the pointer leaves, the style stops matching and the
                    // rectangle goes back to its template value.
                    @Property = global::Avalonia.Visual.IsVisibleProperty,
                    @Value = false
                }));
                ((global::Avalonia.Styling.StyleBase)obj43).Add((global::Avalonia.Styling.IStyle)obj44);
                // :pressed uses the same WheatBrush as :pointerover. A pressed button that is also
                // hovered therefore gets Wheat from whichever of the two was added later, which is
                // the same brush either way.
                var obj45 = obj3;
                var obj47 = new global::Avalonia.Styling.Style();
                obj24 = obj47;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pressed");
                var obj48 = obj24;
                var obj50 = new global::Avalonia.Styling.Setter();
                obj4 = obj50;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj51 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj52 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj53 = obj51;
                object obj54 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj52).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj53.Value = (object)obj54;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj48).Add((global::Avalonia.Styling.SetterBase)obj50);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj45).Add((global::Avalonia.Styling.IStyle)obj47);
                // Pressing hides the same Background rectangle that hovering hides, so the
                // rectangle stays hidden for the whole press, whether or not the pointer is still
                // over the button.
                var obj55 = obj3;
                var obj56 = new global::Avalonia.Styling.Style
                {
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":pressed")), typeof(global::Avalonia.Controls.Shapes.Rectangle)), "Background")
                };
                ((global::Avalonia.Styling.StyleBase)obj56).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Visual.IsVisibleProperty,
                    @Value = false
                }));
                ((global::Avalonia.Styling.StyleBase)obj55).Add((global::Avalonia.Styling.IStyle)obj56);
                // :selected reapplies SoilBrush. Because it is added after :pointerover and
                // :pressed, a selected day under the pointer would take Soil from this style. That
                // is why explicit :selected:pointerover styles follow below.
                var obj57 = obj3;
                var obj59 = new global::Avalonia.Styling.Style();
                obj24 = obj59;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected");
                var obj60 = obj24;
                var obj62 = new global::Avalonia.Styling.Setter();
                obj4 = obj62;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj63 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj64 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"SoilBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj65 = obj63;
                object obj66 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj64).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj65.Value = (object)obj66;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj60).Add((global::Avalonia.Styling.SetterBase)obj62);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj57).Add((global::Avalonia.Styling.IStyle)obj59);
                // The presenter inside a selected day also gets SoilBrush, overriding the Wheat
                // that the earlier hover presenter style would give it.
                var obj67 = obj3;
                var obj69 = new global::Avalonia.Styling.Style();
                obj24 = obj69;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj70 = obj24;
                var obj72 = new global::Avalonia.Styling.Setter();
                obj4 = obj72;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj73 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj74 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"SoilBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj75 = obj73;
                object obj76 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj74).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj75.Value = (object)obj76;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj70).Add((global::Avalonia.Styling.SetterBase)obj72);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj67).Add((global::Avalonia.Styling.IStyle)obj69);
                // This style matches the Rectangle named SelectedBackground inside the template of
                // a selected button.
                var obj77 = obj3;
                var obj78 = new global::Avalonia.Styling.Style
                {
                    // Selection shows the SelectedBackground rectangle. A selected day is marked
                    // by that fill, not by its text colour.
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected")), typeof(global::Avalonia.Controls.Shapes.Rectangle)), "SelectedBackground")
                };
                ((global::Avalonia.Styling.StyleBase)obj78).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // The setter forces IsVisible to true only while :selected holds. Once the
                    // button is deselected, the style stops matching and the rectangle returns to
                    // whatever its template gives it.
                    @Property = global::Avalonia.Visual.IsVisibleProperty,
                    @Value = true
                }));
                ((global::Avalonia.Styling.StyleBase)obj77).Add((global::Avalonia.Styling.IStyle)obj78);
                // This style restores the hover colour for a selected day. Trace a day that is
                // both selected and hovered: :pointerover gives Wheat, the later :selected gives
                // Soil, and this still later ^:selected:pointerover gives Wheat, so the day shows
                // Wheat.
                var obj79 = obj3;
                var obj81 = new global::Avalonia.Styling.Style();
                obj24 = obj81;
                __p.PushParent(obj24);
                // Two nested Class calls give ^:selected:pointerover. Both pseudo-classes must be
                // present at once; a day that is only selected or only hovered is not matched.
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected"), ":pointerover");
                var obj82 = obj24;
                var obj84 = new global::Avalonia.Styling.Setter();
                obj4 = obj84;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj85 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj86 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj87 = obj85;
                object obj88 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj86).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj87.Value = (object)obj88;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj82).Add((global::Avalonia.Styling.SetterBase)obj84);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj79).Add((global::Avalonia.Styling.IStyle)obj81);
                // This is the presenter-side twin of the rule above. Inside a selected, hovered
                // day, it overrides the Soil from the :selected presenter style with Wheat.
                var obj89 = obj3;
                var obj91 = new global::Avalonia.Styling.Style();
                obj24 = obj91;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj92 = obj24;
                var obj94 = new global::Avalonia.Styling.Setter();
                obj4 = obj94;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj95 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj96 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj97 = obj95;
                object obj98 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj96).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj97.Value = (object)obj98;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj92).Add((global::Avalonia.Styling.SetterBase)obj94);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj89).Add((global::Avalonia.Styling.IStyle)obj91);
                // For a selected day that is being pressed, the presenter gets WheatBrush. Because
                // this style comes after the :selected presenter style, it replaces Soil while the
                // press lasts.
                var obj99 = obj3;
                var obj100 = new global::Avalonia.Styling.Style();
                obj24 = obj100;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":selected"), ":pressed")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj100a = obj24;
                var obj100b = new global::Avalonia.Styling.Setter();
                obj4 = obj100b;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj100c = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj100d = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj100e = obj100c;
                object obj100f = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj100d).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj100e.Value = (object)obj100f;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj100a).Add((global::Avalonia.Styling.SetterBase)obj100b);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj99).Add((global::Avalonia.Styling.IStyle)obj100);
                // :today uses RoosterBrush. Because it comes after every :selected style, a day
                // that is both today and selected gets Rooster rather than Soil, unless a later
                // style matches.
                var obj101 = obj3;
                var obj103 = new global::Avalonia.Styling.Style();
                obj24 = obj103;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today");
                var obj104 = obj24;
                var obj106 = new global::Avalonia.Styling.Setter();
                obj4 = obj106;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj107 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj108 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RoosterBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj109 = obj107;
                object obj110 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj108).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj109.Value = (object)obj110;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj104).Add((global::Avalonia.Styling.SetterBase)obj106);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj101).Add((global::Avalonia.Styling.IStyle)obj103);
                // On the current day, the template Rectangle named TodayBackground is hidden while
                // :today holds. The day is marked by the Rooster text colour set just above.
                var obj111 = obj3;
                var obj112 = new global::Avalonia.Styling.Style
                {
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today")), typeof(global::Avalonia.Controls.Shapes.Rectangle)), "TodayBackground")
                };
                ((global::Avalonia.Styling.StyleBase)obj112).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Visual.IsVisibleProperty,
                    @Value = false
                }));
                ((global::Avalonia.Styling.StyleBase)obj111).Add((global::Avalonia.Styling.IStyle)obj112);
                // The presenter inside today's button also gets RoosterBrush, overriding the Soil
                // or Wheat from the earlier presenter styles that match the same button.
                var obj113 = obj3;
                var obj115 = new global::Avalonia.Styling.Style();
                obj24 = obj115;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj116 = obj24;
                var obj118 = new global::Avalonia.Styling.Setter();
                obj4 = obj118;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj119 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj120 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RoosterBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj121 = obj119;
                object obj122 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj120).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj121.Value = (object)obj122;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj116).Add((global::Avalonia.Styling.SetterBase)obj118);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj113).Add((global::Avalonia.Styling.IStyle)obj115);
                // Hover has to be restated for today. Otherwise :today, being added after
                // :pointerover, would keep a hovered current day in Rooster. With this style,
                // ^:today:pointerover gives Wheat.
                var obj123 = obj3;
                var obj125 = new global::Avalonia.Styling.Style();
                obj24 = obj125;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":pointerover");
                var obj126 = obj24;
                var obj128 = new global::Avalonia.Styling.Setter();
                obj4 = obj128;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj129 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj130 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj131 = obj129;
                object obj132 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj130).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj131.Value = (object)obj132;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj126).Add((global::Avalonia.Styling.SetterBase)obj128);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj123).Add((global::Avalonia.Styling.IStyle)obj125);
                // This is the presenter twin of ^:today:pointerover. It is needed for the same
                // reason, since the :today presenter style would otherwise override the earlier
                // hover presenter style.
                var obj133 = obj3;
                var obj135 = new global::Avalonia.Styling.Style();
                obj24 = obj135;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj136 = obj24;
                var obj138 = new global::Avalonia.Styling.Setter();
                obj4 = obj138;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj139 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj140 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj141 = obj139;
                object obj142 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj140).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj141.Value = (object)obj142;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj136).Add((global::Avalonia.Styling.SetterBase)obj138);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj133).Add((global::Avalonia.Styling.IStyle)obj135);
                // ^:today:selected restates Rooster. It comes after ^:today:pointerover, so on its
                // own it would turn a hovered, selected current day back to Rooster. The
                // triple-class style below answers that.
                var obj143 = obj3;
                var obj145 = new global::Avalonia.Styling.Style();
                obj24 = obj145;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":selected");
                var obj146 = obj24;
                var obj148 = new global::Avalonia.Styling.Setter();
                obj4 = obj148;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj149 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj150 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RoosterBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj151 = obj149;
                object obj152 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj150).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj151.Value = (object)obj152;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj146).Add((global::Avalonia.Styling.SetterBase)obj148);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj143).Add((global::Avalonia.Styling.IStyle)obj145);
                // Inside a selected current day, the presenter gets RoosterBrush, overriding the
                // Wheat a hovered or pressed selected presenter would otherwise keep from earlier
                // styles.
                var obj153 = obj3;
                var obj155 = new global::Avalonia.Styling.Style();
                obj24 = obj155;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":selected")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj156 = obj24;
                var obj158 = new global::Avalonia.Styling.Setter();
                obj4 = obj158;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj159 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj160 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"RoosterBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj161 = obj159;
                object obj162 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj160).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj161.Value = (object)obj162;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj156).Add((global::Avalonia.Styling.SetterBase)obj158);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj153).Add((global::Avalonia.Styling.IStyle)obj155);
                // Trace a current day that is selected and hovered. ^:today:pointerover gives
                // Wheat, then the later ^:today:selected gives Rooster, then this
                // ^:today:selected:pointerover, added last of the three, gives Wheat. The day
                // shows Wheat.
                var obj163 = obj3;
                var obj165 = new global::Avalonia.Styling.Style();
                obj24 = obj165;
                __p.PushParent(obj24);
                // Three nested Class calls require :today, :selected and :pointerover all at once
                // on the button.
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":selected"), ":pointerover");
                var obj166 = obj24;
                var obj168 = new global::Avalonia.Styling.Setter();
                obj4 = obj168;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj169 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj170 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj171 = obj169;
                object obj172 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj170).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj171.Value = (object)obj172;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj166).Add((global::Avalonia.Styling.SetterBase)obj168);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj163).Add((global::Avalonia.Styling.IStyle)obj165);
                // This presenter style completes the today, selected and hover combination, giving
                // the presenter Wheat as well.
                var obj173 = obj3;
                var obj175 = new global::Avalonia.Styling.Style();
                obj24 = obj175;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":today"), ":selected"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj176 = obj24;
                var obj178 = new global::Avalonia.Styling.Setter();
                obj4 = obj178;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj179 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj180 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj181 = obj179;
                object obj182 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj180).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj181.Value = (object)obj182;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj176).Add((global::Avalonia.Styling.SetterBase)obj178);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj173).Add((global::Avalonia.Styling.IStyle)obj175);
                // :inactive uses SoilMutedBrush. Because it comes after all :today and :selected
                // styles, a day matching :inactive as well as one of those gets the muted colour
                // for both the button and, below, the presenter.
                var obj183 = obj3;
                var obj185 = new global::Avalonia.Styling.Style();
                obj24 = obj185;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive");
                var obj186 = obj24;
                var obj188 = new global::Avalonia.Styling.Setter();
                obj4 = obj188;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj189 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj190 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"SoilMutedBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj191 = obj189;
                object obj192 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj190).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj191.Value = (object)obj192;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj186).Add((global::Avalonia.Styling.SetterBase)obj188);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj183).Add((global::Avalonia.Styling.IStyle)obj185);
                // The presenter of an inactive day also gets SoilMutedBrush, replacing any earlier
                // presenter colour that matches the same button.
                var obj193 = obj3;
                var obj195 = new global::Avalonia.Styling.Style();
                obj24 = obj195;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj196 = obj24;
                var obj198 = new global::Avalonia.Styling.Setter();
                obj4 = obj198;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj199 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj200 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"SoilMutedBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj201 = obj199;
                object obj202 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj200).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj201.Value = (object)obj202;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj196).Add((global::Avalonia.Styling.SetterBase)obj198);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj193).Add((global::Avalonia.Styling.IStyle)obj195);
                // Without this style, an inactive day under the pointer would stay muted, since
                // :inactive was added after :pointerover. ^:inactive:pointerover, added later
                // still, brings back Wheat.
                var obj203 = obj3;
                var obj205 = new global::Avalonia.Styling.Style();
                obj24 = obj205;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive"), ":pointerover");
                var obj206 = obj24;
                var obj208 = new global::Avalonia.Styling.Setter();
                obj4 = obj208;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj209 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj210 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj211 = obj209;
                object obj212 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj210).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj211.Value = (object)obj212;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj206).Add((global::Avalonia.Styling.SetterBase)obj208);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj203).Add((global::Avalonia.Styling.IStyle)obj205);
                // This is the presenter twin of the inactive hover style, giving
                // PART_ContentPresenter Wheat as well.
                var obj213 = obj3;
                var obj215 = new global::Avalonia.Styling.Style();
                obj24 = obj215;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive"), ":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj216 = obj24;
                var obj218 = new global::Avalonia.Styling.Setter();
                obj4 = obj218;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj219 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj220 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj221 = obj219;
                object obj222 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj220).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj221.Value = (object)obj222;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj216).Add((global::Avalonia.Styling.SetterBase)obj218);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj213).Add((global::Avalonia.Styling.IStyle)obj215);
                // A pressed inactive day gets Wheat from this style, which is added after
                // :inactive and so overrides SoilMutedBrush while the press lasts.
                var obj223 = obj3;
                var obj225 = new global::Avalonia.Styling.Style();
                obj24 = obj225;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive"), ":pressed");
                var obj226 = obj24;
                var obj228 = new global::Avalonia.Styling.Setter();
                obj4 = obj228;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                var obj229 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj230 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj231 = obj229;
                object obj232 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj230).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj231.Value = (object)obj232;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj226).Add((global::Avalonia.Styling.SetterBase)obj228);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj223).Add((global::Avalonia.Styling.IStyle)obj225);
                // This presenter style makes a pressed inactive day's text Wheat too. It is the
                // last Foreground rule in the theme, so no later style can override it.
                var obj233 = obj3;
                var obj235 = new global::Avalonia.Styling.Style();
                obj24 = obj235;
                __p.PushParent(obj24);
                obj24.@Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":inactive"), ":pressed")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter)), "PART_ContentPresenter");
                var obj236 = obj24;
                var obj238 = new global::Avalonia.Styling.Setter();
                obj4 = obj238;
                __p.PushParent(obj4);
                obj4.@Property = global::Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty;
                var obj239 = obj4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension obj240 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"WheatBrush");
                __p.ProvideTargetProperty = global::XamlIlHelpers.dvt();
                global::Avalonia.Styling.Setter obj241 = obj239;
                object obj242 = (object)((global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension)obj240).ProvideValue((global::System.IServiceProvider)__p);
                __p.ProvideTargetProperty = default;
                obj241.Value = (object)obj242;
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj236).Add((global::Avalonia.Styling.SetterBase)obj238);
                __p.PopParent();
                ((global::Avalonia.Styling.StyleBase)obj233).Add((global::Avalonia.Styling.IStyle)obj235);
                // On a :blackout day, the template Path named BlackoutVisual is drawn at opacity
                // 0.3, that is, 30 percent opaque on the 0 to 1 scale. The button's text and other
                // parts keep their own opacity.
                var obj243 = obj3;
                var obj244 = new global::Avalonia.Styling.Style
                {
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":blackout")), typeof(global::Avalonia.Controls.Shapes.Path)), "BlackoutVisual")
                };
                ((global::Avalonia.Styling.StyleBase)obj244).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    // Opacity is a double; 0.3 leaves the path faint but still visible. When the
                    // :blackout class is removed, the path returns to its template opacity.
                    @Property = global::Avalonia.Visual.OpacityProperty,
                    @Value = 0.3
                }));
                ((global::Avalonia.Styling.StyleBase)obj243).Add((global::Avalonia.Styling.IStyle)obj244);
                // While :dayfocused holds, the template Rectangle named FocusVisual is hidden.
                // This style is added straight to obj3 without an alias, and it is the last child
                // of the theme.
                var obj245 = new global::Avalonia.Styling.Style
                {
                    @Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null), ":dayfocused")), typeof(global::Avalonia.Controls.Shapes.Rectangle)), "FocusVisual")
                };
                ((global::Avalonia.Styling.StyleBase)obj245).Add((global::Avalonia.Styling.SetterBase)((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter
                {
                    @Property = global::Avalonia.Visual.IsVisibleProperty,
                    @Value = false
                }));
                ((global::Avalonia.Styling.StyleBase)obj3).Add((global::Avalonia.Styling.IStyle)obj245);
                __p.PopParent();
                // The returned object is the same ControlTheme that every alias above added
                // setters and child styles to.
                return obj2;
            }
        }
    }
}

#pragma warning restore 1591
