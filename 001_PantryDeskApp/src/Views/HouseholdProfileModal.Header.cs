/*
 * Builds the household profile modal's header in code: a card summary and a link-style print
 * action on the left, and a Delete button on the right, with a rule underneath. Text and
 * visibility bind to the inherited HouseholdProfileViewModel data context. Both commands instead
 * bind through the DataContext of the element named ProfileModalRoot, so they resolve from the
 * modal root rather than from the local context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileModal : ActivatableUserControl<HouseholdProfileViewModel>
{
    /// <summary>
    /// Returns a new control tree on each call, so calling it twice would give two independent
    /// headers with their own bindings.
    /// </summary>
    private Control BuildHouseholdHeader()
    {
        // Only the bottom edge has thickness, which draws a single divider under the header. The
        // vertical padding keeps the text off that line.
        return new Border
        {
            BorderBrush = this.FindResource("SoilBorder15Brush") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 8, 0, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    // Card info
                    new StackPanel
                    {
                        // Column 0 is star-sized and takes the leftover width. This keeps the
                        // Delete button in the Auto column pushed to the right edge at its natural
                        // width.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // These bindings have no Source or ElementName, so they read
                                // CardDisplayLine, StatusDisplay and MemberCountLabel from the
                                // DataContext this control inherits. The print button below uses a
                                // fully transparent background with zero border and padding, so it
                                // renders like a text link, and it shows only while CanPrint is
                                // true. The Delete button passes DeleteConfirmCommand, read from
                                // the local context, as the parameter to DeleteRequestCommand.
                                Classes = { "BodyRegular" },
                                [!TextBlock.TextProperty] = new Binding(nameof(HouseholdProfileViewModel.CardDisplayLine))
                            },
                            new TextBlock
                            {
                                Classes = { "BodyRegular" },
                                Foreground = this.FindResource("SoilBrush") as IBrush,
                                Opacity = 0.85,
                                Inlines =
                                {
                                    new Run { [!Run.TextProperty] = new Binding(nameof(HouseholdProfileViewModel.StatusDisplay)) },
                                    " ",
                                    new Run(" · "),
                                    " ",
                                    new Run { [!Run.TextProperty] = new Binding(nameof(HouseholdProfileViewModel.MemberCountLabel)) }
                                }
                            },
                            // Print button
                            new Button
                            {
                                Background = Brush.Parse("#00FFFFFF"),
                                BorderThickness = new Thickness(0),
                                Padding = new Thickness(0),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Foreground = this.FindResource("FernBrush") as IBrush,
                                Content = "View in Admin → Print ID Cards",
                                [!Button.IsVisibleProperty] = new Binding(nameof(HouseholdProfileViewModel.CanPrint)),
                                [!Button.CommandProperty] = new Binding("DataContext." + nameof(HouseholdProfileViewModel.PrintCardsCommand)) { ElementName = "ProfileModalRoot" }
                            }
                        }
                    },
                    // Delete button
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(8, 0, 0, 0),
                        Classes = { "Warning" },
                        Content = "Delete",
                        [!Button.IsVisibleProperty] = new Binding(nameof(HouseholdProfileViewModel.CanDeleteHousehold)),
                        [!Button.CommandProperty] = new Binding("DataContext." + nameof(HouseholdProfileViewModel.DeleteRequestCommand)) { ElementName = "ProfileModalRoot" },
                        [!Button.CommandParameterProperty] = new Binding(nameof(HouseholdProfileViewModel.DeleteConfirmCommand))
                    }
                }
            }
        };
    }
}
