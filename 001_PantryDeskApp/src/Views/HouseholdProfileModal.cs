/*
 * Builds, in code rather than markup, the card that shows one note in the household profile modal.
 * Brushes, styles and value converters are fetched by key through Resource when the card is built,
 * while every data binding reads from the card's DataContext, which must be the note itself. The
 * card's border color, opacity and expiry label are produced by converters that receive the whole
 * note, so how a note looks is decided in those converters, not here. The edit and delete buttons
 * reach past the note to the view model on the element named ProfileModalRoot, passing the note as
 * the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileModal : ActivatableUserControl<HouseholdProfileViewModel>
{
    /// <summary>
    /// Looks up a resource by key from this control, its ancestors or the application. Values are
    /// fetched once, when BuildNoteCard runs, so later changes to a resource do not reach cards
    /// that already exist.
    /// </summary>
    private object? Resource(string key) => this.FindResource(key);

    /// <summary>
    /// Returns a bordered card whose bindings expect a note object with IsFavorite,
    /// IsHouseholdFavorite, IsDeleted, Body and CreatedAtUtc. The header row holds status icons on
    /// the left and edit/delete buttons on the right, followed by the note body and its creation
    /// date.
    /// </summary>
    private Border BuildNoteCard()
    {
        // BorderBrush and Opacity use a Binding with no path, so their converters receive the
        // entire note rather than a single property. This lets one converter weigh several note
        // fields at once, for example to dim a note or recolor its border.
        return new Border()
        {
            Background = (IBrush?)Resource("CreamDarkBrush"),
            [!Border.BorderBrushProperty] = new Avalonia.Data.Binding() { Converter = (IValueConverter?)Resource("NoteBorderBrushConverter") },
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            [!Visual.OpacityProperty] = new Avalonia.Data.Binding() { Converter = (IValueConverter?)Resource("NoteOpacityConverter") },
            Child = new StackPanel()
            {
                Spacing = 4,
                Children =
                {
                    // Grid: streek-icoontjes (links) | edit/delete (rechts)
                    new Grid()
                    {
                        // The first column takes all remaining width and the second sizes to its
                        // content, so the edit and delete buttons stay pinned to the right edge
                        // however wide the card is.
                        ColumnDefinitions = new ColumnDefinitions("*, Auto"),
                        Children =
                        {
                            // ★ Streek-icoontjes linksboven
                            new StackPanel()
                            {
                                // Places the status icons in the stretching first column, so long
                                // expiry text grows into free space instead of pushing the buttons
                                // aside.
                                [Grid.ColumnProperty] = 0,
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new MaterialIcon()
                                    {
                                        // The heart binds straight to IsFavorite as a boolean, and
                                        // the trophy binds straight to IsHouseholdFavorite. The
                                        // expiry label below uses IsNotNull instead, so it appears
                                        // whenever IsHouseholdFavorite is non-null, whatever its
                                        // value.
                                        Kind = MaterialIconKind.Heart,
                                        Width = 18, Height = 18,
                                        Foreground = (IBrush?)Resource("RoosterBrush"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!MaterialIcon.IsVisibleProperty] =
                                            new Avalonia.Data.Binding("IsFavorite"),
                                    },
                                    new MaterialIcon()
                                    {
                                        Kind = MaterialIconKind.Trophy,
                                        Width = 18, Height = 18,
                                        Foreground = (IBrush?)Resource("WheatBrush"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!MaterialIcon.IsVisibleProperty] =
                                            new Avalonia.Data.Binding("IsHouseholdFavorite"),
                                    },
                                    new TextBlock()
                                    {
                                        Classes = { "LabelSmall" },
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!TextBlock.IsVisibleProperty] =
                                            new Avalonia.Data.Binding("IsHouseholdFavorite") { Converter = ObjectConverters.IsNotNull },
                                        [!TextBlock.TextProperty] =
                                            new Avalonia.Data.Binding() { Converter = (IValueConverter?)Resource("NoteExpirationDisplayConverter") },
                                    },
                                }
                            },
                            // Rechts: Edit + Delete
                            new StackPanel()
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                [Grid.ColumnProperty] = 1,
                                Children =
                                {
                                    new Button()
                                    {
                                        // The uint is read as ARGB, so 0xFFFFFF is 0x00FFFFFF with
                                        // an alpha of zero and paints fully transparent. Because
                                        // it is still a real brush rather than no brush, the whole
                                        // padded area of the button still responds to clicks. Each
                                        // command is found through the named root's DataContext,
                                        // since the card's own DataContext is the note, and the
                                        // empty CommandParameter binding hands that note to the
                                        // command. The edit button is disabled while IsDeleted is
                                        // true, but the delete button has no such binding.
                                        Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                        BorderThickness = new Thickness(0),
                                        Padding = new Thickness(4),
                                        [!Button.CommandProperty] =
                                            new Avalonia.Data.Binding("#ProfileModalRoot.DataContext.Notes.EditCommand"),
                                        [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
                                        [!Button.IsEnabledProperty] = new Avalonia.Data.Binding("!IsDeleted"),
                                        Content = new MaterialIcon()
                                        {
                                            Kind = MaterialIconKind.Pencil,
                                            Width = 20, Height = 20,
                                            Foreground = (IBrush?)Resource("SoilBrush")
                                        },
                                    },
                                    new Button()
                                    {
                                        Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                        BorderThickness = new Thickness(0),
                                        Padding = new Thickness(4),
                                        [!Button.CommandProperty] =
                                            new Avalonia.Data.Binding("#ProfileModalRoot.DataContext.Notes.DeleteCommand"),
                                        [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
                                        Content = new MaterialIcon()
                                        {
                                            Kind = MaterialIconKind.Delete,
                                            Width = 20, Height = 20,
                                            Foreground = (IBrush?)Resource("RoosterBrush")
                                        },
                                    },
                                }
                            },
                        }
                    },
                    // Body text
                    new TextBlock()
                    {
                        Classes = { "BodyRegular" },
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Body"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 8),
                    },
                    // Footer: aanmaakdatum
                    new TextBlock()
                    {
                        Classes = { "BodyMuted" },
                        FontSize = 11,
                        [!TextBlock.TextProperty] =
                            new Avalonia.Data.Binding("CreatedAtUtc") { Converter = (IValueConverter?)Resource("NoteCreatedDisplayConverter") },
                    },
                }
            },
        };
    }
}
