using Avalonia;
using Avalonia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace PantryDeskApp.Attached;

/// <summary>
/// Lets a MenuItem name its Material icon in XAML (IconKind="Check") instead of building the icon.
/// </summary>
public static class MenuItemProperties
{
    public static readonly AttachedProperty<MaterialIconKind?> IconKindProperty =
        AvaloniaProperty.RegisterAttached<MenuItem, MaterialIconKind?>("IconKind", typeof(MenuItemProperties));

    static MenuItemProperties()
    {
        IconKindProperty.Changed.AddClassHandler<MenuItem>((item, e) =>
        {
            item.Icon = e.NewValue is MaterialIconKind kind
                ? new MaterialIcon { Kind = kind, Width = 16, Height = 16 }
                : null;
        });
    }

    public static MaterialIconKind? GetIconKind(MenuItem element) => element.GetValue(IconKindProperty);

    public static void SetIconKind(MenuItem element, MaterialIconKind? value) => element.SetValue(IconKindProperty, value);
}
