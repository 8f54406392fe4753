/*
 * The main window, once loaded, gives its overlay layer to the app view model's modal service. It
 * also keeps the idle timeout attached only while the shell is visible, re-syncing it when
 * visibility or the idle settings change. Moving the window closes any open context menus in its
 * visual tree. The logo menu opens only for admins.
 */
namespace PantryDeskApp.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PantryDeskApp.Services;
using PantryDeskApp.ViewModels;

/// <summary>The main application window.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Attached on load and detached on close.
    /// </summary>
    private readonly OutsideClickBlurService _outsideClickBlurService = new();

    /// <summary>Initializes a new instance of the <see cref="MainWindow" /> class.</summary>
    public MainWindow()
    {
        InitializeComponent();
        this.PositionChanged += (_, _) => CloseOpenContextMenus(this);
    }

    /// <inheritdoc />
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _outsideClickBlurService.Attach(this);
        OverlayLayer? overlayLayer = OverlayLayer.GetOverlayLayer(this);
        // Modal and idle wiring needs both an overlay layer and an AppViewModel data context; if
        // either is missing, no handlers are subscribed.
        if (overlayLayer is not null && DataContext is AppViewModel app)
        {
            app.ModalService.Initialize(overlayLayer);
            app.PropertyChanged += this.OnAppViewModelPropertyChanged;
            app.IdleTimeoutSettingsChanged += this.OnIdleTimeoutSettingsChanged;
            // Initial sync; later changes arrive through the two handlers subscribed above.
            if (app.IsShellVisible)
            {
                app.AttachIdleTimeout(this);
            }
        }
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        _outsideClickBlurService.Detach(this);
        base.OnClosed(e);
    }

    private void OnIdleTimeoutSettingsChanged(object? sender, EventArgs e)
    {
        // Events from any sender other than an AppViewModel are ignored.
        if (sender is AppViewModel vm)
        {
            this.SyncIdleTimeout(vm);
        }
    }

    private void SyncIdleTimeout(AppViewModel vm)
    {
        if (vm.IsShellVisible)
        {
            vm.AttachIdleTimeout(this);
        }
        else
        {
            vm.DetachIdleTimeout();
        }
    }

    private void LogoContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling stops the menu opening for non-admins; without an AppViewModel context it
        // opens normally.
        if (DataContext is AppViewModel app && !app.Shell.IsAdmin)
        {
            e.Cancel = true;
        }
    }

    private void OnAppViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not AppViewModel vm || e.PropertyName != nameof(AppViewModel.IsShellVisible))
        {
            return;
        }

        this.SyncIdleTimeout(vm);
    }

    private static void CloseOpenContextMenus(Visual visual)
    {
        // Closes both a control's own context menu and any ContextMenu met directly in the tree,
        // then recurses into every child.
        if (visual is Control control && control.ContextMenu?.IsOpen == true)
        {
            control.ContextMenu.Close();
        }

        if (visual is ContextMenu contextMenu && contextMenu.IsOpen)
        {
            contextMenu.Close();
        }

        foreach (Visual child in visual.GetVisualChildren())
        {
            CloseOpenContextMenus(child);
        }
    }
}
