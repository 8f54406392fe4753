/*
 * Backs an admin settings screen with three independent sections: pantry contact details, the
 * month and day on which the reporting period starts, and the list of recurring pantry schedules.
 * Each section loads from and saves to the database through a fresh connection per operation, and
 * reports its outcome through its own message and success flag. Loading runs each time the view is
 * activated. Schedule editing is a two-step flow: a command copies the selected schedule, or blank
 * values, into the Editor* properties and opens the modal, and the save command validates those
 * properties, writes them and then rebuilds the pantry calendar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Data.Sqlite;
using PantryDeskApp.Services;
using PantryDeskCore.Data;
using PantryDeskCore.Models;
using PantryDeskCore.Security;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels.Admin;

public sealed class AdminPantrySettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Keys under which the reporting period start is stored; load and save must use the same pair,
    /// so both read these constants.
    /// </summary>
    private const string ConfigKeyResetMonth = "reporting_period_start_month";
    private const string ConfigKeyResetDay = "reporting_period_start_day";

    /// <summary>
    /// Called once per load or save, and each caller disposes the connection it receives, so no
    /// connection outlives a single operation.
    /// </summary>
    private readonly Func<SqliteConnection> _connectionFactory;
    private readonly OverlayModalService _modalService;
    private string _foodPantryName = string.Empty;
    private string _county = string.Empty;
    private string _manager = string.Empty;
    private string _phone = string.Empty;
    private string _streetAddress = string.Empty;
    private string _mailingAddress = string.Empty;
    private string _pantryInfoStatusMessage = string.Empty;
    private bool _pantryInfoStatusIsSuccess;

    private int _resetMonth = 1;
    private int _resetDay = 1;
    private string _reportingPeriodStartStatusMessage = string.Empty;
    private bool _reportingPeriodStartStatusIsSuccess;

    /// <summary>
    /// Identifies the selection rather than holding the object, so the selection survives a reload
    /// of Schedules that brings in new instances.
    /// </summary>
    private int? _selectedScheduleId;
    private bool _isScheduleEditorAddMode = true;
    private bool _isRemoveConfirmVisible;
    private string _editorName = string.Empty;
    private DayOfWeek _editorDayOfWeek = DayOfWeek.Wednesday;
    private string _editorTimeSlot = string.Empty;
    private string _scheduleStatusMessage = string.Empty;
    private bool _scheduleStatusIsSuccess;
    /// <summary>
    /// Id of the schedule being edited; null in add mode, which makes the saved schedule's Id 0.
    /// </summary>
    private int? _editingScheduleId;

    public AdminPantrySettingsViewModel(
        OverlayModalService modalService,
        Func<SqliteConnection>? connectionFactory = null)
    {
        _modalService = modalService ?? throw new ArgumentNullException(nameof(modalService));
        // Falls back to the shared database manager when no factory is passed, so a caller can
        // supply a different connection source.
        _connectionFactory = connectionFactory ?? DatabaseManager.GetConnection;

        Schedules = new ObservableCollection<PantrySchedule>();
        EditorActiveMonths = new ObservableCollection<int>();
        EditorOccurrences = new ObservableCollection<int>();
        MonthToggleOptions = CreateMonthToggleOptions();
        OccurrenceToggleOptions = CreateOccurrenceToggleOptions();
        DayOfWeekOptions = Enum.GetValues<DayOfWeek>().ToList();
        MonthOptions = Enumerable.Range(1, 12)
            .Select(m => new MonthOption(m, System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m)))
            .ToList();
        OccurrenceOptions = Enumerable.Range(1, 5)
            .Select(o => new OccurrenceOption(o, FormatOccurrenceLabel(o)))
            .ToList();

        // Emits true whenever a schedule id is selected; it gates the Edit and Remove commands so
        // they cannot run with nothing chosen.
        var scheduleSelected = this.WhenAnyValue(x => x.SelectedScheduleId).Select(id => id.HasValue);

        SavePantryInfoCommand = ReactiveCommand.Create(ExecuteSavePantryInfo);
        SaveReportingPeriodStartCommand = ReactiveCommand.Create(ExecuteSaveReportingPeriodStart);
        AddScheduleCommand = ReactiveCommand.Create(ExecuteAddSchedule);
        EditScheduleCommand = ReactiveCommand.Create(ExecuteEditSchedule, scheduleSelected);
        SaveScheduleCommand = ReactiveCommand.Create(ExecuteSaveSchedule);
        RemoveScheduleCommand = ReactiveCommand.Create(ExecuteRemoveSchedule, scheduleSelected);
        ConfirmRemoveCommand = ReactiveCommand.Create(ExecuteConfirmRemove);
        CancelScheduleEditorCommand = ReactiveCommand.Create(ExecuteCancelScheduleEditor);
        CancelRemoveCommand = ReactiveCommand.Create(ExecuteCancelRemove);
        ToggleEditorMonthCommand = ReactiveCommand.Create<int>(ToggleEditorMonth);
        ToggleEditorOccurrenceCommand = ReactiveCommand.Create<int>(ToggleEditorOccurrence);

        // Runs on every activation, so reopening the screen rereads the database. The loads happen
        // before the ResetMonth subscription exists, which is why LoadReportingPeriodStart clamps
        // the day itself.
        this.WhenActivated(disposables =>
        {
            LoadPantryInfo();
            LoadReportingPeriodStart();
            LoadSchedules();

            // WhenAnyValue emits the current value on subscribe and then on every change, so the
            // day is rechecked whenever the month changes. Example: month 1, day 31, then month
            // set to 4, and the day becomes 30. The subscription is disposed on deactivation.
            disposables.Add(this.WhenAnyValue(x => x.ResetMonth).Subscribe(_ => ClampResetDay()));
        });
    }

    public string FoodPantryName
    {
        get => _foodPantryName;
        set => this.RaiseAndSetIfChanged(ref _foodPantryName, value);
    }

    public string County
    {
        get => _county;
        set => this.RaiseAndSetIfChanged(ref _county, value);
    }

    public string Manager
    {
        get => _manager;
        set => this.RaiseAndSetIfChanged(ref _manager, value);
    }

    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }

    public string StreetAddress
    {
        get => _streetAddress;
        set => this.RaiseAndSetIfChanged(ref _streetAddress, value);
    }

    public string MailingAddress
    {
        get => _mailingAddress;
        set => this.RaiseAndSetIfChanged(ref _mailingAddress, value);
    }

    public string PantryInfoStatusMessage
    {
        get => _pantryInfoStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _pantryInfoStatusMessage, value);
    }

    public bool PantryInfoStatusIsSuccess
    {
        get => _pantryInfoStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _pantryInfoStatusIsSuccess, value);
    }

    public int ResetMonth
    {
        get => _resetMonth;
        set
        {
            // Out-of-range input is clamped rather than rejected: 0 becomes 1 and 13 becomes 12.
            this.RaiseAndSetIfChanged(ref _resetMonth, Math.Clamp(value, 1, 12));
            // Raised even when the month did not change, so a picker bound to SelectedResetMonth
            // re-reads the clamped value.
            this.RaisePropertyChanged(nameof(SelectedResetMonth));
        }
    }

    public MonthOption? SelectedResetMonth
    {
        get
        {
            // Looks up the option whose Value matches ResetMonth; after clamping, this always
            // finds one of the twelve.
            return MonthOptions.FirstOrDefault(m => m.Value == ResetMonth);
        }
        set
        {
            // A null from the view is ignored, so clearing the picker keeps the current month
            // instead of resetting it.
            if (value != null)
            {
                ResetMonth = value.Value;
            }
        }
    }

    public int ResetDay
    {
        get => _resetDay;
        set
        {
            // Not clamped here; the range is enforced by ClampResetDay and by the check in
            // ExecuteSaveReportingPeriodStart.
            this.RaiseAndSetIfChanged(ref _resetDay, value);
        }
    }

    public IReadOnlyList<MonthOption> MonthOptions { get; }

    public string ReportingPeriodStartStatusMessage
    {
        get => _reportingPeriodStartStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _reportingPeriodStartStatusMessage, value);
    }

    public bool ReportingPeriodStartStatusIsSuccess
    {
        get => _reportingPeriodStartStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _reportingPeriodStartStatusIsSuccess, value);
    }

    public ObservableCollection<PantrySchedule> Schedules { get; }

    /// <summary>
    /// Computed from the collection and not raised automatically, so LoadSchedules raises it after
    /// each reload.
    /// </summary>
    public bool HasSchedules => Schedules.Count > 0;

    public int? SelectedScheduleId
    {
        get => _selectedScheduleId;
        private set => this.RaiseAndSetIfChanged(ref _selectedScheduleId, value);
    }

    public PantrySchedule? SelectedSchedule
    {
        get
        {
            if (SelectedScheduleId is not { } id)
            {
                return null;
            }

            // Resolved by id against the current collection, so the result is null when the id is
            // not in the list.
            return Schedules.FirstOrDefault(s => s.Id == id);
        }
    }

    public void SelectSchedule(int? scheduleId)
    {
        // When the id is unchanged, RaiseAndSetIfChanged would stay silent. The dependent
        // properties are still raised because a reload may have replaced the schedule object
        // behind the same id.
        if (SelectedScheduleId == scheduleId)
        {
            this.RaisePropertyChanged(nameof(SelectedSchedule));
            this.RaisePropertyChanged(nameof(RemoveConfirmPrompt));

            return;
        }

        SelectedScheduleId = scheduleId;
        this.RaisePropertyChanged(nameof(SelectedSchedule));
        this.RaisePropertyChanged(nameof(RemoveConfirmPrompt));
    }

    public void ClearScheduleSelection() => SelectSchedule(null);

    public bool IsScheduleEditorAddMode
    {
        get => _isScheduleEditorAddMode;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isScheduleEditorAddMode, value);
            this.RaisePropertyChanged(nameof(ScheduleEditorTitle));
        }
    }

    public string ScheduleEditorTitle =>
        IsScheduleEditorAddMode ? "Add Schedule" : "Edit Schedule";

    public bool IsRemoveConfirmVisible
    {
        get => _isRemoveConfirmVisible;
        private set => this.RaiseAndSetIfChanged(ref _isRemoveConfirmVisible, value);
    }

    /// <summary>
    /// Depends on SelectedSchedule, so SelectSchedule raises it alongside every selection change.
    /// </summary>
    public string RemoveConfirmPrompt =>
        SelectedSchedule is null
            ? "Remove this schedule?"
            : $"Remove {SelectedSchedule.Name}?";

    public string EditorName
    {
        get => _editorName;
        set => this.RaiseAndSetIfChanged(ref _editorName, value);
    }

    public DayOfWeek EditorDayOfWeek
    {
        get => _editorDayOfWeek;
        set => this.RaiseAndSetIfChanged(ref _editorDayOfWeek, value);
    }

    public ObservableCollection<int> EditorActiveMonths { get; }

    public ObservableCollection<int> EditorOccurrences { get; }

    public string EditorTimeSlot
    {
        get => _editorTimeSlot;
        set => this.RaiseAndSetIfChanged(ref _editorTimeSlot, value);
    }

    public IReadOnlyList<DayOfWeek> DayOfWeekOptions { get; }

    public IReadOnlyList<OccurrenceOption> OccurrenceOptions { get; }

    public ObservableCollection<MonthToggleOption> MonthToggleOptions { get; }

    public ObservableCollection<OccurrenceToggleOption> OccurrenceToggleOptions { get; }

    public string ScheduleStatusMessage
    {
        get => _scheduleStatusMessage;
        private set => this.RaiseAndSetIfChanged(ref _scheduleStatusMessage, value);
    }

    public bool ScheduleStatusIsSuccess
    {
        get => _scheduleStatusIsSuccess;
        private set => this.RaiseAndSetIfChanged(ref _scheduleStatusIsSuccess, value);
    }

    public ReactiveCommand<Unit, Unit> SavePantryInfoCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveReportingPeriodStartCommand { get; }

    public ReactiveCommand<Unit, Unit> AddScheduleCommand { get; }

    public ReactiveCommand<Unit, Unit> EditScheduleCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveScheduleCommand { get; }

    public ReactiveCommand<Unit, Unit> RemoveScheduleCommand { get; }

    public ReactiveCommand<Unit, Unit> ConfirmRemoveCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelScheduleEditorCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelRemoveCommand { get; }

    public ReactiveCommand<int, Unit> ToggleEditorMonthCommand { get; }

    public ReactiveCommand<int, Unit> ToggleEditorOccurrenceCommand { get; }

    /// <summary>
    /// Adds the month if absent and removes it if present. It then pushes the result to the toggle
    /// options, which only ever follow EditorActiveMonths and never the reverse.
    /// </summary>
    public void ToggleEditorMonth(int month)
    {
        if (EditorActiveMonths.Contains(month))
        {
            EditorActiveMonths.Remove(month);
        }
        else
        {
            EditorActiveMonths.Add(month);
        }

        SyncMonthToggleOptionsFromEditor();
    }

    /// <summary>
    /// Same toggle-and-sync pattern as ToggleEditorMonth, applied to the occurrence numbers 1 to 5.
    /// </summary>
    public void ToggleEditorOccurrence(int occurrence)
    {
        if (EditorOccurrences.Contains(occurrence))
        {
            EditorOccurrences.Remove(occurrence);
        }
        else
        {
            EditorOccurrences.Add(occurrence);
        }

        SyncOccurrenceToggleOptionsFromEditor();
    }

    public static string FormatActiveMonths(PantrySchedule schedule) =>
        PantryScheduleFormatting.FormatActiveMonths(schedule);

    public static string FormatMonthRanges(IEnumerable<int> months) =>
        PantryScheduleFormatting.FormatMonthRanges(months);

    public static string FormatDayOfWeek(PantrySchedule schedule) =>
        System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(schedule.DayOfWeek);

    /// <summary>
    /// Sorts before labelling, so stored occurrences 3 and 1 display as "1st, 3rd".
    /// </summary>
    public static string FormatOccurrences(PantrySchedule schedule) =>
        string.Join(", ", schedule.Occurrences.OrderBy(o => o).Select(FormatOccurrenceLabel));

    private void LoadPantryInfo()
    {
        try
        {
            using var connection = _connectionFactory();

            // Each missing key falls back to a fixed default, so the form is never blank on first
            // run. Only a thrown error sets the status message.
            FoodPantryName = ConfigRepository.GetValue(connection, "food_bank_name")
                ?? "Sample Community Food Bank";

            County = ConfigRepository.GetValue(connection, "county")
                ?? "Sample";

            Manager = ConfigRepository.GetValue(connection, "manager")
                ?? "Jane Doe";

            Phone = ConfigRepository.GetValue(connection, "phone")
                ?? "(555) 010-0100";

            StreetAddress = ConfigRepository.GetValue(connection, "street_address")
                ?? "100 Main St, Sampleton, ST 00000";

            MailingAddress = ConfigRepository.GetValue(connection, "mailing_address")
                ?? "PO Box 100, Sampleton, ST 00000";
        }
        catch (Exception ex)
        {
            SetPantryInfoStatus($"Could not load pantry info: {ex.Message}", false);
        }
    }

    private void LoadReportingPeriodStart()
    {
        try
        {
            using var connection = _connectionFactory();

            var monthRaw = ConfigRepository.GetValue(connection, ConfigKeyResetMonth);
            var dayRaw = ConfigRepository.GetValue(connection, ConfigKeyResetDay);

            // Unparsable or missing values become 1; parsed values are clamped, so a stored 0
            // becomes 1 and 15 becomes 12.
            ResetMonth = int.TryParse(monthRaw, out var month)
                ? Math.Clamp(month, 1, 12)
                : 1;

            ResetDay = int.TryParse(dayRaw, out var day)
                ? Math.Clamp(day, 1, 31)
                : 1;

            // Narrows the day to the month's real length for the current year. Example: stored
            // month 4 and day 31 load as 4 and 30. For February, whether 29 survives depends on
            // whether this year is a leap year.
            ClampResetDay();
        }
        catch (Exception ex)
        {
            SetReportingPeriodStartStatus(
                $"Could not load reporting period start settings: {ex.Message}",
                false);
        }
    }

    private void LoadSchedules()
    {
        try
        {
            // Read from the field before the reload, because Clear and re-add replace every
            // instance and the selection has to be resolved again by id.
            var previousSelectionId = _selectedScheduleId;
            using var connection = _connectionFactory();
            var schedules = PantryScheduleRepository.GetAll(connection);

            Schedules.Clear();
            foreach (var schedule in schedules)
            {
                Schedules.Add(schedule);
            }

            this.RaisePropertyChanged(nameof(HasSchedules));

            if (previousSelectionId is null)
            {
                return;
            }

            var selection = Schedules.FirstOrDefault(s => s.Id == previousSelectionId.Value);
            // If the previously selected id no longer exists, selection?.Id is null and the
            // selection is cleared. Otherwise SelectSchedule re-raises the dependent properties
            // for the new instance.
            SelectSchedule(selection?.Id);
        }
        catch (Exception ex)
        {
            SetScheduleStatus($"Could not load schedules: {ex.Message}", false);
        }
    }

    private void ExecuteSavePantryInfo()
    {
        try
        {
            // Only UnauthorizedAccessException is caught here; any other exception type from this
            // check is not handled in this method.
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetPantryInfoStatus("This action requires Admin privileges.", false);
            return;
        }

        // The name is the only required field; the other five may be saved empty after trimming.
        if (string.IsNullOrWhiteSpace(FoodPantryName))
        {
            SetPantryInfoStatus("Food Pantry Name is required.", false);
            return;
        }

        try
        {
            using var connection = _connectionFactory();

            // The six values are written one call at a time, so a failure partway can leave the
            // earlier keys already saved.
            ConfigRepository.SetValue(connection, "food_bank_name", FoodPantryName.Trim());
            ConfigRepository.SetValue(connection, "county", County.Trim());
            ConfigRepository.SetValue(connection, "manager", Manager.Trim());
            ConfigRepository.SetValue(connection, "phone", Phone.Trim());
            ConfigRepository.SetValue(connection, "street_address", StreetAddress.Trim());
            ConfigRepository.SetValue(connection, "mailing_address", MailingAddress.Trim());

            SetPantryInfoStatus("Pantry info saved.", true);
            // Started only after all six writes succeed, and it does not wait for the result.
            GeocodeBiasService.RefreshBiasInBackground();
        }
        catch (Exception ex)
        {
            SetPantryInfoStatus($"Could not save pantry info: {ex.Message}", false);
        }
    }

    private void ExecuteSaveReportingPeriodStart()
    {
        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetReportingPeriodStartStatus("This action requires Admin privileges.", false);
            return;
        }

        // Day limits use the current year, so 29 February passes only in a leap year.
        var year = DateTime.Today.Year;
        var daysInMonth = DateTime.DaysInMonth(year, ResetMonth);

        // Rejects rather than clamps, though ClampResetDay normally keeps the day in range
        // already. Example: month 2 and day 30 in a non-leap year gives the message "between 1 and
        // 28".
        if (ResetDay < 1 || ResetDay > daysInMonth)
        {
            SetReportingPeriodStartStatus($"Day must be between 1 and {daysInMonth} for the selected month.", false);
            return;
        }

        try
        {
            using var connection = _connectionFactory();

            ConfigRepository.SetValue(connection, ConfigKeyResetMonth, ResetMonth.ToString());
            ConfigRepository.SetValue(connection, ConfigKeyResetDay, ResetDay.ToString());

            SetReportingPeriodStartStatus("Reporting period start date saved.", true);
        }
        catch (Exception ex)
        {
            SetReportingPeriodStartStatus(
                $"Could not save reporting period start settings: {ex.Message}",
                false);
        }
    }

    private void ExecuteAddSchedule()
    {
        // Resets every editor field so nothing from a previous edit leaks into a new schedule. The
        // default weekday matches the initial value of the field.
        IsScheduleEditorAddMode = true;
        _editingScheduleId = null;
        EditorName = string.Empty;
        EditorDayOfWeek = DayOfWeek.Wednesday;
        EditorTimeSlot = string.Empty;

        EditorActiveMonths.Clear();
        EditorOccurrences.Clear();

        SyncMonthToggleOptionsFromEditor();
        SyncOccurrenceToggleOptionsFromEditor();

        IsRemoveConfirmVisible = false;
        _modalService.ShowScheduleEditor(this);
    }

    private void ExecuteEditSchedule()
    {
        // Guards against the command running after the selection has gone, even though its
        // execution is already gated on a selected id.
        if (SelectedSchedule is null)
        {
            return;
        }

        IsScheduleEditorAddMode = false;
        _editingScheduleId = SelectedSchedule.Id;
        EditorName = SelectedSchedule.Name;
        EditorDayOfWeek = SelectedSchedule.DayOfWeek;
        EditorTimeSlot = SelectedSchedule.TimeSlot;

        // The editor collections are filled with copies of the stored values, so toggling in the
        // modal does not change the listed schedule until it is saved.
        EditorActiveMonths.Clear();
        foreach (var month in SelectedSchedule.ActiveMonths)
        {
            EditorActiveMonths.Add(month);
        }

        EditorOccurrences.Clear();
        foreach (var occurrence in SelectedSchedule.Occurrences)
        {
            EditorOccurrences.Add(occurrence);
        }

        SyncMonthToggleOptionsFromEditor();
        SyncOccurrenceToggleOptionsFromEditor();

        // Hides any open remove prompt so the editor and the confirmation are never shown
        // together.
        IsRemoveConfirmVisible = false;
        _modalService.ShowScheduleEditor(this);
    }

    private void ExecuteSaveSchedule()
    {
        try
        {
            PermissionChecker.RequireAdmin();
        }
        catch (UnauthorizedAccessException)
        {
            SetScheduleStatus("This action requires Admin privileges.", false);
            return;
        }

        // Checks run in this order and stop at the first failure, so only one message shows at a
        // time; nothing is written until all four pass.
        if (string.IsNullOrWhiteSpace(EditorName))
        {
            SetScheduleStatus("Schedule name is required.", false);
            return;
        }

        if (EditorActiveMonths.Count == 0)
        {
            SetScheduleStatus("Select at least one active month.", false);
            return;
        }

        if (EditorOccurrences.Count == 0)
        {
            SetScheduleStatus("Select at least one occurrence.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(EditorTimeSlot))
        {
            SetScheduleStatus("Time slot is required.", false);
            return;
        }

        try
        {
            using var connection = _connectionFactory();

            // Months and occurrences are stored sorted, whatever order they were toggled in.
            // Example: toggles 7, 3, 5 are stored as 3, 5, 7.
            var schedule = new PantrySchedule
            {
                Id = _editingScheduleId ?? 0,
                Name = EditorName.Trim(),
                DayOfWeek = EditorDayOfWeek,
                ActiveMonths = EditorActiveMonths.OrderBy(m => m).ToList(),
                Occurrences = EditorOccurrences.OrderBy(o => o).ToList(),
                TimeSlot = EditorTimeSlot.Trim()
            };

            // Chooses between insert and update by mode flag, not by whether _editingScheduleId
            // has a value.
            if (IsScheduleEditorAddMode)
            {
                PantryScheduleRepository.Create(connection, schedule);
            }
            else
            {
                PantryScheduleRepository.Update(connection, schedule);
            }

            // Runs on the same connection right after the write, so the calendar reflects the new
            // schedule before the list reloads.
            RegeneratePantryDays(connection);
            LoadSchedules();
            // Captured before the modal is hidden, so the message reports the operation that was
            // actually performed.
            var wasAddMode = IsScheduleEditorAddMode;
            _modalService.HideScheduleEditor();
            SetScheduleStatus(wasAddMode ? "Schedule added." : "Schedule updated.", true);
        }
        catch (Exception ex)
        {
            SetScheduleStatus($"Could not save schedule: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Only opens the confirmation; nothing is deleted until ConfirmRemoveCommand runs.
    /// </summary>
    private void ExecuteRemoveSchedule()
    {
        _modalService.HideScheduleEditor();
        IsRemoveConfirmVisible = true;
    }

    private void ExecuteConfirmRemove()
    {
        if (SelectedSchedule is null)
        {
            return;
        }

        try
        {
            // Unlike the save methods, a denied permission falls into the general catch below, so
            // the message shows the exception text.
            PermissionChecker.RequireAdmin();

            using var connection = _connectionFactory();
            PantryScheduleRepository.Delete(connection, SelectedSchedule.Id);
            RegeneratePantryDays(connection);
            // The reload already drops the deleted id from the selection; ClearScheduleSelection
            // ensures it is null and raises the prompt change.
            LoadSchedules();
            ClearScheduleSelection();
            IsRemoveConfirmVisible = false;
            SetScheduleStatus("Schedule removed.", true);
        }
        catch (Exception ex)
        {
            SetScheduleStatus($"Could not remove schedule: {ex.Message}", false);
        }
    }

    private void ExecuteCancelScheduleEditor()
    {
        _modalService.HideScheduleEditor();
    }

    private void ExecuteCancelRemove()
    {
        IsRemoveConfirmVisible = false;
    }

    /// <summary>
    /// Ensures calendar days for the current year. From October through December it also fills the
    /// next year. Example: a save in November covers this year and the following one, while a save
    /// in September covers this year only.
    /// </summary>
    private void RegeneratePantryDays(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        var year = DateTime.Today.Year;
        PantryDayCalendarService.EnsurePantryDaysForYear(connection, year);

        if (DateTime.Today.Month >= 10)
        {
            PantryDayCalendarService.EnsurePantryDaysForYear(connection, year + 1);
        }
    }

    /// <summary>
    /// Only moves the day when it falls outside the range: values below 1 become 1, and values past
    /// the month's end become its last day, so a valid day is left untouched.
    /// </summary>
    private void ClampResetDay()
    {
        var year = DateTime.Today.Year;
        var daysInMonth = DateTime.DaysInMonth(year, ResetMonth);

        if (ResetDay < 1)
        {
            ResetDay = 1;
        }
        else if (ResetDay > daysInMonth)
        {
            ResetDay = daysInMonth;
        }
    }

    /// <summary>
    /// Writes IsSelected on the existing option objects instead of rebuilding the list, so bindings
    /// to each toggle stay attached.
    /// </summary>
    private void SyncMonthToggleOptionsFromEditor()
    {
        foreach (var option in MonthToggleOptions)
        {
            option.IsSelected = EditorActiveMonths.Contains(option.Month);
        }
    }

    private void SyncOccurrenceToggleOptionsFromEditor()
    {
        foreach (var option in OccurrenceToggleOptions)
        {
            option.IsSelected = EditorOccurrences.Contains(option.Occurrence);
        }
    }

    /// <summary>
    /// Builds twelve toggles with month numbers 1 to 12 and abbreviated names from the current
    /// culture.
    /// </summary>
    private static ObservableCollection<MonthToggleOption> CreateMonthToggleOptions()
    {
        var options = new ObservableCollection<MonthToggleOption>();
        for (var month = 1; month <= 12; month++)
        {
            options.Add(new MonthToggleOption(
                month,
                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(month)));
        }

        return options;
    }

    private static ObservableCollection<OccurrenceToggleOption> CreateOccurrenceToggleOptions()
    {
        var options = new ObservableCollection<OccurrenceToggleOption>();
        for (var occurrence = 1; occurrence <= 5; occurrence++)
        {
            options.Add(new OccurrenceToggleOption(occurrence, FormatOccurrenceLabel(occurrence)));
        }

        return options;
    }

    /// <summary>
    /// Covers 1 through 5 explicitly; any other number falls through to the generic suffix, so 6
    /// gives "6th".
    /// </summary>
    private static string FormatOccurrenceLabel(int occurrence) => occurrence switch
    {
        1 => "1st",
        2 => "2nd",
        3 => "3rd",
        4 => "4th",
        5 => "5th",
        _ => $"{occurrence}th"
    };

    /// <summary>
    /// Sets the message before the flag; both setters raise their own change notifications.
    /// </summary>
    private void SetPantryInfoStatus(string message, bool success)
    {
        PantryInfoStatusMessage = message;
        PantryInfoStatusIsSuccess = success;
    }

    private void SetReportingPeriodStartStatus(string message, bool success)
    {
        ReportingPeriodStartStatusMessage = message;
        ReportingPeriodStartStatusIsSuccess = success;
    }

    private void SetScheduleStatus(string message, bool success)
    {
        ScheduleStatusMessage = message;
        ScheduleStatusIsSuccess = success;
    }
}
