/*
 * Suggests member names as the user types. Text changes are throttled by 200 ms, then the list is
 * rebuilt from household names first and database names second, with case-insensitive
 * de-duplication. Picking a suggestion through the command or the bound selected item copies it
 * into Text, clears the list and hides it. A suppression flag stops the reset of the selected item
 * from re-entering the selection handler. Losing focus hides the list through a delayed scheduler
 * that a selection cancels. The commit helpers fall back to an optional placeholder when the text
 * is blank.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class MemberNameAutocompleteViewModel : ReactiveObject {
    private readonly AutocompleteBlurHideScheduler _blurHide = new();
    private readonly IReadOnlyList<string> _dbNames;
    private readonly IReadOnlyList<string> _householdNames;
    private readonly string? _emptyCommitPlaceholder;
    private bool _suggestionsVisible;
    private string? _selectedSuggestion;
    private bool _suppressSelectedSuggestionHandler;
    private string _text = string.Empty;

    public MemberNameAutocompleteViewModel(
        IReadOnlyList<string> dbNames,
        IReadOnlyList<string>? householdNames = null,
        string? emptyCommitPlaceholder = null) {
        _dbNames = dbNames ?? throw new ArgumentNullException(nameof(dbNames));
        _householdNames = householdNames ?? Array.Empty<string>();
        _emptyCommitPlaceholder = emptyCommitPlaceholder;
        Suggestions = new ObservableCollection<string>();

        SelectSuggestionCommand = ReactiveCommand.Create<string>(SelectSuggestion);

        // Rebuilds only after 200 ms without a change, on the main thread because it changes the
        // bound collection. Text set by a selection also goes through this path, so the list is
        // recomputed for the chosen name.
        this.WhenAnyValue(x => x.Text)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(UpdateSuggestions);

        this.WhenAnyValue(x => x.SelectedSuggestion)
            .Where(name => !string.IsNullOrEmpty(name))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(name => {
                if (_suppressSelectedSuggestionHandler) {
                    return;
                }

                // Cancelling the pending blur hide lets a tap on a row finish the selection before
                // the list is hidden.
                _blurHide.CancelPendingHide();
                SelectSuggestion(name!);
                _suppressSelectedSuggestionHandler = true;
                SelectedSuggestion = null;
                _suppressSelectedSuggestionHandler = false;
            });
    }

    public string Text {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    public string? PlaceholderText => _emptyCommitPlaceholder;

    public bool AllowsEmptyCommit => !string.IsNullOrWhiteSpace(_emptyCommitPlaceholder);

    public ObservableCollection<string> Suggestions { get; }

    public string? SelectedSuggestion {
        get => _selectedSuggestion;
        set => this.RaiseAndSetIfChanged(ref _selectedSuggestion, value);
    }

    public bool SuggestionsVisible {
        get => _suggestionsVisible;
        private set => this.RaiseAndSetIfChanged(ref _suggestionsVisible, value);
    }

    public ReactiveCommand<string, Unit> SelectSuggestionCommand { get; }

    /// <summary>Hides the suggestion list on a short delay so tapping a row can finish first.</summary>
    public void HideSuggestionsOnBlur() {
        _blurHide.ScheduleHide(() => SuggestionsVisible = false);
    }

    /// <summary>Returns the name to use if the user moves on without picking a suggestion.</summary>
    public string ResolveCommitText() {
        var typed = Text.Trim();
        if (!string.IsNullOrWhiteSpace(typed)) {
            return typed;
        }

        // Blank text falls back to the placeholder, or to an empty string. For example, Text "  "
        // with placeholder "Unknown" returns "Unknown".
        return _emptyCommitPlaceholder ?? string.Empty;
    }

    public bool IsCommitAllowed() {
        var typed = Text.Trim();
        // A placeholder that is only whitespace does not allow an empty commit, although
        // ResolveCommitText would still return it.
        return !string.IsNullOrWhiteSpace(typed) || AllowsEmptyCommit;
    }

    private void SelectSuggestion(string name) {
        _blurHide.CancelPendingHide();
        Text = name;
        ClearSelectedSuggestion();
        Suggestions.Clear();
        SuggestionsVisible = false;
    }

    private void ClearSelectedSuggestion() {
        if (SelectedSuggestion == null) {
            return;
        }

        _suppressSelectedSuggestionHandler = true;
        SelectedSuggestion = null;
        _suppressSelectedSuggestionHandler = false;
    }

    private void UpdateSuggestions(string input) {
        var term = (input ?? string.Empty).Trim();
        ClearSelectedSuggestion();
        Suggestions.Clear();

        if (!string.IsNullOrEmpty(term)) {
            // Household names are added first, and the ignore-case set keeps only the first
            // spelling, so "Ann" and "ann" appear once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in _householdNames.Where(
                n => n.Contains(term, StringComparison.OrdinalIgnoreCase))) {
                if (seen.Add(name)) {
                    Suggestions.Add(name);
                }
            }

            foreach (var name in _dbNames.Where(
                n => n.Contains(term, StringComparison.OrdinalIgnoreCase))) {
                // The 12-item cap applies only to database names. For example, 15 household
                // matches all appear and no database name is added.
                if (seen.Add(name) && Suggestions.Count < 12) {
                    Suggestions.Add(name);
                }
            }
        }

        UpdateSuggestionsVisible(term);
    }

    private void UpdateSuggestionsVisible(string term) {
        // Hidden when the term is blank or nothing matched. Otherwise the shared helper decides
        // whether an exact match hides the list.
        if (string.IsNullOrWhiteSpace(term) || Suggestions.Count == 0) {
            SuggestionsVisible = false;
            return;
        }

        var hideOnExactMatch = AutocompleteSuggestionsVisibility.ShouldHideOnTerminalExactMatch(
            term,
            Suggestions);

        SuggestionsVisible = !hideOnExactMatch;
    }
}

/// <summary>
/// Wraps a member search result for a dropdown. DisplayName is computed once, from the member and
/// the primary name.
/// </summary>
public sealed class MemberSearchDropdownRow {
    public MemberSearchDropdownRow(PantryDeskCore.Models.MemberSearchResult source) {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        DisplayName = PantryDeskCore.Helpers.MemberDisplayHelper.GetDropdownDisplay(source.Member, source.PrimaryName);
    }

    public PantryDeskCore.Models.MemberSearchResult Source { get; }

    public string DisplayName { get; }
}
