/*
 * Drives the check-in screen by turning a search query into a list of member rows, a current
 * selection, and a check-in flow for the selected member's household. While activated, typed
 * queries are debounced and searched, and only the newest results are applied. Applying results
 * keeps the earlier selection when that member is still listed and otherwise selects the first
 * row. SelectedMember is derived from SelectedMemberId against the current SearchResults, so rows
 * must be in place before an id is selected. After the check-in panel closes, appointments or
 * statistics are refreshed and the search is cleared, then EventSaveCompleted fires.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;

namespace PantryDeskApp.ViewModels;

public sealed class CheckInViewModel : ViewModelBase, IDisposable
{
    private readonly AppViewModel _app;
    private readonly CheckInService _checkInService = new();
    /// <summary>
    /// Null means nothing is selected, and SelectedMember looks this id up in SearchResults.
    /// </summary>
    private System.Nullable<int> _selectedMemberId;
    private bool _isStatsViewActive;
    private string _role = string.Empty;
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Pushed by ResetMemberSearchAfterEventPanel and completed in Dispose.
    /// </summary>
    private readonly Subject<Unit> _eventSaveCompleted = new();

    public CheckInViewModel(AppViewModel app, string role)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _role = role ?? throw new ArgumentNullException(nameof(role));

        Appointments   = new AppointmentsViewModel(app);
        PantryDayStats = new Reports.PantryDayStatisticsViewModel(null);

        SearchResults = [];

        // Both commands stay disabled until an id is selected.
        var hasSelection = this
            .WhenAnyValue(x => x.SelectedMemberId, id => id.HasValue);

        CreateEventCommand = ReactiveCommand.CreateFromTask(
            ExecuteCreateEventAsync,
            canExecute: hasSelection);

        OpenProfileCommand = ReactiveCommand.Create(() =>
        {
            // Passes the household id, not the member id. Subscribe is needed because Execute
            // returns a cold observable that does nothing until subscribed.
            _app.OpenProfileCommand.Execute(SelectedMember!.Source.Household.Id).Subscribe();
        }, canExecute: hasSelection);

        NewHouseholdCommand = _app.OpenNewHouseholdCommand;

        ToggleRightPanelCommand = ReactiveCommand.Create(() =>
        {
            IsStatsViewActive = !IsStatsViewActive;
        });

        this.WhenActivated(disposables =>
        {
            // Reevaluated on every activation, so the right panel opens on statistics when today
            // is an active pantry day and on appointments otherwise.
            IsStatsViewActive = IsTodayActivePantryDay();

            // A failed appointment load is only written to debug output and does not end the
            // activation.
            var loadSub = Observable.FromAsync(async () =>
                {
                    await Appointments.LoadAsync().ConfigureAwait(false);
                })
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => { }, ex => System.Diagnostics.Debug.WriteLine(ex));

            disposables.Add(loadSub);

            // RightPanelViewModel is computed, so it needs an explicit change notification
            // whenever IsStatsViewActive changes.
            disposables.Add(
                this.WhenAnyValue(x => x.IsStatsViewActive)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(RightPanelViewModel))));

            // Throttle waits for 300 ms without typing, and Switch drops an older search once a
            // newer query starts. Results are then applied on the UI thread.
            var searchSub = this
                .WhenAnyValue(x => x.SearchQuery)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Select(query => Observable.FromAsync(() => RunSearchAsync(query)))
                .Switch()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(rows => ApplySearchResults(rows));

            disposables.Add(searchSub);
        });
    }

    public string Role => _role;

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref _searchQuery, value);
            // Raised on every set, even when the query did not change.
            this.RaisePropertyChanged(nameof(IsSearchActive));
        }
    }

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    public bool HasSearchResults => SearchResults.Count > 0;

    public ObservableCollection<MemberSearchGridRow> SearchResults { get; }

    /// <summary>
    /// Enter skips the throttle and searches the trimmed query at once. Because ApplySearchResults
    /// selects the first row, a single match is already selected here, so its check-in starts
    /// immediately.
    /// </summary>
    public async Task HandleSearchEnterAsync()
    {
        var query = SearchQuery?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(query)) return;

        var rows = await RunSearchAsync(query).ConfigureAwait(true);
        ApplySearchResults(rows);

        if (SearchResults.Count == 1 && SelectedMember is not null)
        {
            await CreateEventCommand.Execute().FirstAsync();
        }
    }

    public int? SelectedMemberId
    {
        get => _selectedMemberId;
        private set => this.RaiseAndSetIfChanged(ref _selectedMemberId, value);
    }

    /// <summary>
    /// Becomes null when the selected id is no longer among the current rows.
    /// </summary>
    public MemberSearchGridRow? SelectedMember =>
        _selectedMemberId is { } id
            ? SearchResults.FirstOrDefault(r => r.Source.Member.Id == id)
            : null;

    public void SelectMember(int? memberId)
    {
        // The list can be replaced while the id stays the same, so the derived row is re-announced
        // even without an id change.
        if (_selectedMemberId == memberId)
        {
            this.RaisePropertyChanged(nameof(SelectedMember));
            return;
        }

        SelectedMemberId = memberId;
        this.RaisePropertyChanged(nameof(SelectedMember));
    }

    public void ClearMemberSelection() => SelectMember(null);

    /// <summary>
    /// Starts a check-in for a household loaded by id, without a search. It returns silently if the
    /// household or any member is missing.
    /// </summary>
    public async Task LoadHouseholdAndCreateEvent(int householdId)
    {
        using var conn = DatabaseManager.GetConnection();

        var household = HouseholdRepository.GetById(conn, householdId);
        if (household is null)
            return;

        // Members are fetched only when the household has none attached, and they are stored back
        // so the row carries them.
        var allMembers = household.Members ?? HouseholdMemberRepository.GetByHouseholdId(conn, household.Id);
        household.Members = allMembers;

        // The primary member is preferred, with the first member as a fallback.
        var member = allMembers.FirstOrDefault(m => m.IsPrimary)
                     ?? allMembers.FirstOrDefault();
        if (member is null)
            return;

        var name = household.PrimaryName ?? member.FullName;

        var row = new MemberSearchGridRow(
            new MemberSearchResult
            {
                Member = member,
                Household = household,
                PrimaryName = name
            });

        SearchResults.Clear();
        SearchResults.Add(row);
        NotifySearchListStateChanged();
        SelectMember(row.Source.Member.Id);

        if (!string.IsNullOrEmpty(household.HouseholdCode))
            SearchQuery = household.HouseholdCode;

        await CreateEventCommand.Execute().FirstAsync();
    }

    public AppointmentsViewModel Appointments { get; }
    public Reports.PantryDayStatisticsViewModel PantryDayStats { get; }

    public bool IsStatsViewActive
    {
        get => _isStatsViewActive;
        set => this.RaiseAndSetIfChanged(ref _isStatsViewActive, value);
    }

    public ViewModelBase RightPanelViewModel =>
        IsStatsViewActive ? PantryDayStats : Appointments;

    public ReactiveCommand<Unit, Unit> CreateEventCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> NewHouseholdCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleRightPanelCommand { get; }

    public IObservable<Unit> EventSaveCompleted => _eventSaveCompleted;

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static bool IsTodayActivePantryDay()
    {
        try
        {
            using var conn = DatabaseManager.GetConnection();
            var day = PantryDayRepository.GetByDate(conn, DateTime.Today);
            return day is not null && day.IsActive;
        }
        catch
        {
            return false;
        }
    }

    private void ApplySearchResults(IReadOnlyList<MemberSearchGridRow> rows)
    {
        // The id is captured before Clear, because clearing does not change it but the rows it
        // referred to are gone. For example, with id 7 selected, results with ids 3 and 7 keep 7,
        // while results with 3 and 5 select 3.
        var memberIdToRestore = _selectedMemberId;

        SearchResults.Clear();
        foreach (var row in rows)
            SearchResults.Add(row);

        NotifySearchListStateChanged();

        if (SearchResults.Count == 0)
        {
            ClearMemberSelection();
            return;
        }

        if (memberIdToRestore is int keepId)
        {
            var kept = SearchResults.FirstOrDefault(r => r.Source.Member.Id == keepId);
            SelectMember(kept?.Source.Member.Id ?? SearchResults[0].Source.Member.Id);
        }
        else
            SelectMember(SearchResults[0].Source.Member.Id);
    }

    /// <summary>
    /// A failing search yields an empty list, which clears the selection.
    /// </summary>
    private async Task<IReadOnlyList<MemberSearchGridRow>> RunSearchAsync(string query)
    {
        try
        {
            var rows = await _checkInService
                .SearchMembersAsync(query)
                .ConfigureAwait(false);

            return rows.Select(r => new MemberSearchGridRow(r)).ToList();
        }
        catch
        {
            return Array.Empty<MemberSearchGridRow>();
        }
    }

    private async Task ExecuteCreateEventAsync()
    {
        if (SelectedMember is null) return;

        // The ids are copied before any await, because the selection can change while dialogs are
        // open.
        var householdId = SelectedMember.Source.Household.Id;
        var preselectedMemberId = SelectedMember.Source.Member.Id;

        IReadOnlyList<HouseholdNote> alerts;
        using (var checkConn = DatabaseManager.GetConnection())
        {
            alerts = HouseholdNoteRepository.GetActiveCheckInAlerts(checkConn, householdId);
        }

        if (alerts.Count > 0)
        {
            var proceed = await _app.ModalService
                .ShowCheckInAlertAsync(alerts)
                .ConfigureAwait(true);

            // The check-in stops if the alert is declined or the session ended while the dialog
            // was shown.
            if (!proceed || !SessionManager.IsLoggedIn)
                return;
        }

        // ConfigureAwait(false) lets the rest run off the UI thread, which is why the UI work
        // below is marshalled through the Dispatcher.
        var saved = await _app
            .OpenCheckInAsync(householdId, preselectedMemberId)
            .ConfigureAwait(false);

        // After a logout during check-in, nothing is refreshed or reset.
        if (!SessionManager.IsLoggedIn)
            return;

        if (saved)
            await Appointments.LoadAsync().ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (saved && IsStatsViewActive)
            {
                // Deactivating and then activating again reruns the statistics view model's
                // activation so it reloads after a save.
                PantryDayStats.Activator.Deactivate();
                PantryDayStats.Activator.Activate();
            }

            // The search is reset whether or not the check-in was saved.
            ResetMemberSearchAfterEventPanel();
        });
    }

    private void ResetMemberSearchAfterEventPanel()
    {
        SearchResults.Clear();
        NotifySearchListStateChanged();
        ClearMemberSelection();
        SearchQuery = string.Empty;

        // Subscribers are notified only after the rows, selection and query have been cleared.
        _eventSaveCompleted.OnNext(Unit.Default);
    }

    private void NotifySearchListStateChanged() =>
        this.RaisePropertyChanged(nameof(HasSearchResults));

    public void Dispose()
    {
        // The activation subscriptions are not disposed here, because they belong to the
        // activation scope.
        _eventSaveCompleted.OnCompleted();
        _eventSaveCompleted.Dispose();
    }
}
