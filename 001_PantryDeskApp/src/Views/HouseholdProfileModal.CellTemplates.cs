/*
 * Builds the cell templates for the household profile grids, with display converters kept in this
 * control's resources under string keys. AddDisplayConverterResources must run before any
 * converted cell is built, because CreateConvertedCellText looks each converter up by key when a
 * cell is created. Every template binds with an empty Binding, so each cell shows its row item as
 * a whole.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PantryDeskApp.Converters;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileModal
{
    /// <summary>
    /// Each key here must match the string passed to CreateConvertedCellText.
    /// </summary>
    private void AddDisplayConverterResources()
    {
        Resources["ServiceEventTypeDisplayConverter"] = new ServiceEventTypeDisplayConverter();
        Resources["ServiceEventStatusDisplayConverter"] = new ServiceEventStatusDisplayConverter();
        Resources["ServiceEventDateDisplayConverter"] = new ServiceEventDateDisplayConverter();
        Resources["ServiceHistoryMemberConverter"] = new ServiceHistoryMemberConverter();
        Resources["MemberBirthdayDisplayConverter"] = new MemberBirthdayDisplayConverter();
        Resources["MemberPrimaryDisplayConverter"] = new MemberPrimaryDisplayConverter();
        Resources["HouseholdNoteExpirationDisplayConverter"] = new HouseholdNoteExpirationDisplayConverter();
        Resources["HouseholdNoteCreatedDisplayConverter"] = new HouseholdNoteCreatedDisplayConverter();
        Resources["HouseholdNoteBorderBrushConverter"] = new HouseholdNoteBorderBrushConverter();
        Resources["HouseholdNoteOpacityConverter"] = new HouseholdNoteOpacityConverter();
    }

    /// <summary>
    /// The lambda runs once per cell, so the resource lookup happens at cell creation rather than
    /// when the template is made.
    /// </summary>
    private IDataTemplate CreateMemberBirthdayCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateConvertedCellText("MemberBirthdayDisplayConverter"));

    private IDataTemplate CreateMemberPrimaryCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateConvertedCellText("MemberPrimaryDisplayConverter"));

    /// <summary>
    /// Same as CreatePaddedTextCellTemplate, but long text wraps inside the cell instead of running
    /// past it.
    /// </summary>
    private static IDataTemplate CreateWrappedTextCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            Padding = new Thickness(10, 6, 10, 6),
            TextWrapping = TextWrapping.Wrap
        });

    private static IDataTemplate CreatePaddedTextCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            Padding = new Thickness(10, 6, 10, 6)
        });

    /// <summary>
    /// If the key is missing or holds something that is not an IValueConverter, the as cast gives a
    /// null Converter and the cell shows the item's unconverted text.
    /// </summary>
    private TextBlock CreateConvertedCellText(string converterKey) =>
        new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding
            {
                Converter = this.FindResource(converterKey) as IValueConverter
            }
        };
}
