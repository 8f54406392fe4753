using System;
using System.Collections.Generic;
using PantryDeskApp.Services;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Holds the shell's tab view models for one signed-in session. Each tab is created the first
/// time it is asked for and kept until <see cref="Clear"/>, so switching tabs keeps their state.
/// </summary>
public sealed class SessionTabRegistry
{
    private readonly AppViewModel _app;
    private readonly Dictionary<ShellTab, ViewModelBase> _tabs = new();
    private string _sessionRole = string.Empty;

    public SessionTabRegistry(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
    }

    /// <summary>
    /// Role of the signed-in user; tabs created afterwards (the check-in tab) get it.
    /// </summary>
    public void SetSessionRole(string role)
    {
        _sessionRole = role ?? string.Empty;
    }

    /// <summary>
    /// Returns the tab's view model, creating it first if needed.
    /// </summary>
    public T GetOrCreate<T>(ShellTab tab) where T : ViewModelBase
    {
        if (!_tabs.TryGetValue(tab, out var vm))
        {
            vm = Create(tab);
            _tabs[tab] = vm;
        }

        return (T)vm;
    }

    /// <summary>
    /// Returns the tab's view model when it has been created, else null.
    /// </summary>
    public T? TryGet<T>(ShellTab tab) where T : ViewModelBase
    {
        return _tabs.TryGetValue(tab, out var vm) ? vm as T : null;
    }

    /// <summary>
    /// Disposes and forgets every tab (logout, or leaving the shell).
    /// </summary>
    public void Clear()
    {
        foreach (var vm in _tabs.Values)
        {
            (vm as IDisposable)?.Dispose();
        }

        _tabs.Clear();
    }

    private ViewModelBase Create(ShellTab tab) => tab switch
    {
        ShellTab.CheckIn => new CheckInViewModel(_app, _sessionRole),
        ShellTab.Appointments => new AppointmentsViewModel(_app),
        ShellTab.Households => new HouseholdsViewModel(_app),
        ShellTab.ServiceHistory => new ServiceHistoryViewModel(_app),
        ShellTab.Reports => new ReportsViewModel(_app.ModalService),
        ShellTab.Admin => new AdminViewModel(_app),
        ShellTab.Help => new HelpViewModel(),
        _ => throw new ArgumentOutOfRangeException(nameof(tab), tab, null)
    };
}
