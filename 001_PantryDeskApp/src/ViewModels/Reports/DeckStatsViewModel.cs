/*
 * Edits one month's deck statistics as whole totals over a page count, while storage holds
 * per-page averages. The constructor synchronously loads any stored row and multiplies the
 * averages back into totals. SaveAsync divides the totals by the page count and upserts the row on
 * a worker thread. Completion is a one-shot result: true after a successful save, false after
 * cancel or CancelPendingCompletion. Whichever of these comes first decides it.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Configuration;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Reports;

public sealed class DeckStatsViewModel : ViewModelBase
{
    private readonly Func<SqliteConnection> _connectionFactory;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline inside
    /// TrySetResult, for example inside SaveAsync before IsBusy is reset.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Indexed with month minus 1 for MonthYearDisplay, and also copied into MonthOptions.
    /// </summary>
    private static readonly string[] MonthNames = new[]
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };

    private int _householdTotal;
    private int _infantTotal;
    private int _childTotal;
    private int _adultTotal;
    private int _seniorTotal;
    private int _numberOfPages = 1;
    private bool _isBusy;

    public DeckStatsViewModel(
        int selectedYear,
        int selectedMonth,
        Func<SqliteConnection>? connectionFactory = null)
    {
        // With no factory given, connections come from DatabaseManager.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;
        SelectedYear = selectedYear;
        SelectedMonth = selectedMonth;

        MonthOptions = new ObservableCollection<string>(MonthNames);
        YearOptions = new ObservableCollection<int>();

        // Six years, from the current year down to five years before it.
        int currentYear = DateTime.Now.Year;
        for (int year = currentYear; year >= currentYear - 5; year--)
        {
            YearOptions.Add(year);
        }

        // selectedMonth must be 1 to 12; any other value throws IndexOutOfRangeException here.
        MonthYearDisplay = $"{MonthNames[selectedMonth - 1]} {selectedYear}";

        // Save stays disabled while a save runs or while NumberOfPages is 0, the only value below
        // 1 its clamping setter allows.
        var canSave = this.WhenAnyValue(x => x.IsBusy, x => x.NumberOfPages,
            (busy, pages) => !busy && pages >= 1);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, canSave);

        CancelCommand = ReactiveCommand.Create(ExecuteCancel);

        LoadExistingStats();
    }

    public int SelectedMonth { get; }

    public int SelectedYear { get; }

    public ObservableCollection<string> MonthOptions { get; }

    public ObservableCollection<int> YearOptions { get; }

    public string MonthYearDisplay { get; }

    /// <summary>
    /// Each total setter clamps negative input to 0 with Math.Max, so a bound field showing -3
    /// stores 0.
    /// </summary>
    public int HouseholdTotal
    {
        get => _householdTotal;
        set => this.RaiseAndSetIfChanged(ref _householdTotal, Math.Max(0, value));
    }

    public int InfantTotal
    {
        get => _infantTotal;
        set => this.RaiseAndSetIfChanged(ref _infantTotal, Math.Max(0, value));
    }

    public int ChildTotal
    {
        get => _childTotal;
        set => this.RaiseAndSetIfChanged(ref _childTotal, Math.Max(0, value));
    }

    public int AdultTotal
    {
        get => _adultTotal;
        set => this.RaiseAndSetIfChanged(ref _adultTotal, Math.Max(0, value));
    }

    public int SeniorTotal
    {
        get => _seniorTotal;
        set => this.RaiseAndSetIfChanged(ref _seniorTotal, Math.Max(0, value));
    }

    public int NumberOfPages
    {
        get => _numberOfPages;
        // Clamps to 0, not 1; a page count of 0 disables SaveCommand, and SaveAsync also returns
        // early on it.
        set => this.RaiseAndSetIfChanged(ref _numberOfPages, Math.Max(0, value));
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public Task<bool> Completion => _completion.Task;

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Stored values are per-page averages, so totals are rebuilt by multiplying by the page count,
    /// e.g. 12.5 over 4 pages gives 50. Math.Round defaults to round-half-to-even, so 2.5 becomes
    /// 2.
    /// </summary>
    private void LoadExistingStats()
    {
        try
        {
            using var connection = _connectionFactory();
            var existing = DeckStatsRepository.Get(connection, SelectedYear, SelectedMonth);
            if (existing == null)
            {
                HouseholdTotal = 0;
                InfantTotal = 0;
                ChildTotal = 0;
                AdultTotal = 0;
                SeniorTotal = 0;
                NumberOfPages = 1;
                return;
            }

            // A null or non-positive PageCount counts as 1, so the totals become the averages
            // rather than collapsing to zero.
            int pages = existing.PageCount ?? 1;
            if (pages < 1)
            {
                pages = 1;
            }

            HouseholdTotal = (int)Math.Round(existing.HouseholdTotalAvg * pages);
            InfantTotal = (int)Math.Round(existing.InfantAvg * pages);
            ChildTotal = (int)Math.Round(existing.ChildAvg * pages);
            AdultTotal = (int)Math.Round(existing.AdultAvg * pages);
            SeniorTotal = (int)Math.Round(existing.SeniorAvg * pages);
            NumberOfPages = pages;
        }
        catch
        {
            // Any load failure is swallowed, and only the page count is reset; the totals keep
            // their prior values, which are zero in the constructor.
            NumberOfPages = 1;
        }
    }

    /// <summary>
    /// Each stored average is total divided by pages, e.g. 50 households over 4 pages gives 12.5.
    /// </summary>
    private async Task SaveAsync()
    {
        if (NumberOfPages < 1)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The entity is built before Task.Run, so the worker thread reads no view-model
            // properties.
            var entity = new DeckStatsMonthly
            {
                Year = SelectedYear,
                Month = SelectedMonth,
                HouseholdTotalAvg = (double)HouseholdTotal / NumberOfPages,
                InfantAvg = (double)InfantTotal / NumberOfPages,
                ChildAvg = (double)ChildTotal / NumberOfPages,
                AdultAvg = (double)AdultTotal / NumberOfPages,
                SeniorAvg = (double)SeniorTotal / NumberOfPages,
                PageCount = NumberOfPages
            };

            // The rest runs back on the UI thread: IsBusy drives the Save button's enabled state.
            await Task.Run(() =>
            {
                // Each save opens its own connection and disposes it after the upsert.
                using var connection = _connectionFactory();
                DeckStatsRepository.Upsert(connection, entity);
            }).ConfigureAwait(true);

            // Only success completes Completion; a failed upsert is swallowed, leaving Completion
            // pending so Save can be tried again.
            _completion.TrySetResult(true);
        }
        catch
        {
        }
        finally
        {
            // Runs after success or failure, so Save is re-enabled either way.
            IsBusy = false;
        }
    }

    private void ExecuteCancel()
    {
        // Has no effect once a save has already completed Completion with true.
        _completion.TrySetResult(false);
    }

    /// <summary>
    /// Lets other code in the assembly settle a pending Completion as false without going through
    /// CancelCommand.
    /// </summary>
    internal void CancelPendingCompletion()
    {
        _completion.TrySetResult(false);
    }
}
