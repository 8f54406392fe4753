/*
 * A labelled checkbox entry whose checked state notifies bindings. The constructor sets the
 * starting state without raising a change.
 */
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class RaceCheckboxItem : ReactiveObject
{
    private bool _isChecked;

    public RaceCheckboxItem(string label, bool isChecked = false)
    {
        Label = label;
        _isChecked = isChecked;
    }

    public string Label { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => this.RaiseAndSetIfChanged(ref _isChecked, value);
    }
}
