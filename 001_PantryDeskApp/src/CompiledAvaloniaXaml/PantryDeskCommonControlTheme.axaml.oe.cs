/*
 * Builds control themes for a date and time picker: a flat RepeatButton theme whose template is
 * one named ContentPresenter, two RepeatButton themes that extend the theme stored under
 * "PantryDateTimePickerSpinnerButton" with an up or down arrow, and a TimePicker theme. Brushes,
 * fonts and sizes are static resources resolved through the provider given to each builder.
 * Templates and arrow content are wrapped in deferred factories that call Build_4, Build_8,
 * BuildUpArrow or BuildDownArrow when a control needs them. Nested styles reach into the built
 * template by type and by the PART_ names it registers.
 */
namespace CompiledAvaloniaXaml
{
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Presenters;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Controls.Shapes;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.Templates;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
    using global::Avalonia.Media;
    using global::Avalonia.Styling;

    public partial class oe
    {
        private partial class XamlClosure_10
        {
            /// <summary>
            /// Returns the RepeatButton theme: cream background, no border, soil-coloured
            /// foreground, stretched to fill its space. All three child styles target the presenter
            /// from Build_4 by the name PART_ContentPresenter, so renaming it in only one place
            /// turns off the hover, press and disabled looks.
            /// </summary>
            public static unsafe object Build_3(IServiceProvider provider)
            {
                return new ControlTheme
                {
                    TargetType = typeof(RepeatButton),
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("CreamBrush").ProvideValue(provider)),
                        new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                        new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("SoilBrush").ProvideValue(provider)),
                        new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                        new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                        {
                            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_4, provider)
                        }),
                    },
                    Children =
                    {
                        new Style
                        {
                            // Read from the inside out: start at the themed button, require
                            // :pointerover, step into its template, then match a ContentPresenter
                            // named PART_ContentPresenter. The pressed and disabled styles use the
                            // same chain with another pseudoclass.
                            Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter"),
                            Setters =
                            {
                                new Setter(ContentPresenter.BackgroundProperty, new StaticResourceExtension("CreamDarkBrush").ProvideValue(provider)),
                            },
                        },
                        new Style
                        {
                            Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":pressed")), typeof(ContentPresenter)), "PART_ContentPresenter"),
                            Setters =
                            {
                                new Setter(ContentPresenter.BackgroundProperty, new StaticResourceExtension("CreamDarkBrush").ProvideValue(provider)),
                            },
                        },
                        new Style
                        {
                            Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":disabled")), typeof(ContentPresenter)), "PART_ContentPresenter"),
                            Setters =
                            {
                                new Setter(Visual.OpacityProperty, 0.55),
                            },
                        },
                    },
                };
            }

            /// <summary>
            /// Builds the template tree for Build_3's theme: a single ContentPresenter that mirrors
            /// the button's background, border, content and foreground through template bindings,
            /// so setters on the button reach the presenter.
            /// </summary>
            public static object Build_4(IServiceProvider provider)
            {
                var presenter = new ContentPresenter();
                presenter.BeginInit();
                presenter.Name = "PART_ContentPresenter";
                // Registering the name in the template's name scope, when the provider offers one,
                // lets name-based selectors and lookups find this presenter; without a scope the
                // Name is set but not registered.
                if (provider.GetService(typeof(INameScope)) is INameScope nameScope)
                {
                    nameScope.Register("PART_ContentPresenter", presenter);
                }
                // Set at template priority, so content is centred in the button unless a
                // higher-priority value is applied to the presenter.
                presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                presenter.Bind(ContentPresenter.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                presenter.Bind(ContentPresenter.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                presenter.EndInit();
                return presenter;
            }

            /// <summary>
            /// Returns the up-spinner theme: the base spinner theme plus arrow content. The base
            /// theme is fetched by resource key while this theme is built, so that key must resolve
            /// through the provider.
            /// </summary>
            public static unsafe object Build_5(IServiceProvider provider)
            {
                return new ControlTheme
                {
                    TargetType = typeof(RepeatButton),
                    BasedOn = (ControlTheme)new StaticResourceExtension("PantryDateTimePickerSpinnerButton").ProvideValue(provider),
                    Setters =
                    {
                        new Setter(ContentControl.ContentProperty, new Template
                        {
                            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildUpArrow, provider)
                        }),
                    },
                };
            }

            /// <summary>
            /// Same as Build_5 but with the downward arrow.
            /// </summary>
            public static unsafe object Build_6(IServiceProvider provider)
            {
                return new ControlTheme
                {
                    TargetType = typeof(RepeatButton),
                    BasedOn = (ControlTheme)new StaticResourceExtension("PantryDateTimePickerSpinnerButton").ProvideValue(provider),
                    Setters =
                    {
                        new Setter(ContentControl.ContentProperty, new Template
                        {
                            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&BuildDownArrow, provider)
                        }),
                    },
                };
            }

            /// <summary>
            /// Returns the TimePicker theme: cream fill, soil text, 1-pixel soil border with
            /// 4-pixel corners, no padding, body font, stretched horizontally and centred
            /// vertically, with Build_8 as the template. Its second child style switches text
            /// blocks under the template's PART_FlyoutButton to the muted brush while the picker
            /// has :hasnotime.
            /// </summary>
            public static unsafe object Build_7(IServiceProvider provider)
            {
                return new ControlTheme
                {
                    TargetType = typeof(TimePicker),
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("CreamBrush").ProvideValue(provider)),
                        new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("SoilBrush").ProvideValue(provider)),
                        new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("SoilBrush").ProvideValue(provider)),
                        new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                        new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                        new Setter(TemplatedControl.FontFamilyProperty, new StaticResourceExtension("InterFontFamily").ProvideValue(provider)),
                        new Setter(TemplatedControl.FontSizeProperty, new StaticResourceExtension("FontSizeBody").ProvideValue(provider)),
                        new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                        new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                        {
                            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&Build_8, provider)
                        }),
                    },
                    Children =
                    {
                        new Style
                        {
                            // While the picker is disabled, each Rectangle in its template is
                            // drawn at 55% opacity, the same fade the spinner buttons use.
                            Selector = Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":disabled")), typeof(Rectangle)),
                            Setters =
                            {
                                new Setter(Visual.OpacityProperty, 0.55),
                            },
                        },
                        new Style
                        {
                            Selector = Selectors.OfType(Selectors.Descendant(Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), ":hasnotime")), typeof(Button)), "PART_FlyoutButton")), typeof(TextBlock)),
                            Setters =
                            {
                                new Setter(TextBlock.ForegroundProperty, new StaticResourceExtension("SoilMutedBrush").ProvideValue(provider)),
                            },
                        },
                    },
                };
            }

            /// <summary>
            /// In a 12 by 8 box: from bottom-left (0,8) up to top-middle (6,0) and down to
            /// bottom-right (12,8), an open chevron pointing up.
            /// </summary>
            private static object BuildUpArrow(IServiceProvider provider) => CreateSpinnerArrow(provider, "M0,8 L6,0 12,8");

            /// <summary>
            /// Mirror of the up arrow: from top-left (0,0) down to bottom-middle (6,8) and up to
            /// (12,0), a chevron pointing down.
            /// </summary>
            private static object BuildDownArrow(IServiceProvider provider) => CreateSpinnerArrow(provider, "M0,0 L6,8 12,0");

            /// <summary>
            /// Each call parses its own geometry and returns a new Path, which the deferred
            /// factories in Build_5 and Build_6 rely on to give every button its own arrow.
            /// </summary>
            private static Path CreateSpinnerArrow(IServiceProvider provider, string data)
            {
                var arrow = new Path();
                arrow.BeginInit();
                arrow.Width = 12d;
                arrow.Height = 8d;
                arrow.Data = Geometry.Parse(data);
                // Uniform stretch scales the geometry into 12 by 8 while keeping its aspect ratio;
                // both path strings already span exactly 12 by 8, so the arrow fills the box
                // undistorted.
                arrow.Stretch = Stretch.Uniform;
                var fill = new StaticResourceExtension("SoilBrush").ProvideValue(provider);
                // The resource lookup may yield a binding or a plain value, so the fill is bound
                // in the first case and assigned otherwise; a value that is not an IBrush leaves
                // Fill null.
                if (fill is IBinding fillBinding)
                {
                    arrow.Bind(Shape.FillProperty, fillBinding);
                }
                else
                {
                    arrow.Fill = fill as IBrush;
                }
                arrow.HorizontalAlignment = HorizontalAlignment.Center;
                arrow.VerticalAlignment = VerticalAlignment.Center;
                arrow.EndInit();
                return arrow;
            }
        }
    }
}
