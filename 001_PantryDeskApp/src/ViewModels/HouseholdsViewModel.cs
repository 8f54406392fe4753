/*
 * Loads household rows and dashboard counts from the database on a worker thread, then copies them
 * into AllHouseholds on the UI thread. FilteredHouseholds is derived from AllHouseholds by a
 * member-name search and a column sort. ApplyFilterAndSort rebuilds the filtered list whenever the
 * search text settles, the sort changes or a load finishes, and it keeps the current selection by
 * id or clears it when that household drops out. The profile and create-event commands are enabled
 * only while an id is selected, and the create-event path reloads everything after the editor
 * reports a save. Loading and filtering begin when the view model is activated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskApp.Models;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class HouseholdsViewModel : ViewModelBase
{
    /// <summary>
    /// Navigation and the editor dialog go through this app view model's commands; the constructor
    /// rejects null.
    /// </summary>
    private readonly AppViewModel _app;
    private readonly ServiceEventEditorService _editorService = new ServiceEventEditorService();
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Must equal a HouseholdRow property name for SortRows to pick a key; any other value sorts by
    /// primary name.
    /// </summary>
    private string _sortColumn = "PrimaryName";
    private bool _sortDescending;
    /// <summary>
    /// Selection is held as an id rather than a row, so it can be re-resolved after
    /// FilteredHouseholds is rebuilt with new row objects.
    /// </summary>
    private int? _selectedHouseholdId;
    private int _totalActiveHouseholds;
    private int _totalActiveMembers;
    private int _activeThisMonth;
    private int _newThisMonth;

    public HouseholdsViewModel(AppViewModel app)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));

        AllHouseholds = new ObservableCollection<HouseholdRow>();
        FilteredHouseholds = new ObservableCollection<HouseholdRow>();

        // Shared CanExecute for the profile and create-event commands, true whenever an id is set.
        var householdSelectedObservable = this.WhenAnyValue(x => x.SelectedHouseholdId)
            .Select(id => id != null);

        SortCommand = ReactiveCommand.Create<string>(ExecuteSort);
        // Execute on a ReactiveCommand does nothing until its observable is subscribed, so
        // Subscribe is what actually opens the profile.
        OpenProfileCommand = ReactiveCommand.Create(() => { _app.OpenProfileCommand.Execute(SelectedHousehold!.HouseholdId).Subscribe(); }, householdSelectedObservable);
        CreateEventCommand = ReactiveCommand.CreateFromTask(ExecuteCreateEventAsync, householdSelectedObservable);
        NewHouseholdCommand = ReactiveCommand.Create(() => { _app.OpenNewHouseholdCommand.Execute().Subscribe(); });

        this.WhenActivated(disposables =>
        {
            // Runs a full load on each activation; a failure is only written to debug output and
            // leaves the lists as they were.
            var load = Observable.FromAsync(LoadAllHouseholdsAsync)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => { }, ex => System.Diagnostics.Debug.WriteLine(ex));
            disposables.Add(load);

            // WhenAnyValue emits the current query at once, and Throttle then waits for 200 ms
            // without a change, so typing "smi" quickly filters once instead of three times.
            // ObserveOn returns to the UI thread because the throttle emits on a timer thread.
            var filter = this.WhenAnyValue(x => x.SearchQuery)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => ApplyFilterAndSort());
            disposables.Add(filter);
        });
    }

    public ObservableCollection<HouseholdRow> AllHouseholds { get; }
    public ObservableCollection<HouseholdRow> FilteredHouseholds { get; }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // The two computed properties depend on the query, so they are raised here by hand.
            this.RaiseAndSetIfChanged(ref _searchQuery, value);
            this.RaisePropertyChanged(nameof(IsSearchActive));
            this.RaisePropertyChanged(nameof(IsHouseholdSearchFiltered));
        }
    }

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    public bool HasAnyHouseholds => AllHouseholds.Count > 0;

    public bool HasFilteredHouseholds => FilteredHouseholds.Count > 0;

    /// <summary>
    /// Separates "no households at all" from "search matched nothing", since it needs both a
    /// non-blank query and loaded data.
    /// </summary>
    public bool IsHouseholdSearchFiltered => IsSearchActive && HasAnyHouseholds;

    public int? SelectedHouseholdId
    {
        get => _selectedHouseholdId;
        private set => this.RaiseAndSetIfChanged(ref _selectedHouseholdId, value);
    }

    /// <summary>
    /// Looked up in the filtered list, so this is null while the selected id is hidden by the
    /// filter.
    /// </summary>
    public HouseholdRow? SelectedHousehold =>
        SelectedHouseholdId is { } id
            ? FilteredHouseholds.FirstOrDefault(r => r.HouseholdId == id)
            : null;

    public void SelectHousehold(int? householdId)
    {
        // Even with the same id, SelectedHousehold is raised because a reload may have replaced
        // the row object behind that id.
        if (_selectedHouseholdId == householdId)
        {
            this.RaisePropertyChanged(nameof(SelectedHousehold));
            return;
        }

        SelectedHouseholdId = householdId;
        this.RaisePropertyChanged(nameof(SelectedHousehold));
    }

    public void ClearHouseholdSelection() => SelectHousehold(null);

    public string SortColumn
    {
        get => _sortColumn;
        private set => this.RaiseAndSetIfChanged(ref _sortColumn, value);
    }

    public bool SortDescending
    {
        get => _sortDescending;
        private set => this.RaiseAndSetIfChanged(ref _sortDescending, value);
    }

    public int TotalActiveHouseholds
    {
        get => _totalActiveHouseholds;
        private set => this.RaiseAndSetIfChanged(ref _totalActiveHouseholds, value);
    }

    public int TotalActiveMembers
    {
        get => _totalActiveMembers;
        private set => this.RaiseAndSetIfChanged(ref _totalActiveMembers, value);
    }

    public int ActiveThisMonth
    {
        get => _activeThisMonth;
        private set => this.RaiseAndSetIfChanged(ref _activeThisMonth, value);
    }

    public int NewThisMonth
    {
        get => _newThisMonth;
        private set => this.RaiseAndSetIfChanged(ref _newThisMonth, value);
    }

    public ReactiveCommand<string, Unit> SortCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> CreateEventCommand { get; }
    public ReactiveCommand<Unit, Unit> NewHouseholdCommand { get; }

    public Task RefreshAsync()
    {
        return LoadAllHouseholdsAsync();
    }

    /// <summary>
    /// Gives an arrow only for the active sort column, and column names must match exactly, case
    /// included.
    /// </summary>
    public string SortIndicator(string columnName)
    {
        if (!string.Equals(SortColumn, columnName, StringComparison.Ordinal))
            return string.Empty;
        return SortDescending ? "▼" : "▲";
    }

    private async Task LoadAllHouseholdsAsync()
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why every
        // property and collection update below goes through the dispatcher.
        var data = await Task.Run(LoadActivationDataFromDatabase).ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            TotalActiveHouseholds = data.TotalActiveHouseholds;
            TotalActiveMembers = data.TotalActiveMembers;
            ActiveThisMonth = data.ActiveThisMonth;
            NewThisMonth = data.NewThisMonth;

            AllHouseholds.Clear();
            foreach (var row in data.Rows)
                AllHouseholds.Add(row);

            NotifyHouseholdListStateChanged();
            ApplyFilterAndSort();
        });
    }

    /// <summary>
    /// Runs on a worker thread and uses one connection for every query; the month counts use the
    /// local date's year and month.
    /// </summary>
    private static (
        IReadOnlyList<HouseholdRow> Rows,
        int TotalActiveHouseholds,
        int TotalActiveMembers,
        int ActiveThisMonth,
        int NewThisMonth) LoadActivationDataFromDatabase()
    {
        using var conn = DatabaseManager.GetConnection();
        DatabaseManager.OpenWithForeignKeys(conn);

        var today = DateTime.Today;
        var year = today.Year;
        var month = today.Month;

        // An empty search string fetches every row, because searching is done in memory by
        // MatchesSearch.
        var tableRows = HouseholdTableSearchService.GetRows(conn, string.Empty);

        var allMembers = HouseholdMemberRepository.GetAll(conn);
        // Groups member full names by household id, so each row can be searched by any member's
        // name.
        var membersByHousehold = allMembers
            .GroupBy(m => m.HouseholdId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.FullName).ToList());

        var rows = tableRows.Select(tr => MapTableRow(tr, membersByHousehold)).ToList();

        var totalActiveHouseholds = HouseholdRepository.GetTotalActiveCount(conn);
        var totalActiveMembers = HouseholdMemberRepository.GetTotalActiveMemberCount(conn);
        var activeThisMonth = HouseholdRepository.GetActiveThisMonthCount(conn, year, month);
        var newThisMonth = ServiceEventRepository.GetNewHouseholdsThisMonthCount(conn, year, month);

        return (rows, totalActiveHouseholds, totalActiveMembers, activeThisMonth, newThisMonth);
    }

    private static HouseholdRow MapTableRow(
        HouseholdTableRow tableRow,
        IReadOnlyDictionary<int, List<string>> membersByHousehold)
    {
        // A household with no member records falls back to its primary name, so it can still be
        // found by searching.
        var memberNames = membersByHousehold.TryGetValue(tableRow.HouseholdId, out var names)
            ? names
            : new List<string> { tableRow.PrimaryName };

        // Size text that does not parse gives 0, so such rows come first in an ascending size
        // sort.
        _ = int.TryParse(tableRow.SizeText, out var size);

        return new HouseholdRow
        {
            HouseholdId = tableRow.HouseholdId,
            PrimaryName = tableRow.PrimaryName,
            MembersDisplay = tableRow.MembersText,
            Size = size,
            LastServiceDisplay = tableRow.LastServiceText,
            IsEligible = tableRow.IsEligible,
            IsActive = tableRow.IsActive,
            CityZip = tableRow.CityZip,
            AllMemberNames = memberNames
        };
    }

    private void ExecuteSort(string columnName)
    {
        // Clicking the active column flips the direction; another column starts ascending. For
        // example, PrimaryName ascending, then click PrimaryName for descending, then click
        // CityZip for CityZip ascending.
        if (string.Equals(SortColumn, columnName, StringComparison.Ordinal))
            SortDescending = !SortDescending;
        else
        {
            SortColumn = columnName;
            SortDescending = false;
        }

        ApplyFilterAndSort();
    }

    private void ApplyFilterAndSort()
    {
        var query = SearchQuery;
        var matches = AllHouseholds
            .Where(row => MatchesSearch(row, query));

        var sorted = SortRows(matches);
        // The id is kept before the rebuild so it can be looked up again among the new rows.
        var previousSelectionId = _selectedHouseholdId;

        FilteredHouseholds.Clear();
        foreach (var row in sorted)
            FilteredHouseholds.Add(row);

        NotifyHouseholdListStateChanged();

        if (previousSelectionId == null)
            return;

        // If the household is still shown it is reselected; otherwise SelectHousehold(null) clears
        // the selection, which disables the profile and create-event commands.
        var reselected = FilteredHouseholds.FirstOrDefault(r => r.HouseholdId == previousSelectionId.Value);
        SelectHousehold(reselected?.HouseholdId);
    }

    private static bool MatchesSearch(HouseholdRow row, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        // Surrounding spaces are trimmed, then a case-insensitive substring is matched against any
        // member name, so "ann" matches "Joanne Smith".
        var term = query.Trim();

        return row.AllMemberNames.Any(name =>
            name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private void NotifyHouseholdListStateChanged()
    {
        this.RaisePropertyChanged(nameof(HasAnyHouseholds));
        this.RaisePropertyChanged(nameof(HasFilteredHouseholds));
        this.RaisePropertyChanged(nameof(IsHouseholdSearchFiltered));
    }

    private IEnumerable<HouseholdRow> SortRows(IEnumerable<HouseholdRow> rows)
    {
        // Booleans sort false before true, and the text columns ignore case.
        IOrderedEnumerable<HouseholdRow> ordered = SortColumn switch
        {
            nameof(HouseholdRow.MembersDisplay) =>
                rows.OrderBy(r => r.MembersDisplay, StringComparer.OrdinalIgnoreCase),
            nameof(HouseholdRow.Size) =>
                rows.OrderBy(r => r.Size),
            nameof(HouseholdRow.LastServiceDisplay) =>
                rows.OrderBy(r => r.LastServiceDisplay, StringComparer.OrdinalIgnoreCase),
            nameof(HouseholdRow.IsEligible) =>
                rows.OrderBy(r => r.IsEligible),
            nameof(HouseholdRow.IsActive) =>
                rows.OrderBy(r => r.IsActive),
            nameof(HouseholdRow.CityZip) =>
                rows.OrderBy(r => r.CityZip, StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderBy(r => r.PrimaryName, StringComparer.OrdinalIgnoreCase)
        };

        // Descending order reverses the ascending result, so rows with equal keys also come out in
        // reverse of their ascending order.
        return SortDescending
            ? ordered.Reverse()
            : ordered;
    }

    private async Task ExecuteCreateEventAsync()
    {
        if (SelectedHousehold == null)
            return;

        // ConfigureAwait(true) keeps the rest of this method on the UI thread, where the app
        // command and the refresh are started.
        var state = await _editorService.LoadForCreateAsync(
            SelectedHousehold.HouseholdId,
            DateOnly.FromDateTime(DateTime.Today)).ConfigureAwait(true);

        // FirstAsync waits for the editor's single result, which is true when the event was saved.
        var saved = await _app.OpenServiceEventEditorCommand.Execute(state).FirstAsync();

        // A cancelled editor skips the reload and its database round trip.
        if (saved)
            await RefreshAsync().ConfigureAwait(true);
    }
}
