/*
 * Creates the four Help sub-tab view models once and tracks which one is shown by a string key,
 * starting on "WhatsNew". Changing ActiveSubTab raises notices for the four Is*Active flags and
 * for ActiveSubTabViewModel, so the tab highlights and the shown content change together. Tab
 * switches come either from SwitchSubTabCommand, which accepts only the four known keys, or from
 * SwitchToWhatsNew.
 */
using System;
using System.Reactive;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Host for the Help page; sub-tabs include Guide, Tutorials, What's New, and About.
/// </summary>
public sealed class HelpViewModel : ViewModelBase, IDisposable
{
    private string _activeSubTab = "WhatsNew";

    public HelpViewModel()
    {
        Guide = new Help.HelpPlaceholderViewModel("Guide");
        Tutorials = new Help.HelpPlaceholderViewModel("Tutorials");
        WhatsNew = new Help.HelpWhatsNewViewModel();
        About = new Help.HelpPlaceholderViewModel("About");

        SwitchSubTabCommand = ReactiveCommand.Create<string>(ExecuteSwitchSubTab);
    }

    public string ActiveSubTab
    {
        get => _activeSubTab;
        private set
        {
            this.RaiseAndSetIfChanged(ref _activeSubTab, value);
            this.RaisePropertyChanged(nameof(IsGuideActive));
            this.RaisePropertyChanged(nameof(IsTutorialsActive));
            this.RaisePropertyChanged(nameof(IsWhatsNewActive));
            this.RaisePropertyChanged(nameof(IsAboutActive));
            this.RaisePropertyChanged(nameof(ActiveSubTabViewModel));
        }
    }

    public bool IsGuideActive => ActiveSubTab == "Guide";

    public bool IsTutorialsActive => ActiveSubTab == "Tutorials";

    public bool IsWhatsNewActive => ActiveSubTab == "WhatsNew";

    public bool IsAboutActive => ActiveSubTab == "About";

    public Help.HelpPlaceholderViewModel Guide { get; }

    public Help.HelpPlaceholderViewModel Tutorials { get; }

    public Help.HelpWhatsNewViewModel WhatsNew { get; }

    public Help.HelpPlaceholderViewModel About { get; }

    /// <summary>
    /// An unknown key falls back to WhatsNew, but the setter can only receive one of the four known
    /// keys.
    /// </summary>
    public ViewModelBase ActiveSubTabViewModel => ActiveSubTab switch
    {
        "Guide" => Guide,
        "Tutorials" => Tutorials,
        "WhatsNew" => WhatsNew,
        "About" => About,
        _ => WhatsNew
    };

    public ReactiveCommand<string, Unit> SwitchSubTabCommand { get; }

    private void ExecuteSwitchSubTab(string tab)
    {
        // Any other string, including null, is ignored and leaves the current tab unchanged.
        if (tab is "Guide" or "Tutorials" or "WhatsNew" or "About")
        {
            ActiveSubTab = tab;
        }
    }

    /// <summary>
    /// Switches the active sub-tab to What's New.
    /// </summary>
    public void SwitchToWhatsNew()
    {
        ActiveSubTab = "WhatsNew";
    }

    /// <summary>
    /// Only the WhatsNew view model is disposed here; the three placeholder view models are not.
    /// </summary>
    public void Dispose()
    {
        WhatsNew.Dispose();
    }
}
