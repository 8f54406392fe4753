/*
 * Loads the service history view's markup, registers two converters as resources, and builds cell
 * templates whose text comes from a given binding path and whose colour comes from the row's
 * Status.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using PantryDeskApp.Converters;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class ServiceHistoryView : ActivatableUserControl<ServiceHistoryViewModel>
{
    public ServiceHistoryView()
    {
        AvaloniaXamlLoader.Load(this);
        // Template code looks these converters up by key, so this call must have run before any
        // status template builds a cell.
        AddConverterResources();
    }

    private void AddConverterResources()
    {
        Resources["SortIndicatorConverter"] = new SortIndicatorConverter();
        Resources["ServiceEventStatusForegroundConverter"] = new ServiceEventStatusForegroundConverter();
    }

    private IDataTemplate CreateStatusTextTemplate(string textPath)
    {
        // Each cell gets a new TextBlock; its bindings resolve against the cell's data context.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // If the lookup fails, `as` yields null, and Status binds with no converter.
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding("Status")
            {
                Converter = this.FindResource("ServiceEventStatusForegroundConverter") as IValueConverter
            });
            textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
            return textBlock;
        });
    }
}
