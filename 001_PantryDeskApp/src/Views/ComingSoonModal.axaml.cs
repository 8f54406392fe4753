using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

/// <summary>
/// Reusable "coming soon" modal for nav items without a real destination yet.
/// Display only - no async, no DB, no service calls.
/// </summary>
public partial class ComingSoonModal : UserControl
{
    /// <summary>
    /// Registered as a styled property so the heading can bind to it through $parent without a
    /// DataContext; left unset, it stays null and the heading shows nothing.
    /// </summary>
    public static readonly Avalonia.StyledProperty<string> FeatureNameProperty =
        Avalonia.AvaloniaProperty.Register<ComingSoonModal, string>(nameof(FeatureName));

    public ComingSoonModal()
    {
        InitializeComponent();
    }

    public string FeatureName
    {
        get => GetValue(FeatureNameProperty);
        set => SetValue(FeatureNameProperty, value);
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Fill whatever room the host gives us.
        base.MeasureOverride(availableSize);
        // An unbounded host would pass infinity here, so this needs a host with a finite size.
        return availableSize;
    }

    /// <summary>
    /// Under any other parent, Close leaves the modal on screen.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // When hosted in an overlay layer, remove ourselves from it.
        (Parent as Avalonia.Controls.Primitives.OverlayLayer)?.Children.Remove(this);
    }
}
