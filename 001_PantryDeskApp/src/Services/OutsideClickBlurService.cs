using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PantryDeskApp.Attached;
using PantryDeskApp.Views;

namespace PantryDeskApp.Services;

/// <summary>
/// Clears window-level keyboard focus when an operator presses outside an active text-entry field.
/// </summary>
/// <remarks>
/// <para>
/// Pointer presses on the window are observed on the tunnel route. When they land outside the
/// focused text-entry control, this service moves keyboard focus to <c>null</c> so blur
/// handlers fire.
/// </para>
/// <para>
/// Presses inside hosts marked with <see cref="OutsideClickBlurExemptions"/> as autocomplete
/// suggestions, open popups, open context menus and menu items keep the current focus.
/// </para>
/// </remarks>
public sealed class OutsideClickBlurService
{
    private Window? _window;

    public void Attach(Window window)
    {
        // Re-attaching the same window removes its earlier handler first, so each press is handled
        // only once.
        Detach(window);
        _window = window;
        // On the tunnel route the window sees the press before any child element does; presses
        // already marked handled are skipped.
        window.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    public void Detach(Window window)
    {
        // Only the currently attached window is detached; a call with any other window does
        // nothing.
        if (_window != window)
        {
            return;
        }

        window.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _window = null;
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TopLevel topLevel)
        {
            return;
        }

        // Focus is read before this press can change it, and only text-entry focus is ever
        // cleared.
        var focused = topLevel.FocusManager?.GetFocusedElement();
        if (focused is not Visual focusedVisual || !IsTextEntryFocus(focused))
        {
            return;
        }

        // Focus held inside the deck scan surface is never dismissed by outside presses.
        if (IsWithinDeckScanView(focusedVisual))
        {
            return;
        }

        if (e.Source is not Visual hit)
        {
            return;
        }

        // A press on the focused control itself or on its hosting text-entry control keeps focus.
        if (IsWithinTextEntryRetentionZone(hit, focusedVisual))
        {
            return;
        }

        if (IsPressWithinExemptSurface(hit))
        {
            return;
        }

        topLevel.FocusManager?.Focus(null, NavigationMethod.Pointer);
    }

    private static bool IsTextEntryFocus(IInputElement? focused)
    {
        if (focused is TextBox or NumericUpDown or CalendarDatePicker or ComboBox)
        {
            return true;
        }

        // Also covers focus on any element nested inside a NumericUpDown, CalendarDatePicker or
        // ComboBox.
        return FindTextEntryHost(focused as Visual) is not null;
    }

    /// <summary>
    /// Walks up from the focused visual (which is often the inner <see cref="TextBox"/>) until it
    /// finds a hosting text-entry control such as <see cref="NumericUpDown"/>.
    /// </summary>
    private static Control? FindTextEntryHost(Visual? visual)
    {
        while (visual is not null)
        {
            // The starting visual counts too, but TextBox is not listed, so a standalone TextBox
            // has no host.
            if (visual is NumericUpDown or CalendarDatePicker or ComboBox)
            {
                return visual as Control;
            }

            visual = visual.GetVisualParent();
        }

        return null;
    }

    private static bool IsWithinTextEntryRetentionZone(Visual hit, Visual focused)
    {
        if (IsDescendantOf(hit, focused))
        {
            return true;
        }

        // Presses on other parts of the host, outside the focused element, also keep focus.
        var host = FindTextEntryHost(focused);
        return host is not null && IsDescendantOf(hit, host);
    }

    private static bool IsWithinDeckScanView(Visual visual)
    {
        // This walks up from the focused element, not from the press target.
        for (Visual? current = visual; current is not null; current = current.GetVisualParent())
        {
            if (current is DeckScanView)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Press that lands inside an opted-in autocomplete suggestions host, an open popup,
    /// an open context menu or a menu item. Blur stays off for these.
    /// </summary>
    private static bool IsPressWithinExemptSurface(Visual hit)
    {
        for (Visual? current = hit; current is not null; current = current.GetVisualParent())
        {
            if (current is Control control
                && OutsideClickBlurExemptions.GetIsAutocompleteSuggestions(control))
            {
                return true;
            }

            // Transient menu surfaces keep focus so item clicks still reach their commands.
            if (current is Popup { IsOpen: true })
            {
                return true;
            }

            if (current is ContextMenu { IsOpen: true })
            {
                return true;
            }

            // Menu items are exempt whether or not their menu is open.
            if (current is MenuItem)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDescendantOf(Visual node, Visual ancestor)
    {
        for (Visual? current = node; current is not null; current = current.GetVisualParent())
        {
            if (current == ancestor)
            {
                return true;
            }
        }

        return false;
    }
}
