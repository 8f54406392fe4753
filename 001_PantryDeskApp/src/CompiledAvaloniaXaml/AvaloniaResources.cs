/*
 * Builds two pieces of Avalonia styling by hand: a data grid's visual tree and a control theme for
 * ValidatedInputHost. Build_14 returns a Border that wraps a 3-column, 4-row Grid of named parts:
 * headers, a rows presenter with a scroll gesture, corner rectangles, scrollbars and a footer.
 * Build_15 returns a ControlTheme whose Template setter holds a ControlTemplate; that template's
 * content is built later by Build_16. Both methods share one context made from the service
 * provider. Its PushParent and PopParent calls must stay balanced and nested like the tree,
 * because markup extensions resolve against the current parent and the context's name scope.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    public partial class AvaloniaResources
    {
        private partial class XamlClosure_9
        {
            /// <summary>
            /// Creates a fresh tree on every call and returns its root Border. Each part is
            /// registered in the context's name scope, so a templated control can look parts up by
            /// these names once the template is applied. Most parts are set up between BeginInit
            /// and EndInit so their properties are applied as one batch.
            /// </summary>
            public static object
            Build_14(global::System.IServiceProvider serviceProvider)
            {
                // Creating the context from the caller's service provider gives every step below
                // one shared parent stack, one name scope and one ProvideTargetProperty slot.
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(serviceProvider);
                // The root is recorded on the context before any child exists, so later steps can
                // reach it while the tree is still being built.
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
                object root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(root)).BeginInit();
                var border = ((global::Avalonia.Controls.Border)root);
                // Each PushParent here has a matching PopParent. This first push is undone by the
                // very last pop before the return, so the stack is empty again when the method
                // ends.
                context.PushParent(border);
                // Setting Name alone does not register the control. The name scope registration on
                // the next line is what makes the border findable by name.
                border.Name = "DataGridBorder";
                // The four template bindings that follow forward Background, BorderBrush,
                // BorderThickness and CornerRadius from the templated control to this border.
                // Setting them on the owning control restyles the outer frame without touching the
                // template.
                context.AvaloniaNameScope.Register("DataGridBorder", border);
                ((global::Avalonia.AvaloniaObject)(border)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)(border)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)(border)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BorderThicknessProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty).ProvideValue());
                ((global::Avalonia.AvaloniaObject)(border)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());

                // The inner layout grid is the border's single child. Every other part below is a
                // child of it or of the footer grid.
                var grid = new global::Avalonia.Controls.Grid();
                ((global::System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
                border.Child = grid;
                // Pushed so the grid is the current parent while its parts are created. The
                // matching pop comes just before the grid's EndInit.
                context.PushParent(grid);
                // The columns are Auto, Star, Auto. Column 0 fits its content (the 22-wide corner
                // header), column 2 fits the vertical scrollbar, and column 1 takes the rest. For
                // example, with 400 available, 22 for column 0 and 12 for column 2, column 1 gets
                // 366.
                var columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                // Capacity only preallocates room for the three columns added next. It does not
                // limit the count.
                columnDefinitions.Capacity = 3;
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                grid.ColumnDefinitions = columnDefinitions;
                // The rows are Auto, Star, Auto, Auto. Row 0 holds the headers, row 1 the rows and
                // the vertical scrollbar, and row 2 the footer and corners. The line after the row
                // assignment turns on ClipToBounds, so content wider or taller than the grid is
                // cut at its edge.
                var rowDefinitions = new global::Avalonia.Controls.RowDefinitions();
                rowDefinitions.Capacity = 4;
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                rowDefinitions.Add(new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                grid.RowDefinitions = rowDefinitions;
                ((global::Avalonia.AvaloniaObject)(grid)).SetValue(global::Avalonia.Visual.ClipToBoundsProperty, true, global::Avalonia.Data.BindingPriority.Template);

                // The top-left corner header has no Grid.Row or Grid.Column set, so it sits in
                // cell 0,0. Its fixed width of 22 is what sizes the Auto column 0.
                var topLeftCornerHeader = new global::Avalonia.Controls.DataGridColumnHeader();
                ((global::System.ComponentModel.ISupportInitialize)(topLeftCornerHeader)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(topLeftCornerHeader);
                // All values in this method are set at Template priority. A local value set later
                // by the control's own code therefore overrides them, for example to show a hidden
                // part.
                topLeftCornerHeader.Name = "PART_TopLeftCornerHeader";
                context.AvaloniaNameScope.Register("PART_TopLeftCornerHeader", topLeftCornerHeader);
                ((global::Avalonia.AvaloniaObject)(topLeftCornerHeader)).SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 22d, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(topLeftCornerHeader)).EndInit();

                // The column headers presenter sits in row 0, column 1, with ColumnSpan 2. It
                // therefore runs on under column 2, where the top-right header would sit.
                var columnHeadersPresenter = new global::Avalonia.Controls.Primitives.DataGridColumnHeadersPresenter();
                ((global::System.ComponentModel.ISupportInitialize)(columnHeadersPresenter)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(columnHeadersPresenter);
                columnHeadersPresenter.Name = "PART_ColumnHeadersPresenter";
                context.AvaloniaNameScope.Register("PART_ColumnHeadersPresenter", columnHeadersPresenter);
                ((global::Avalonia.AvaloniaObject)(columnHeadersPresenter)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(columnHeadersPresenter)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(columnHeadersPresenter)).SetValue(global::Avalonia.Controls.Grid.ColumnSpanProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(columnHeadersPresenter)).EndInit();

                // The top-right header shares row 0, column 2 with the end of the headers
                // presenter. It starts hidden and at width 0, so it adds nothing to column 2's
                // Auto width until the control changes those values.
                var topRightCornerHeader = new global::Avalonia.Controls.DataGridColumnHeader();
                ((global::System.ComponentModel.ISupportInitialize)(topRightCornerHeader)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(topRightCornerHeader);
                topRightCornerHeader.Name = "PART_TopRightCornerHeader";
                context.AvaloniaNameScope.Register("PART_TopRightCornerHeader", topRightCornerHeader);
                ((global::Avalonia.AvaloniaObject)(topRightCornerHeader)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(topRightCornerHeader)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(topRightCornerHeader)).SetValue(global::Avalonia.Layout.Layoutable.WidthProperty, 0d, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(topRightCornerHeader)).SetValue(global::Avalonia.Visual.IsVisibleProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(topRightCornerHeader)).EndInit();

                // The separator spans all three columns of row 0. With height 1 and bottom
                // alignment it forms a one-unit line along the bottom edge of the header row. It
                // starts hidden and uses a fixed brush.
                var headersAndRowsSeparator = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)(headersAndRowsSeparator)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(headersAndRowsSeparator);
                headersAndRowsSeparator.Name = "PART_ColumnHeadersAndRowsSeparator";
                context.AvaloniaNameScope.Register("PART_ColumnHeadersAndRowsSeparator", headersAndRowsSeparator);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Controls.Grid.ColumnSpanProperty, 3, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Layout.Layoutable.HeightProperty, 1d, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, global::Avalonia.Layout.VerticalAlignment.Bottom, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(headersAndRowsSeparator)).SetValue(global::Avalonia.Visual.IsVisibleProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(headersAndRowsSeparator)).EndInit();

                // The rows presenter sits in row 1, column 0, with RowSpan 2 and ColumnSpan 3. It
                // covers every cell of rows 1 and 2. The scrollbars, corners and footer are added
                // after it, so at equal ZIndex they draw above it.
                var rowsPresenter = new global::Avalonia.Controls.Primitives.DataGridRowsPresenter();
                ((global::System.ComponentModel.ISupportInitialize)(rowsPresenter)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(rowsPresenter);
                // Pushed so that the gesture recognizer and its binding below are built with the
                // presenter as their parent.
                context.PushParent(rowsPresenter);
                // Before this naming, the line after the registration binds the presenter's
                // ScrollViewer.IsScrollInertiaEnabled to the data grid's own
                // IsScrollInertiaEnabled. That is the first link of a chain that ends at the
                // gesture recognizer.
                rowsPresenter.Name = "PART_RowsPresenter";
                context.AvaloniaNameScope.Register("PART_RowsPresenter", rowsPresenter);
                ((global::Avalonia.AvaloniaObject)(rowsPresenter)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(rowsPresenter)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(rowsPresenter)).SetValue(global::Avalonia.Controls.Grid.RowSpanProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(rowsPresenter)).SetValue(global::Avalonia.Controls.Grid.ColumnSpanProperty, 3, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(rowsPresenter)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ScrollViewer.IsScrollInertiaEnabledProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.DataGrid.IsScrollInertiaEnabledProperty).ProvideValue());
                // The recognizer collection is read first, but the recognizer is added to it only
                // after the recognizer's own EndInit.
                var gestureRecognizers = ((global::Avalonia.Input.InputElement)rowsPresenter).GestureRecognizers;
                var scrollGestureRecognizer = new global::Avalonia.Input.GestureRecognizers.ScrollGestureRecognizer();
                ((global::System.ComponentModel.ISupportInitialize)(scrollGestureRecognizer)).BeginInit();
                context.PushParent(scrollGestureRecognizer);
                // Both axes are enabled, so drag gestures on the rows scroll horizontally as well
                // as vertically.
                scrollGestureRecognizer.CanHorizontallyScroll = true;
                scrollGestureRecognizer.CanVerticallyScroll = true;
                // The path resolves PART_RowsPresenter through this context's name scope, then
                // reads its attached ScrollViewer.IsScrollInertiaEnabled. So inertia flows from
                // the data grid to the presenter and then to the recognizer.
                var inertiaBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().ElementName(context.AvaloniaNameScope, "PART_RowsPresenter").Property((global::Avalonia.Data.Core.IPropertyInfo)(global::Avalonia.Controls.ScrollViewer.IsScrollInertiaEnabledProperty), (path, info) => global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor(path, info)).Build());
                // The extension reads the target property from the context while providing its
                // value. The slot is cleared right after, so a later extension does not see a
                // stale target.
                context.ProvideTargetProperty = global::Avalonia.Input.GestureRecognizers.ScrollGestureRecognizer.IsScrollInertiaEnabledProperty;
                var inertiaBindingValue = inertiaBinding.ProvideValue((global::System.IServiceProvider)context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(scrollGestureRecognizer)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Input.GestureRecognizers.ScrollGestureRecognizer.IsScrollInertiaEnabledProperty, (global::Avalonia.Data.BindingBase)inertiaBindingValue);
                // This pops the recognizer. The next pop, after the recognizer is added, leaves
                // the presenter, so the grid is the current parent again.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(scrollGestureRecognizer)).EndInit();
                gestureRecognizers.Add(scrollGestureRecognizer);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(rowsPresenter)).EndInit();

                // The bottom-right corner fills cell 2,2, below the vertical scrollbar. It starts
                // hidden and uses the same fixed brush.
                var bottomRightCorner = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)(bottomRightCorner)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(bottomRightCorner);
                bottomRightCorner.Name = "PART_BottomRightCorner";
                context.AvaloniaNameScope.Register("PART_BottomRightCorner", bottomRightCorner);
                ((global::Avalonia.AvaloniaObject)(bottomRightCorner)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomRightCorner)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomRightCorner)).SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomRightCorner)).SetValue(global::Avalonia.Visual.IsVisibleProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(bottomRightCorner)).EndInit();

                // Registered under the name "BottomLeftCorner". Lookups must use exactly that
                // string. It covers row 2, columns 0 and 1, and starts hidden.
                var bottomLeftCorner = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)(bottomLeftCorner)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(bottomLeftCorner);
                bottomLeftCorner.Name = "BottomLeftCorner";
                context.AvaloniaNameScope.Register("BottomLeftCorner", bottomLeftCorner);
                ((global::Avalonia.AvaloniaObject)(bottomLeftCorner)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomLeftCorner)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomLeftCorner)).SetValue(global::Avalonia.Controls.Grid.ColumnSpanProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomLeftCorner)).SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(bottomLeftCorner)).SetValue(global::Avalonia.Visual.IsVisibleProperty, false, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(bottomLeftCorner)).EndInit();

                // The vertical scrollbar sits in row 1, column 2. Its width comes from the
                // ScrollBarThickness resource, and that width decides column 2's Auto size.
                var verticalScrollbar = new global::Avalonia.Controls.Primitives.ScrollBar();
                ((global::System.ComponentModel.ISupportInitialize)(verticalScrollbar)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(verticalScrollbar);
                context.PushParent(verticalScrollbar);
                verticalScrollbar.Name = "PART_VerticalScrollbar";
                context.AvaloniaNameScope.Register("PART_VerticalScrollbar", verticalScrollbar);
                ((global::Avalonia.AvaloniaObject)(verticalScrollbar)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(verticalScrollbar)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                // As a dynamic resource, the width follows the ScrollBarThickness resource found
                // from this element. Changing that resource resizes the scrollbar and column 2
                // without rebuilding the template.
                var widthResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                // This uses the same set-then-clear pattern as the inertia binding. Here the
                // target is Width, so the resource value is bound to that property.
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.WidthProperty;
                global::Avalonia.Data.BindingBase widthBinding = widthResource.ProvideValue((global::System.IServiceProvider)context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(verticalScrollbar)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.WidthProperty, widthBinding);
                ((global::Avalonia.AvaloniaObject)(verticalScrollbar)).SetValue(global::Avalonia.Controls.Primitives.ScrollBar.OrientationProperty, global::Avalonia.Layout.Orientation.Vertical, global::Avalonia.Data.BindingPriority.Template);
                // This pop leaves the vertical scrollbar, so the grid is the current parent again.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(verticalScrollbar)).EndInit();

                // The footer grid sits in row 2, column 1, between the two bottom corner
                // rectangles. It has its own two-column layout.
                var footerGrid = new global::Avalonia.Controls.Grid();
                ((global::System.ComponentModel.ISupportInitialize)(footerGrid)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(grid)).Children).Add(footerGrid);
                context.PushParent(footerGrid);
                ((global::Avalonia.AvaloniaObject)(footerGrid)).SetValue(global::Avalonia.Controls.Grid.RowProperty, 2, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(footerGrid)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                // The footer columns are Auto, Star. Column 0 fits the frozen-column spacer, and
                // column 1 gives the horizontal scrollbar all remaining width.
                var footerColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                footerColumnDefinitions.Capacity = 2;
                footerColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                footerColumnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                footerGrid.ColumnDefinitions = footerColumnDefinitions;

                // The spacer has no Grid.Column set, so it sits in footer column 0, left of the
                // horizontal scrollbar. Because its Auto column takes the spacer's size, any width
                // the spacer gets pushes the scrollbar's start rightward.
                var frozenColumnSpacer = new global::Avalonia.Controls.Shapes.Rectangle();
                ((global::System.ComponentModel.ISupportInitialize)(frozenColumnSpacer)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(footerGrid)).Children).Add(frozenColumnSpacer);
                frozenColumnSpacer.Name = "PART_FrozenColumnScrollBarSpacer";
                context.AvaloniaNameScope.Register("PART_FrozenColumnScrollBarSpacer", frozenColumnSpacer);
                ((global::Avalonia.AvaloniaObject)(frozenColumnSpacer)).SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u), global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(frozenColumnSpacer)).EndInit();

                // The horizontal scrollbar sits in footer column 1. Its height comes from the same
                // ScrollBarThickness resource that sets the vertical scrollbar's width.
                var horizontalScrollbar = new global::Avalonia.Controls.Primitives.ScrollBar();
                ((global::System.ComponentModel.ISupportInitialize)(horizontalScrollbar)).BeginInit();
                ((global::Avalonia.Controls.Controls)((global::Avalonia.Controls.Panel)(footerGrid)).Children).Add(horizontalScrollbar);
                context.PushParent(horizontalScrollbar);
                horizontalScrollbar.Name = "PART_HorizontalScrollbar";
                context.AvaloniaNameScope.Register("PART_HorizontalScrollbar", horizontalScrollbar);
                ((global::Avalonia.AvaloniaObject)(horizontalScrollbar)).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1, global::Avalonia.Data.BindingPriority.Template);
                // This is a separate resource extension instance, bound to Height rather than
                // Width.
                var heightResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"ScrollBarThickness");
                context.ProvideTargetProperty = global::Avalonia.Layout.Layoutable.HeightProperty;
                global::Avalonia.Data.BindingBase heightBinding = heightResource.ProvideValue((global::System.IServiceProvider)context);
                context.ProvideTargetProperty = null;
                ((global::Avalonia.AvaloniaObject)(horizontalScrollbar)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HeightProperty, heightBinding);
                ((global::Avalonia.AvaloniaObject)(horizontalScrollbar)).SetValue(global::Avalonia.Controls.Primitives.ScrollBar.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                // The four pops that follow unwind in reverse order of pushing: horizontal
                // scrollbar, footer grid, inner grid and finally the root border.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(horizontalScrollbar)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(footerGrid)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(grid)).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(root)).EndInit();
                // Returns the Border itself, which now holds the fully built and initialized part
                // tree.
                return root;
            }

            /// <summary>
            /// Builds a theme that replaces ValidatedInputHost's template. The method is unsafe
            /// because it takes a function pointer to Build_16.
            /// </summary>
            public static unsafe object
            Build_15(global::System.IServiceProvider serviceProvider)
            {
                // This context is separate from the one in Build_14. It serves only the theme, its
                // setter and its template.
                XamlIlContext.Context<global::Avalonia.Styling.Styles> context = CreateContext(serviceProvider);
                // The theme is pushed first and popped last, so the parent stack follows the
                // nesting theme, then setter, then template.
                var controlTheme = new global::Avalonia.Styling.ControlTheme();
                context.PushParent(controlTheme);
                // The theme applies only to controls of type ValidatedInputHost.
                controlTheme.TargetType = typeof(global::PantryDeskApp.Controls.ValidatedInputHost);
                // The setter targets TemplateProperty, so applying the theme swaps in the
                // ControlTemplate built below.
                var templateSetter = new global::Avalonia.Styling.Setter();
                context.PushParent(templateSetter);
                templateSetter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                var controlTemplate = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
                context.PushParent(controlTemplate);
                // The template's target type matches the theme's target type.
                controlTemplate.TargetType = typeof(global::PantryDeskApp.Controls.ValidatedInputHost);
                // Build_16 is passed by address together with this context, so the template's
                // content tree is not built here. The factory calls Build_16 later, when the
                // template's content is needed.
                controlTemplate.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&Build_16), (global::System.IServiceProvider)context);
                // The template is popped before being assigned as the setter's value. The line
                // after the next pop adds the finished setter to the theme.
                context.PopParent();
                templateSetter.Value = controlTemplate;
                context.PopParent();
                ((global::Avalonia.Styling.StyleBase)controlTheme).Add(templateSetter);
                context.PopParent();
                // The theme is returned as a plain object and is not applied here. Any caller must
                // register it for it to take effect.
                return controlTheme;
            }
        }
    }
}
#pragma warning restore 1591
