using Avalonia.Controls;

namespace PantryDeskApp.Views;

public partial class MemberSearchDropdown : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; all behaviour lives in the markup and its bound view model.
    /// </summary>
    public MemberSearchDropdown()
    {
        InitializeComponent();
    }
}
