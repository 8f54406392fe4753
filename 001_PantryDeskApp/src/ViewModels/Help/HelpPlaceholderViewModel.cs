namespace PantryDeskApp.ViewModels.Help;

/// <summary>Stub flyout for Help—Watch Tutorial / Help Center until real content lands.</summary>
public sealed class HelpPlaceholderViewModel : ViewModelBase
{
    /// <summary>
    /// The title is fixed at construction; there is no setter, so a different title needs a new
    /// instance.
    /// </summary>
    public HelpPlaceholderViewModel(string title)
    {
        Title = title;
    }

    public string Title { get; }
}
