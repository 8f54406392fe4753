/*
 * Code-behind for the household profile window. It loads the XAML layout and lets the user move
 * the window by dragging the title-bar element.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileWindow : Window
{
    [SuppressMessage("Trimming", "IL2026", Justification = "Avalonia data binding handles this at runtime.")]
    public HouseholdProfileWindow()
    {
        InitializeComponent();
    }

    // ── Title-bar drag ────────────────────────────────────────────

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts the drag, and BeginMoveDrag hands the move over to the
        // windowing system.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
