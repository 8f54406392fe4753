using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PantryDeskApp.Views;

/// <summary>
/// Simplified dedicated barcode deck scan view.
/// </summary>
public partial class DeckScanView : ActivatableUserControl<ViewModels.DeckScanViewModel>
{
    public DeckScanView()
    {
        InitializeComponent();
        // Focus waits for Loaded; before joining the visual tree the box cannot take focus.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Focus barcode field on open
        BarcodeTextBox?.Focus();
    }
}
