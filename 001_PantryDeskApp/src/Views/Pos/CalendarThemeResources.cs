/*
 * Builds, in code, the visual tree for a calendar item: a root panel holding a bordered grid and
 * an overlay rectangle. The grid has a header row with previous, header and next buttons, and
 * below it an empty month-view grid and an empty year-view grid. The outer border takes its look
 * from the templated control through template bindings. Styles scoped to the grid set the look of
 * the header and navigation buttons. Each named part is registered in the caller's name scope so
 * lookups by name find it. Every part except the header button starts hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace PantryDeskApp.Views.Pos;

public partial class CalendarThemeResources
{
    private partial class CalendarItemTemplate
    {
        /// <summary>
        /// Returns the root panel; nameScope receives the five named parts under the same strings
        /// that are set as their Name.
        /// </summary>
        public static Control Build(INameScope nameScope)
        {
            var panel = new Panel();

            // Its 0,2,0,2 margin matches the disabled overlay's margin, so the overlay covers
            // exactly the bordered area.
            var outerBorder = new Border
            {
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The `!` indexer installs a TemplateBinding, so setting Background, BorderBrush,
            // BorderThickness or CornerRadius on the templated control restyles this border.
            outerBorder[!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
            outerBorder[!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);
            outerBorder[!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty);
            outerBorder[!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);
            panel.Children.Add(outerBorder);

            var innerBorder = new Border
            {
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(1)
            };
            // A dynamic resource rather than a one-time lookup, so this 2-pixel inner ring follows
            // later changes to ThemeBackgroundBrush.
            innerBorder[!Border.BorderBrushProperty] = new DynamicResourceExtension("ThemeBackgroundBrush");
            outerBorder.Child = innerBorder;

            // Row 0 is a fixed 28-pixel header and row 1 takes the rest; the Auto,*,Auto columns
            // put previous, header and next buttons left, centre and right.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            innerBorder.Child = grid;

            // Styles added to grid.Styles reach only controls inside this grid; alpha 0 in
            // 0x00FFFFFF makes header buttons transparent so the header rectangle shows through.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarHeader"))
            {
                Setters =
                {
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
                }
            });
            // Reaches into the button's own template to keep the pressed presenter transparent, so
            // pressing a header button shows no background.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarHeader").Class(":pressed").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu))
                }
            });
            // Matches the 28-pixel header row height, giving square navigation buttons with
            // centred arrows.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarNavigation"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            });
            // FindResource runs once while Build executes, so this arrow fill is a fixed value and
            // does not follow later resource changes.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarNavigation").Child().OfType<Path>())
            {
                Setters =
                {
                    new Setter(Shape.FillProperty, FindResource("CreamBrush"))
                }
            });
            grid.Styles.Add(new Style(x => x.OfType<Button>().Class("CalendarNavigation").Class(":pointerover").Child().OfType<Path>())
            {
                Setters =
                {
                    new Setter(Shape.FillProperty, FindResource("WheatBrush"))
                }
            });
            // Name selectors target only the centre header button, which changes foreground on
            // hover.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Name("PART_HeaderButton").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, FindResource("WheatBrush"))
                }
            });
            // Opacity 1 stops the disabled header from fading, and its text colour matches the
            // normal arrow colour.
            grid.Styles.Add(new Style(x => x.OfType<Button>().Name("PART_HeaderButton").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d),
                    new Setter(TemplatedControl.ForegroundProperty, FindResource("CreamBrush"))
                }
            });
            grid.Styles.Add(new Style(x => x.OfType<Button>().Name("PART_HeaderButton").Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(ContentPresenter.ForegroundProperty, FindResource("CreamBrush"))
                }
            });

            // Spans all three columns of row 0 and is added before the buttons, so it draws behind
            // them with the templated control's HeaderBackground.
            var headerBackground = new Rectangle
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.Fill
            };
            Grid.SetColumnSpan(headerBackground, 3);
            headerBackground[!Shape.FillProperty] = new TemplateBinding(CalendarItem.HeaderBackgroundProperty);
            grid.Children.Add(headerBackground);

            // No Grid.SetColumn call, so it sits in column 0, row 0; it starts hidden.
            var previousButton = new Button
            {
                Name = "PART_PreviousButton",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Classes = { "CalendarHeader", "CalendarNavigation" },
                IsVisible = false,
                Content = new Path
                {
                    Width = 6,
                    Height = 10,
                    Margin = new Thickness(14, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Data = Geometry.Parse("M288.75,232.25 L288.75,240.625 L283,236.625 z"),
                    Stretch = Stretch.Fill
                }
            };
            nameScope.Register("PART_PreviousButton", previousButton);
            grid.Children.Add(previousButton);

            var headerButton = new Button
            {
                Name = "PART_HeaderButton",
                Padding = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Classes = { "CalendarHeader" },
                FontWeight = FontWeight.SemiBold
            };
            // Registered under the same string as its Name so a name lookup and the
            // PART_HeaderButton style selectors hit the same control.
            nameScope.Register("PART_HeaderButton", headerButton);
            Grid.SetColumn(headerButton, 1);
            // Font family and size are read once from application resources at build time, like
            // the brush setters above.
            headerButton.SetValue(TemplatedControl.FontFamilyProperty, FindResource("InterFontFamily"));
            headerButton.SetValue(TemplatedControl.FontSizeProperty, FindResource("FontSizeBody"));
            grid.Children.Add(headerButton);

            // Placed in column 2 and right-aligned, mirroring the previous button's left margin
            // with a right margin of 14.
            var nextButton = new Button
            {
                Name = "PART_NextButton",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Classes = { "CalendarHeader", "CalendarNavigation" },
                IsVisible = false,
                Content = new Path
                {
                    Width = 6,
                    Height = 10,
                    Margin = new Thickness(0, 0, 14, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Data = Geometry.Parse("M282.875,231.875 L282.875,240.375 L288.625,236 z"),
                    Stretch = Stretch.Fill
                }
            };
            nameScope.Register("PART_NextButton", nextButton);
            Grid.SetColumn(nextButton, 2);
            grid.Children.Add(nextButton);

            // A 7 by 7 grid of Auto rows and columns in row 1 spanning all columns; Build adds no
            // cells to it.
            var monthView = new Grid
            {
                Name = "PART_MonthView",
                Margin = new Thickness(6, -1, 6, 6),
                IsVisible = false,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };
            nameScope.Register("PART_MonthView", monthView);
            Grid.SetRow(monthView, 1);
            Grid.SetColumnSpan(monthView, 3);
            grid.Children.Add(monthView);

            // A 3-row by 4-column grid sharing the same cell as the month view; both start hidden,
            // and Build adds no cells to it.
            var yearView = new Grid
            {
                Name = "PART_YearView",
                Margin = new Thickness(6, -3, 7, 6),
                IsVisible = false,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto")
            };
            nameScope.Register("PART_YearView", yearView);
            Grid.SetRow(yearView, 1);
            Grid.SetColumnSpan(yearView, 3);
            grid.Children.Add(yearView);

            // Added to the root panel after the outer border, so when shown it draws over the
            // whole calendar item.
            var disabledVisual = new Rectangle
            {
                Name = "DisabledVisual",
                Margin = new Thickness(0, 2, 0, 2),
                IsVisible = false,
                Stretch = Stretch.Fill
            };
            nameScope.Register("DisabledVisual", disabledVisual);
            // Fill and opacity are dynamic resources, so the overlay follows theme changes even
            // while hidden.
            disabledVisual[!Shape.FillProperty] = new DynamicResourceExtension("ThemeControlLowBrush");
            disabledVisual[!Visual.OpacityProperty] = new DynamicResourceExtension("ThemeDisabledOpacity");
            panel.Children.Add(disabledVisual);

            return panel;
        }

        /// <summary>
        /// Returns null when there is no current Application; otherwise it returns the
        /// application's lookup result for the key.
        /// </summary>
        private static object? FindResource(string key)
        {
            return Application.Current?.FindResource(key);
        }
    }
}
