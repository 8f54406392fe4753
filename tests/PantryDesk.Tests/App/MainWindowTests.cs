/*
 * Shows the main window bound to a fresh AppViewModel on the headless platform, checks that it
 * builds a visual tree, and then closes it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using PantryDeskApp.ViewModels;
using PantryDeskApp.Views;

namespace PantryDesk.Tests.App;

public sealed class MainWindowTests : TestDatabase
{
    [AvaloniaFact]
    public void MainWindowShowsTheAppViewModel()
    {
        var vm = new AppViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.NotEmpty(window.GetVisualDescendants().OfType<Control>());
        window.Close();
    }
}
