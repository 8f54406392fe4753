using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

/// <summary>
/// Cancellation modal.
/// Collects notes and commits cancellation.
/// </summary>
public class CancelAppointmentModal : ActivatableUserControl<CancelAppointmentModalViewModel>
{
    public CancelAppointmentModal()
    {
        InitializeComponent();
    }
    
    protected override Size MeasureOverride(Size availableSize)
    {
        base.MeasureOverride(availableSize);
        return availableSize;
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
