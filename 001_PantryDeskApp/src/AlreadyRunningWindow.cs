using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PantryDeskApp;

/// <summary>
/// Notice shown by <see cref="SecondInstanceApp"/> when another PantryDesk process already holds
/// the data directory; closing it ends this second process.
/// </summary>
public sealed class AlreadyRunningWindow : Window
{
    public AlreadyRunningWindow()
    {
        Title = "PantryDesk";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var okButton = new Button
        {
            Content = "OK",
            MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsDefault = true,
        };
        okButton.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            MaxWidth = 420,
            Children =
            {
                new TextBlock
                {
                    Text = "PantryDesk is already running",
                    FontSize = 18,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text = "Another PantryDesk window is already open on this computer. Switch to that window to continue.",
                    TextWrapping = TextWrapping.Wrap,
                },
                okButton,
            },
        };
    }
}
