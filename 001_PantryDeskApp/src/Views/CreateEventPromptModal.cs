/*
 * Loads a XAML-defined modal view for the create-event prompt view model and makes it report the
 * whole available area as its size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class CreateEventPromptModal : ActivatableUserControl<CreateEventPromptViewModel>
{
    public CreateEventPromptModal()
    {
        InitializeComponent();
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Children are still measured by the base call, but its computed size is discarded in
        // favour of availableSize.
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
