/*
 * Avalonia view whose constructor only loads the controls declared in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PantryDeskApp.Views.Help;

public partial class HelpWhatsNewView : ActivatableUserControl<PantryDeskApp.ViewModels.Help.HelpWhatsNewViewModel>
{
    public HelpWhatsNewView() => InitializeComponent();
}
