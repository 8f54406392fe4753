/*
 * Builds the service history screen's whole visual tree in code. The tree holds resources, styles
 * for the sortable column headers, and a three-row layout: four summary cards, a toolbar of action
 * buttons and filter pickers, and a DataGrid with an empty-state overlay on top of it. acb drives
 * the build and passes one shared ViewContext to every helper; that context acts as a parent stack
 * and a name scope. Most helpers push the element they configure, set its properties and bindings,
 * then pop it, so pushes and pops must stay balanced. Bindings are compiled property paths that
 * ProvideBinding resolves while the context's target property is set. The name scope is completed
 * only after the whole tree exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Material.Icons;
using PantryDeskApp.Attached;
using ViewContext = CompiledAvaloniaXaml.XamlIlContext.Context<PantryDeskApp.Views.ServiceHistoryView>;

namespace PantryDeskApp.Views;

public partial class ServiceHistoryView : ActivatableUserControl<PantryDeskApp.ViewModels.ServiceHistoryViewModel>
{
    /// <summary>
    /// Handlers are registered for direct and bubbling routes with handledEventsToo false, so they
    /// fire only for events that no descendant has already marked handled.
    /// </summary>
    private const RoutingStrategies HandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Fills rootInstance in a strict order. BeginInit on each element comes before its children
    /// are configured, and EndInit runs in reverse nesting order, innermost first. The name scope
    /// is attached and completed last, after every Register call.
    /// </summary>
    private static unsafe void acb(IServiceProvider serviceProvider, ServiceHistoryView rootInstance)
    {
        // The context carries the service provider, the parent stack that static resource and
        // binding lookups walk, and the name scope that named elements are registered in; the
        // avares URI identifies the markup resource this tree belongs to.
        var context = new ViewContext(serviceProvider, new object[] { CompiledAvaloniaXaml.oe.qy.Singleton }, "avares://PantryDeskApp/Views/ServiceHistoryView.axaml");
        context.RootObject = rootInstance;
        context.IntermediateRoot = rootInstance;
        ((ISupportInitialize)rootInstance).BeginInit();
        context.PushParent(rootInstance);

        // Reserves room for the three resources added below. The two converters are deferred: they
        // are built on first lookup by Build_1 and Build_2. SortIndicatorConverter is fetched
        // later by AddColumn for every header.
        if (rootInstance.Resources is ResourceDictionary resources)
        {
            resources.EnsureCapacity(resources.Count + 3);
        }
        // The root is named and registered so that AddMenuItem's ElementName step can find
        // "ServiceHistoryRoot" and reach its DataContext from inside the context menu.
        rootInstance.Name = "ServiceHistoryRoot";
        context.AvaloniaNameScope.Register("ServiceHistoryRoot", rootInstance);
        ((ResourceDictionary)rootInstance.Resources).AddDeferred("SortIndicatorConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_1), context));
        ((ResourceDictionary)rootInstance.Resources).AddDeferred("ServiceEventStatusForegroundConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_2), context));
        ((IDictionary<object, object>)rootInstance.Resources).Add("DataGridEmptyStateBodyMargin", new Thickness(0, 32, 0, 0));

        // Applies to every Button with the DataGridHeaderSort class, which AddColumn puts on each
        // column header. The style strips the button chrome (transparent background, no border or
        // padding) and left-aligns semibold text, so the header reads as a label.
        var headerSortStyle = new Style();
        // The style is pushed so the CreamBrush lookup in its setter resolves with the style as
        // its parent.
        context.PushParent(headerSortStyle);
        headerSortStyle.Selector = Selectors.Class(Selectors.OfType(null, typeof(Button)), "DataGridHeaderSort");
        headerSortStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
        var foregroundSetter = new Setter();
        context.PushParent(foregroundSetter);
        foregroundSetter.Property = TemplatedControl.ForegroundProperty;
        // A static lookup, so the brush is read once here; later changes to the resource do not
        // reach this setter.
        foregroundSetter.Value = ProvideStaticResource(context, "CreamBrush", XamlIlHelpers.dvt());
        context.PopParent();
        headerSortStyle.Add(foregroundSetter);
        headerSortStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        headerSortStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        headerSortStyle.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        headerSortStyle.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        headerSortStyle.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        context.PopParent();
        rootInstance.Styles.Add(headerSortStyle);

        // The hover and pressed styles set the background on the PART_ContentPresenter inside the
        // button's template rather than on the button itself, so the header stays transparent
        // while the pointer is over it or the button is pressed.
        var headerSortHoverStyle = new Style
        {
            Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Button)), "DataGridHeaderSort"), ":pointerover")), typeof(ContentPresenter)), "PART_ContentPresenter")
        };
        headerSortHoverStyle.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
        rootInstance.Styles.Add(headerSortHoverStyle);

        var headerSortPressedStyle = new Style
        {
            Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Class(Selectors.OfType(null, typeof(Button)), "DataGridHeaderSort"), ":pressed")), typeof(ContentPresenter)), "PART_ContentPresenter")
        };
        headerSortPressedStyle.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)));
        rootInstance.Styles.Add(headerSortPressedStyle);

        // The root layout has three rows: auto-sized summary cards, an auto-sized toolbar, and a
        // star row that gives the grid all remaining height.
        var layoutGrid = new Grid();
        ((ISupportInitialize)layoutGrid).BeginInit();
        rootInstance.Content = layoutGrid;
        context.PushParent(layoutGrid);
        // The background is applied through a setter helper using the statically looked-up
        // CreamBrush.
        XamlDynamicSetters.gsd(layoutGrid, ProvideStaticResource(context, "CreamBrush", Panel.BackgroundProperty));
        layoutGrid.Margin = new Thickness(12);
        layoutGrid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star)
        };

        // Four equal star columns hold the summary cards.
        var summaryGrid = new Grid();
        ((ISupportInitialize)summaryGrid).BeginInit();
        layoutGrid.Children.Add(summaryGrid);
        context.PushParent(summaryGrid);
        Grid.SetRow(summaryGrid, 0);
        summaryGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star)
        };
        // The 12-pixel bottom margin separates the cards from the toolbar, matching the toolbar's
        // own bottom margin.
        summaryGrid.Margin = new Thickness(0, 0, 0, 12);
        // Card margins are 0/8 between neighbours. Card 0's right margin of 8 plus card 1's left
        // margin of 8 gives a 16-pixel gap, while the outer edges of cards 0 and 3 stay flush with
        // the grid. Each card's value text is bound to the property passed in.
        AddSummaryCard(context, summaryGrid, 0, new Thickness(0, 0, 8, 0), XamlIlHelpers.gnc(), "HOUSEHOLDS SERVED");
        AddSummaryCard(context, summaryGrid, 1, new Thickness(8, 0, 8, 0), XamlIlHelpers.gnf(), "TOTAL PEOPLE");
        AddSummaryCard(context, summaryGrid, 2, new Thickness(8, 0, 8, 0), XamlIlHelpers.gni(), "COMPLETED SERVICES");
        AddSummaryCard(context, summaryGrid, 3, new Thickness(8, 0, 0, 0), XamlIlHelpers.gnl(), "MANUAL DECK TOTAL");
        context.PopParent();
        ((ISupportInitialize)summaryGrid).EndInit();

        // In a DockPanel, children docked Right stack inward in the order they are added. Open
        // Profile therefore sits at the far right, then Edit Event, then Create Event. The filters
        // WrapPanel is added last and fills the remaining width on the left.
        var toolbar = new DockPanel();
        ((ISupportInitialize)toolbar).BeginInit();
        layoutGrid.Children.Add(toolbar);
        context.PushParent(toolbar);
        Grid.SetRow(toolbar, 1);
        toolbar.Margin = new Thickness(0, 0, 0, 12);

        var openProfileButton = new Button();
        ((ISupportInitialize)openProfileButton).BeginInit();
        toolbar.Children.Add(openProfileButton);
        context.PushParent(openProfileButton);
        DockPanel.SetDock(openProfileButton, Dock.Right);
        openProfileButton.Margin = new Thickness(12, 0, 0, 0);
        // Open Profile has both a bound command and a Click handler registered on the root
        // instance, so a click reaches both.
        BindProperty(context, openProfileButton, Button.CommandProperty, PropertyBinding(XamlIlHelpers.gnn()));
        openProfileButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(rootInstance.OpenProfileButton_Click), HandlerRoutes, false);
        openProfileButton.Content = "Open Profile";
        context.PopParent();
        ((ISupportInitialize)openProfileButton).EndInit();

        var editEventButton = new Button();
        ((ISupportInitialize)editEventButton).BeginInit();
        toolbar.Children.Add(editEventButton);
        context.PushParent(editEventButton);
        // The Confirm class is added to the Edit and Create buttons only, so Open Profile does not
        // get whatever style that class carries.
        editEventButton.Classes.Add("Confirm");
        DockPanel.SetDock(editEventButton, Dock.Right);
        editEventButton.Margin = new Thickness(12, 0, 0, 0);
        BindProperty(context, editEventButton, Button.CommandProperty, PropertyBinding(XamlIlHelpers.gnp()));
        // Like Open Profile, Edit Event pairs its bound command with a Click handler.
        editEventButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(rootInstance.EditEventButton_Click), HandlerRoutes, false);
        editEventButton.Content = "Edit Event";
        context.PopParent();
        ((ISupportInitialize)editEventButton).EndInit();

        var createEventButton = new Button();
        ((ISupportInitialize)createEventButton).BeginInit();
        toolbar.Children.Add(createEventButton);
        context.PushParent(createEventButton);
        createEventButton.Classes.Add("Confirm");
        DockPanel.SetDock(createEventButton, Dock.Right);
        createEventButton.Margin = new Thickness(12, 0, 0, 0);
        // Create Event is bound to a command only and has no Click handler.
        BindProperty(context, createEventButton, Button.CommandProperty, PropertyBinding(XamlIlHelpers.gnr()));
        createEventButton.Content = "Create Event";
        context.PopParent();
        ((ISupportInitialize)createEventButton).EndInit();

        var filters = new WrapPanel();
        ((ISupportInitialize)filters).BeginInit();
        toolbar.Children.Add(filters);
        context.PushParent(filters);
        filters.Orientation = Orientation.Horizontal;

        // Every combo except STATUS takes a 16-pixel trailing margin; STATUS is last in the row
        // and takes none.
        AddComboFilter(context, filters, "DATE RANGE", 120, XamlIlHelpers.gnt(), XamlIlHelpers.gnw(), true);

        // The custom FROM/TO range sits between the date range combo and the event type combo, and
        // it takes the same 16-pixel trailing margin.
        var customRangePanel = new StackPanel();
        ((ISupportInitialize)customRangePanel).BeginInit();
        filters.Children.Add(customRangePanel);
        context.PushParent(customRangePanel);
        customRangePanel.Orientation = Orientation.Horizontal;
        customRangePanel.Spacing = 8;
        customRangePanel.Margin = new Thickness(0, 0, 16, 0);
        // The panel is visible only while the bound view-model property is true. When it is
        // hidden, the WrapPanel closes the gap it leaves.
        BindProperty(context, customRangePanel, Visual.IsVisibleProperty, PropertyBinding(XamlIlHelpers.gny()));
        AddFilterLabel(customRangePanel, "FROM");
        // Each date picker writes its selection back to its own bound property through a two-way
        // binding.
        AddDatePicker(context, customRangePanel, XamlIlHelpers.gob());
        AddFilterLabel(customRangePanel, "TO");
        AddDatePicker(context, customRangePanel, XamlIlHelpers.goe());
        context.PopParent();
        ((ISupportInitialize)customRangePanel).EndInit();

        AddComboFilter(context, filters, "EVENT TYPE", 140, XamlIlHelpers.gog(), XamlIlHelpers.goj(), true);
        AddComboFilter(context, filters, "VISIT TYPE", 140, XamlIlHelpers.gol(), XamlIlHelpers.goo(), true);
        AddComboFilter(context, filters, "STATUS", 120, XamlIlHelpers.goq(), XamlIlHelpers.got(), false);
        context.PopParent();
        ((ISupportInitialize)filters).EndInit();
        context.PopParent();
        ((ISupportInitialize)toolbar).EndInit();

        // ClipToBounds keeps the grid's rows and scrollbars inside the border's 6-pixel rounded
        // corners.
        var gridBorder = new Border();
        ((ISupportInitialize)gridBorder).BeginInit();
        layoutGrid.Children.Add(gridBorder);
        context.PushParent(gridBorder);
        Grid.SetRow(gridBorder, 2);
        gridBorder.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        XamlDynamicSetters.grn(gridBorder, ProvideStaticResource(context, "SoilBrush", Border.BorderBrushProperty));
        gridBorder.BorderThickness = new Thickness(1);
        gridBorder.CornerRadius = new CornerRadius(6);
        gridBorder.ClipToBounds = true;

        // gridHost is a single-cell Grid, so the DataGrid and the empty-state panel overlap, and
        // the panel added later draws on top.
        var gridHost = new Grid();
        ((ISupportInitialize)gridHost).BeginInit();
        gridBorder.Child = gridHost;
        context.PushParent(gridHost);

        var serviceHistoryGrid = new DataGrid();
        ((ISupportInitialize)serviceHistoryGrid).BeginInit();
        gridHost.Children.Add(serviceHistoryGrid);
        context.PushParent(serviceHistoryGrid);
        serviceHistoryGrid.Name = "ServiceHistoryGrid";
        context.AvaloniaNameScope.Register("ServiceHistoryGrid", serviceHistoryGrid);
        // Rows come from the bound collection. The selected item is resolved through
        // ProvideBinding and applied by a setter helper rather than Bind; unlike the combos, no
        // explicit TwoWay mode is set here.
        BindProperty(context, serviceHistoryGrid, DataGrid.ItemsSourceProperty, PropertyBinding(XamlIlHelpers.gov()));
        XamlDynamicSetters.gsf(serviceHistoryGrid, ProvideBinding(context, PropertyBinding(XamlIlHelpers.gox()), DataGrid.SelectedItemProperty));
        serviceHistoryGrid.SelectionMode = DataGridSelectionMode.Single;
        // With Single selection mode, SelectionChanged reports at most one newly selected row per
        // change.
        serviceHistoryGrid.AddHandler(DataGrid.SelectionChangedEvent, new EventHandler<SelectionChangedEventArgs>(rootInstance.ServiceHistoryGrid_SelectionChanged), HandlerRoutes, false);
        serviceHistoryGrid.AutoGenerateColumns = false;
        serviceHistoryGrid.CanUserReorderColumns = false;
        // Built-in column sorting is off. Sorting goes through the header buttons instead, which
        // send each column's sort key to a bound command.
        serviceHistoryGrid.CanUserSortColumns = false;
        serviceHistoryGrid.IsReadOnly = true;
        serviceHistoryGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        serviceHistoryGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        // With horizontal scrolling disabled, the columns must fit the width: the star-sized Notes
        // column takes what is left over, down to its 140-pixel minimum.
        serviceHistoryGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        serviceHistoryGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ScrollViewer.SetAllowAutoHide(serviceHistoryGrid, true);
        // Double tap and context requests go to handlers on the root instance. They are registered
        // like the button clicks, so they skip events a cell has already handled.
        serviceHistoryGrid.AddHandler(InputElement.DoubleTappedEvent, new EventHandler<TappedEventArgs>(rootInstance.ServiceHistoryGrid_DoubleTapped), HandlerRoutes, false);
        serviceHistoryGrid.AddHandler(InputElement.ContextRequestedEvent, new EventHandler<ContextRequestedEventArgs>(rootInstance.ServiceHistoryGrid_ContextRequested), HandlerRoutes, false);

        // Opening is a CancelEventHandler, so its handler on the root instance can stop the menu
        // from showing.
        var contextMenu = new ContextMenu();
        ((ISupportInitialize)contextMenu).BeginInit();
        serviceHistoryGrid.ContextMenu = contextMenu;
        context.PushParent(contextMenu);
        contextMenu.Opening += new CancelEventHandler(rootInstance.ServiceHistoryContextMenu_Opening);
        // The menu items use the same command properties as the Edit Event and Open Profile
        // toolbar buttons. They resolve those commands through the root's DataContext (see
        // AddMenuItem).
        AddMenuItem(context, contextMenu, "Edit Event", (MaterialIconKind)1277, XamlIlHelpers.gnp());
        AddMenuItem(context, contextMenu, "Open Profile", (MaterialIconKind)45, XamlIlHelpers.gnn());
        context.PopParent();
        ((ISupportInitialize)contextMenu).EndInit();

        // Width strings are parsed as DataGridLength: "180" is a fixed pixel width and "*" takes
        // the remaining space. Only Notes gets a minimum width. The last argument of each call is
        // the function that builds that column's cell content.
        AddColumn(context, serviceHistoryGrid, "180", null, "Date/Time", "EventDate", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_3));
        AddColumn(context, serviceHistoryGrid, "400", null, "Member", "MemberName", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_4));
        AddColumn(context, serviceHistoryGrid, "120", null, "Event Type", "EventType", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_5));
        AddColumn(context, serviceHistoryGrid, "140", null, "Visit Type", "VisitType", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_6));
        AddColumn(context, serviceHistoryGrid, "100", null, "Status", "Status", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_7));
        AddColumn(context, serviceHistoryGrid, "*", 140, "Notes", "Notes", (nint)(delegate*<IServiceProvider, object>)(&XamlClosure_25.Build_8));
        context.PopParent();
        ((ISupportInitialize)serviceHistoryGrid).EndInit();

        // The overlay panel sits over the grid in the same cell.
        var emptyStatePanel = new Panel();
        ((ISupportInitialize)emptyStatePanel).BeginInit();
        gridHost.Children.Add(emptyStatePanel);
        context.PushParent(emptyStatePanel);
        // The 0,32,0,0 margin from the resource pushes the placeholder down below the header row,
        // so the column headers stay visible.
        XamlDynamicSetters.gsg(emptyStatePanel, ProvideStaticResource(context, "DataGridEmptyStateBodyMargin", Layoutable.MarginProperty));
        // Not() inverts the bound value, so the placeholder shows only while the view-model
        // property is false. IsHitTestVisible false lets clicks fall through to the grid
        // underneath.
        BindProperty(context, emptyStatePanel, Visual.IsVisibleProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Not().Property(XamlIlHelpers.gpz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
        emptyStatePanel.IsHitTestVisible = false;
        var emptyStatePlaceholder = new PantryDeskApp.Controls.EmptyStatePlaceholder();
        ((ISupportInitialize)emptyStatePlaceholder).BeginInit();
        emptyStatePanel.Children.Add(emptyStatePlaceholder);
        emptyStatePlaceholder.Message = "No service events for the selected filters.";
        ((ISupportInitialize)emptyStatePlaceholder).EndInit();
        context.PopParent();
        ((ISupportInitialize)emptyStatePanel).EndInit();

        // Each pop matches the push for gridHost, gridBorder, layoutGrid and the root, in reverse
        // order, leaving the parent stack empty.
        context.PopParent();
        ((ISupportInitialize)gridHost).EndInit();
        context.PopParent();
        ((ISupportInitialize)gridBorder).EndInit();
        context.PopParent();
        ((ISupportInitialize)layoutGrid).EndInit();
        context.PopParent();
        ((ISupportInitialize)rootInstance).EndInit();

        // The scope is attached to the root and then completed; any Register call after Complete
        // would be too late.
        NameScope.SetNameScope(rootInstance, context.AvaloniaNameScope);
        context.AvaloniaNameScope.Complete();
    }

    /// <summary>
    /// Sets the target property so the StaticResourceExtension knows which property it is providing
    /// for, then clears it so a later lookup does not see a stale target.
    /// </summary>
    private static object ProvideStaticResource(ViewContext context, string key, object targetProperty)
    {
        var resource = new StaticResourceExtension(key);
        context.ProvideTargetProperty = targetProperty;
        var value = resource.ProvideValue(context);
        context.ProvideTargetProperty = null;
        return value;
    }

    /// <summary>
    /// Builds a single-step path from the DataContext to the given property, using an
    /// INotifyPropertyChanged accessor so the target updates when the view model raises
    /// PropertyChanged.
    /// </summary>
    private static CompiledBindingExtension PropertyBinding(IPropertyInfo property)
    {
        return new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
    }

    /// <summary>
    /// Uses the same set-then-clear pattern on ProvideTargetProperty as ProvideStaticResource, and
    /// returns the binding produced for that target.
    /// </summary>
    private static CompiledBinding ProvideBinding(ViewContext context, CompiledBindingExtension binding, object targetProperty)
    {
        context.ProvideTargetProperty = targetProperty;
        var provided = binding.ProvideValue(context);
        context.ProvideTargetProperty = null;
        return provided;
    }

    /// <summary>
    /// Combines ProvideBinding with Bind, so the target property is both the context's target
    /// during resolution and the property that gets bound.
    /// </summary>
    private static void BindProperty(ViewContext context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding)
    {
        target.Bind(property, ProvideBinding(context, binding, property));
    }

    /// <summary>
    /// Adds one card to the given column: a rounded border around a large value bound to
    /// valueProperty, with a fixed small caption under it. The border is pushed so its brush
    /// lookups resolve against it.
    /// </summary>
    private static void AddSummaryCard(ViewContext context, Grid summaryGrid, int column, Thickness margin, IPropertyInfo valueProperty, string label)
    {
        var card = new Border();
        ((ISupportInitialize)card).BeginInit();
        summaryGrid.Children.Add(card);
        context.PushParent(card);
        Grid.SetColumn(card, column);
        XamlDynamicSetters.grm(card, ProvideStaticResource(context, "CreamBrush", Border.BackgroundProperty));
        XamlDynamicSetters.grn(card, ProvideStaticResource(context, "SoilBorder15Brush", Border.BorderBrushProperty));
        card.BorderThickness = new Thickness(1);
        card.CornerRadius = new CornerRadius(8);
        card.Padding = new Thickness(16);
        card.Margin = margin;

        var content = new StackPanel();
        ((ISupportInitialize)content).BeginInit();
        card.Child = content;
        context.PushParent(content);
        content.Spacing = 6;

        var valueText = new TextBlock();
        ((ISupportInitialize)valueText).BeginInit();
        content.Children.Add(valueText);
        context.PushParent(valueText);
        valueText.Classes.Add("HeadingLarge");
        // The value text uses SoilBrush on the card's CreamBrush background; the caption below
        // keeps its style's colour.
        XamlDynamicSetters.grp(valueText, ProvideStaticResource(context, "SoilBrush", TextBlock.ForegroundProperty));
        BindProperty(context, valueText, TextBlock.TextProperty, PropertyBinding(valueProperty));
        context.PopParent();
        ((ISupportInitialize)valueText).EndInit();

        var labelText = new TextBlock();
        ((ISupportInitialize)labelText).BeginInit();
        content.Children.Add(labelText);
        labelText.Classes.Add("LabelSmall");
        labelText.Text = label;
        ((ISupportInitialize)labelText).EndInit();

        context.PopParent();
        ((ISupportInitialize)content).EndInit();
        context.PopParent();
        ((ISupportInitialize)card).EndInit();
    }

    /// <summary>
    /// Does no push or pop, because the label uses no static resources or bindings that need the
    /// context.
    /// </summary>
    private static void AddFilterLabel(StackPanel panel, string text)
    {
        var label = new TextBlock();
        ((ISupportInitialize)label).BeginInit();
        panel.Children.Add(label);
        label.Classes.Add("LabelSmall");
        label.Text = text;
        label.VerticalAlignment = VerticalAlignment.Center;
        ((ISupportInitialize)label).EndInit();
    }

    /// <summary>
    /// Adds a label-plus-ComboBox pair to the filter row. The items come one-way from
    /// itemsProperty, while the selection is two-way, so picking an entry writes it back to
    /// selectedProperty.
    /// </summary>
    private static void AddComboFilter(ViewContext context, WrapPanel filters, string label, double minWidth, IPropertyInfo itemsProperty, IPropertyInfo selectedProperty, bool hasTrailingMargin)
    {
        var panel = new StackPanel();
        ((ISupportInitialize)panel).BeginInit();
        filters.Children.Add(panel);
        context.PushParent(panel);
        panel.Orientation = Orientation.Horizontal;
        panel.Spacing = 8;
        if (hasTrailingMargin)
        {
            panel.Margin = new Thickness(0, 0, 16, 0);
        }
        AddFilterLabel(panel, label);

        var comboBox = new ComboBox();
        ((ISupportInitialize)comboBox).BeginInit();
        panel.Children.Add(comboBox);
        context.PushParent(comboBox);
        comboBox.MinWidth = minWidth;
        BindProperty(context, comboBox, ItemsControl.ItemsSourceProperty, PropertyBinding(itemsProperty));
        var selectedBinding = PropertyBinding(selectedProperty);
        // Mode must be set before ProvideBinding, because the binding is resolved at that call.
        selectedBinding.Mode = BindingMode.TwoWay;
        XamlDynamicSetters.gsb(comboBox, ProvideBinding(context, selectedBinding, SelectingItemsControl.SelectedItemProperty));
        context.PopParent();
        ((ISupportInitialize)comboBox).EndInit();

        context.PopParent();
        ((ISupportInitialize)panel).EndInit();
    }

    /// <summary>
    /// Adds a CalendarDatePicker with a fixed 140-pixel minimum width. It is bound two-way to
    /// dateProperty, so user picks update the view model and view-model changes move the picker.
    /// </summary>
    private static void AddDatePicker(ViewContext context, StackPanel panel, IPropertyInfo dateProperty)
    {
        var datePicker = new CalendarDatePicker();
        ((ISupportInitialize)datePicker).BeginInit();
        panel.Children.Add(datePicker);
        context.PushParent(datePicker);
        var dateBinding = PropertyBinding(dateProperty);
        dateBinding.Mode = BindingMode.TwoWay;
        BindProperty(context, datePicker, CalendarDatePicker.SelectedDateProperty, dateBinding);
        datePicker.MinWidth = 140;
        context.PopParent();
        ((ISupportInitialize)datePicker).EndInit();
    }

    /// <summary>
    /// The command path goes from the root element, through its DataContext, to commandProperty.
    /// The command therefore comes from the root's DataContext rather than from the menu item's own
    /// DataContext.
    /// </summary>
    private static void AddMenuItem(ViewContext context, ContextMenu contextMenu, string header, MaterialIconKind iconKind, IPropertyInfo commandProperty)
    {
        var menuItem = new MenuItem();
        ((ISupportInitialize)menuItem).BeginInit();
        contextMenu.Items.Add(menuItem);
        context.PushParent(menuItem);
        menuItem.Header = header;
        // The icon is set through the attached MenuItemProperties.SetIconKind rather than the menu
        // item's own Icon property.
        MenuItemProperties.SetIconKind(menuItem, iconKind);
        var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
            .ElementName(context.AvaloniaNameScope, "ServiceHistoryRoot")
            .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
            .Property(commandProperty, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());
        BindProperty(context, menuItem, MenuItem.CommandProperty, commandBinding);
        context.PopParent();
        ((ISupportInitialize)menuItem).EndInit();
    }

    /// <summary>
    /// Builds a template column whose header is a DataGridHeaderSort button. Clicking it runs the
    /// bound sort command with sortKey as its parameter; for example, the Status column sends
    /// "Status". The header also shows an indicator text, and cells are built from the given
    /// builder.
    /// </summary>
    private static void AddColumn(ViewContext context, DataGrid grid, string width, double? minWidth, string title, string sortKey, nint cellTemplateBuilder)
    {
        var column = new DataGridTemplateColumn();
        context.PushParent(column);
        // The width string is converted with the invariant culture, so "180" and "*" parse the
        // same on every locale.
        column.Width = (DataGridLength)new DataGridLengthConverter().ConvertFrom((ITypeDescriptorContext)context, CultureInfo.InvariantCulture, width);
        if (minWidth.HasValue)
        {
            column.MinWidth = minWidth.Value;
        }

        var headerButton = new Button();
        ((ISupportInitialize)headerButton).BeginInit();
        column.Header = headerButton;
        context.PushParent(headerButton);
        headerButton.Classes.Add("DataGridHeaderSort");
        BindProperty(context, headerButton, Button.CommandProperty, PropertyBinding(XamlIlHelpers.goz()));
        headerButton.CommandParameter = sortKey;

        var headerContent = new StackPanel();
        ((ISupportInitialize)headerContent).BeginInit();
        headerButton.Content = headerContent;
        context.PushParent(headerContent);
        headerContent.Orientation = Orientation.Horizontal;
        headerContent.Spacing = 4;

        var titleText = new TextBlock();
        ((ISupportInitialize)titleText).BeginInit();
        headerContent.Children.Add(titleText);
        titleText.Text = title;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        ((ISupportInitialize)titleText).EndInit();

        var indicatorText = new TextBlock();
        ((ISupportInitialize)indicatorText).BeginInit();
        headerContent.Children.Add(indicatorText);
        context.PushParent(indicatorText);
        indicatorText.VerticalAlignment = VerticalAlignment.Center;
        // The indicator text comes from SortIndicatorConverter, which is given two view-model
        // values and this column's own sort key.
        var indicatorBinding = new MultiBinding();
        context.PushParent(indicatorBinding);
        indicatorBinding.Converter = (IMultiValueConverter)ProvideStaticResource(context, "SortIndicatorConverter", XamlIlHelpers.fmh());
        indicatorBinding.Bindings.Add(ProvideBinding(context, PropertyBinding(XamlIlHelpers.gpc()), XamlIlHelpers.fmk()));
        indicatorBinding.Bindings.Add(ProvideBinding(context, PropertyBinding(XamlIlHelpers.gpf()), XamlIlHelpers.fmk()));
        // The third input is a binding to a constant Source, so each header's converter receives
        // its own sortKey next to the two shared values.
        indicatorBinding.Bindings.Add(ProvideBinding(context, new CompiledBindingExtension { Source = sortKey }, XamlIlHelpers.fmk()));
        context.PopParent();
        indicatorText.Bind(TextBlock.TextProperty, indicatorBinding);
        context.PopParent();
        ((ISupportInitialize)indicatorText).EndInit();

        context.PopParent();
        ((ISupportInitialize)headerContent).EndInit();
        context.PopParent();
        ((ISupportInitialize)headerButton).EndInit();

        // The template is typed to ServiceEventRow. Its content is created through the deferred
        // factory from cellTemplateBuilder when the template is instantiated, not here.
        var cellTemplate = new Avalonia.Markup.Xaml.Templates.DataTemplate();
        context.PushParent(cellTemplate);
        cellTemplate.DataType = typeof(PantryDeskApp.Models.ServiceEventRow);
        cellTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(cellTemplateBuilder, context);
        context.PopParent();
        column.CellTemplate = cellTemplate;
        context.PopParent();
        // The column is added only after its header, width and cell template are all set.
        grid.Columns.Add(column);
    }
}
