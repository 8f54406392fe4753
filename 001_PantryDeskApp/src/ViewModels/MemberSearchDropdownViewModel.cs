/*
 * Drives a type-ahead member search box. Typed text is debounced, searched through the check-in
 * service and copied into SearchResults, which opens the dropdown. Focus and blur calls from the
 * view decide whether the dropdown shows, with the blur hide deferred through a scheduler. A pick,
 * made by ResolveSelection or by Enter when exactly one row matches, sets SelectedResult and is
 * pushed to SelectionResolved subscribers. The reactive pipelines run only while the view model is
 * activated.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Reusable member-search dropdown state.
/// </summary>
public sealed class MemberSearchDropdownViewModel : ViewModelBase, IDisposable
{
    private readonly global::PantryDeskCore.Services.CheckInService _checkInService = new global::PantryDeskCore.Services.CheckInService();
    private readonly AutocompleteBlurHideScheduler _blurHide = new();
    /// <summary>
    /// Emits each resolved selection to outside listeners until Dispose completes it.
    /// </summary>
    private readonly global::System.Reactive.Subjects.Subject<MemberSearchResult> _selectionResolved = new();
    private MemberSearchResult? _selectedResult;
    private string _searchQuery = string.Empty;
    private bool _isSearchFocused;
    private bool _isDropdownOpen;

    public MemberSearchDropdownViewModel()
    {
        SearchResults = new ObservableCollection<MemberSearchDropdownRow>();

        this.WhenActivated(disposables =>
        {
            // Waits 300 ms after the last keystroke, so typing quickly runs one search for the
            // final text. Switch drops a search still running when a newer query arrives, so stale
            // rows never replace newer ones. Rows are applied on the main thread because they
            // change a bound collection.
            this.WhenAnyValue(x => x.SearchQuery)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Select(query => Observable.FromAsync(() => RunSearchAsync(query)))
                .Switch()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(rows => ApplySearchResults(rows))
                .DisposeWith(disposables);

            // IsDropdownVisible is computed and has no backing field, so it is re-raised here
            // whenever any of its three inputs changes.
            this.WhenAnyValue(
                    x => x.IsSearchFocused,
                    x => x.IsDropdownOpen,
                    x => x.IsSearchActive,
                    (focused, open, active) => focused && open && active)
                .Subscribe(visible => this.RaisePropertyChanged(nameof(IsDropdownVisible)))
                .DisposeWith(disposables);
        });
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            this.RaiseAndSetIfChanged(ref _searchQuery, value);
            this.RaisePropertyChanged(nameof(IsSearchActive));

            // Blank text clears the rows and closes the dropdown at once, without waiting for the
            // throttled search.
            if (string.IsNullOrWhiteSpace(value))
            {
                ClearSearchResults();
            }
        }
    }

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    public ObservableCollection<MemberSearchDropdownRow> SearchResults { get; }

    public bool HasSearchResults => SearchResults.Count > 0;

    public MemberSearchResult? SelectedResult
    {
        get => _selectedResult;
        private set => this.RaiseAndSetIfChanged(ref _selectedResult, value);
    }

    public IObservable<MemberSearchResult> SelectionResolved => _selectionResolved;

    public bool IsSearchFocused
    {
        get => _isSearchFocused;
        set => this.RaiseAndSetIfChanged(ref _isSearchFocused, value);
    }

    public bool IsDropdownOpen
    {
        get => _isDropdownOpen;
        private set => this.RaiseAndSetIfChanged(ref _isDropdownOpen, value);
    }

    public bool IsDropdownVisible => IsSearchFocused && IsDropdownOpen && IsSearchActive;

    public void NotifySearchFocused()
    {
        _blurHide.CancelPendingHide();
        IsSearchFocused = true;
    }

    public void NotifySearchBlurred()
    {
        _blurHide.ScheduleHide(() =>
        {
            IsSearchFocused = false;
            IsDropdownOpen = false;
        });
    }

    /// <summary>
    /// Enter bypasses the throttle and searches the trimmed text right away. A single match is
    /// selected at once, while several leave the dropdown open.
    /// </summary>
    public async Task HandleSearchEnterAsync()
    {
        var query = SearchQuery.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the captured context, so the bound
        // collection is updated there.
        var rows = await RunSearchAsync(query).ConfigureAwait(true);
        ApplySearchResults(rows);

        if (SearchResults.Count == 1)
        {
            ResolveSelection(SearchResults[0]);
        }
    }

    public void ResolveSelection(MemberSearchDropdownRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Stops a scheduled blur hide so it cannot run after the selection is made.
        _blurHide.CancelPendingHide();
        SelectedResult = row.Source;
        _selectionResolved.OnNext(row.Source);
        IsDropdownOpen = false;
    }

    /// <summary>
    /// Replaces the rows rather than merging them. The dropdown opens only if the query is still
    /// non-blank, because a search can finish after the text was cleared.
    /// </summary>
    private void ApplySearchResults(IReadOnlyList<MemberSearchDropdownRow> rows)
    {
        SearchResults.Clear();
        foreach (var row in rows)
        {
            SearchResults.Add(row);
        }

        this.RaisePropertyChanged(nameof(HasSearchResults));
        if (!IsSearchActive)
        {
            IsDropdownOpen = false;
            return;
        }

        IsDropdownOpen = true;
    }

    private void ClearSearchResults()
    {
        SearchResults.Clear();
        this.RaisePropertyChanged(nameof(HasSearchResults));
        IsDropdownOpen = false;
    }

    /// <summary>
    /// Any service failure yields an empty list, so a search error shows as no results and never
    /// faults the pipeline.
    /// </summary>
    private async Task<IReadOnlyList<MemberSearchDropdownRow>> RunSearchAsync(string query)
    {
        try
        {
            var results = await _checkInService.SearchMembersAsync(query).ConfigureAwait(false);
            return results.Select(r => new MemberSearchDropdownRow(r)).ToList();
        }
        catch
        {
            return Array.Empty<MemberSearchDropdownRow>();
        }
    }

    public void Dispose()
    {
        _selectionResolved.OnCompleted();
        _selectionResolved.Dispose();
    }
}
