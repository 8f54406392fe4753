/*
 * Code-behind for the member editor window, which only loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdMemberEditorWindow : Window
{
    [SuppressMessage("Trimming", "IL2026", Justification = "Avalonia data binding handles this at runtime.")]
    public HouseholdMemberEditorWindow()
    {
        InitializeComponent();

    }
}
