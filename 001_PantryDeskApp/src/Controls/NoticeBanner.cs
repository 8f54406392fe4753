using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace PantryDeskApp.Controls;

/// <summary>
/// Informational strip with an icon and wrapped text, shown at the top of a page.
/// </summary>
public class NoticeBanner : UserControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<NoticeBanner, string?>(nameof(Text));

    public NoticeBanner()
        : this(MaterialIconKind.InformationOutline, "WheatTintBrush", "WheatBrush")
    {
    }

    /// <summary>
    /// Builds the strip with the given icon and the resource keys of its fill and border.
    /// </summary>
    protected NoticeBanner(MaterialIconKind iconKind, string backgroundKey, string borderKey)
    {
        var icon = new MaterialIcon
        {
            Kind = iconKind,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Top,
        };
        icon.Bind(ForegroundProperty, icon.GetResourceObservable("SoilBrush"));

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Classes.Add("BodyRegular");
        text.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));
        Grid.SetColumn(text, 1);

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
                Children = { icon, text },
            },
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(backgroundKey));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(borderKey));
        Content = border;
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
