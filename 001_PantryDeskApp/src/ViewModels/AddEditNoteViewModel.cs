using System;
using System.Reactive;
using System.Reactive.Linq;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using ReactiveUI;
using PantryDeskCore.Models;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Modal for creating or editing a household note.
/// Opened via ShowAddEditNote in ModalService.
/// </summary>
public sealed class AddEditNoteViewModel : ViewModelBase
{
    private readonly int _householdId;
    private readonly int _noteId;
    private readonly Action _onSaved;

    /// <summary>When false, create/update use <see cref="_inMemoryPersist"/> instead of the database (intake flow).</summary>
    private readonly bool _persistToDatabase;

    /// <summary>Invoked with the built <see cref="HouseholdNote"/> when <see cref="_persistToDatabase"/> is false.</summary>
    private readonly Action<HouseholdNote>? _inMemoryPersist;

    private string _content = string.Empty;
    private bool _showOnCheckIn;
    private DateTimeOffset? _expirationDate;
    private string _validationMessage = string.Empty;

    private AddEditNoteViewModel(
        int householdId,
        int noteId,
        bool isEditMode,
        string content,
        bool showOnCheckIn,
        DateTimeOffset? expirationDate,
        Action onSaved,
        bool persistToDatabase = true,
        Action<HouseholdNote>? inMemoryPersist = null)
    {
        _householdId = householdId;
        _noteId = noteId;
        IsEditMode = isEditMode;
        _onSaved = onSaved;
        _persistToDatabase = persistToDatabase;
        _inMemoryPersist = inMemoryPersist;

        // Fields are set directly instead of through the properties so building the object raises
        // no change notifications.
        _content = content;
        _showOnCheckIn = showOnCheckIn;
        _expirationDate = expirationDate;

        SaveCommand = ReactiveCommand.Create(ExecuteSave);
        CancelCommand = ReactiveCommand.Create(ExecuteCancel);
        ClearExpirationCommand = ReactiveCommand.Create(ExecuteClearExpiration);
    }

    /// <summary>Creates a view model configured for adding a new note to an existing household.</summary>
    /// <param name="householdId">Database id of the household that will own the new note.</param>
    /// <param name="onSaved">Invoked after the repository create succeeds, allowing the caller to refresh household context.</param>
    /// <returns>A view model in add mode (<see cref="IsEditMode"/> is <c>false</c>).</returns>
    public static AddEditNoteViewModel ForAdd(int householdId, Action onSaved) =>
        new(
            householdId: householdId,
            noteId: 0,
            isEditMode: false,
            content: string.Empty,
            showOnCheckIn: true,
            expirationDate: null,
            onSaved: onSaved);

    /// <summary>Creates a view model for adding a note before the household exists in the database (intake before submit).</summary>
    public static AddEditNoteViewModel ForAddInMemory(int householdId, Action<HouseholdNote> persist,
        Action onSaved) =>
        new(
            householdId: householdId,
            noteId: 0,
            isEditMode: false,
            content: string.Empty,
            showOnCheckIn: true,
            expirationDate: null,
            onSaved: onSaved,
            persistToDatabase: false,
            inMemoryPersist: persist);

    /// <summary>Creates a view model for editing an existing note and preserving its persisted identifier.</summary>
    /// <param name="note">Persisted household note whose fields should pre-populate the modal.</param>
    /// <param name="onSaved">Invoked after the repository update succeeds, allowing the caller to refresh household context.</param>
    /// <returns>A view model in edit mode (<see cref="IsEditMode"/> is <c>true</c>) targeting <paramref name="note"/>.</returns>
    public static AddEditNoteViewModel ForEdit(HouseholdNote note, Action onSaved) =>
        new(
            householdId: note.HouseholdId,
            noteId: note.Id,
            isEditMode: true,
            content: note.Content,
            showOnCheckIn: note.ShowOnCheckIn,
            expirationDate: note.ExpirationDate is { } d
                ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue))
                : null,
            onSaved: onSaved);

    /// <summary>Creates edit mode for a draft note not yet in the database.</summary>
    public static AddEditNoteViewModel ForEditInMemory(HouseholdNote note, Action<HouseholdNote> persist,
        Action onSaved) =>
        new(
            householdId: note.HouseholdId,
            noteId: note.Id,
            isEditMode: true,
            content: note.Content,
            showOnCheckIn: note.ShowOnCheckIn,
            expirationDate: note.ExpirationDate is { } d
                ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue))
                : null,
            onSaved: onSaved,
            persistToDatabase: false,
            inMemoryPersist: persist);

    /// <summary>
    /// Assigned by ModalService when the modal is shown.
    /// Called by ExecuteSave and ExecuteCancel to hide this modal.
    /// </summary>
    internal Action? HideModal { get; set; }

    /// <summary>True when editing an existing note; false when adding a new one.</summary>
    public bool IsEditMode { get; }

    /// <summary>Modal title displayed in the header of AddEditNoteModal.axaml.</summary>
    public string Title => IsEditMode ? "Edit Note" : "Add Note";

    /// <summary>
    /// Note content text.
    /// Required — validated on every save.
    /// </summary>
    public string Content
    {
        get => _content;
        set => this.RaiseAndSetIfChanged(ref _content, value);
    }

    /// <summary>
    /// Whether this note is shown as a SHOW_ON_CHECKIN alert on check-in and swipe.
    /// Default true on Add.
    /// </summary>
    public bool ShowOnCheckIn
    {
        get => _showOnCheckIn;
        set => this.RaiseAndSetIfChanged(ref _showOnCheckIn, value);
    }

    /// <summary>
    /// Optional expiration date for the note.
    /// Null clears the date.
    /// </summary>
    public DateTimeOffset? ExpirationDate
    {
        get => _expirationDate;
        set
        {
            // The derived properties are raised by hand because they have no fields of their own;
            // ExpirationDateLocal drives the DatePicker.
            this.RaiseAndSetIfChanged(ref _expirationDate, value);
            this.RaisePropertyChanged(nameof(ExpirationDateLocal));
            this.RaisePropertyChanged(nameof(HasExpirationDate));
        }
    }

    /// <summary>True when an expiration date has been chosen.</summary>
    public bool HasExpirationDate => ExpirationDate.HasValue;

    /// <summary>
    /// Backing property for the DatePicker in AddEditNoteModal.axaml.
    /// Converts between DateTimeOffset? and DateTime? for Avalonia DatePicker.
    /// </summary>
    public DateTime? ExpirationDateLocal
    {
        get => ExpirationDate?.DateTime;
        // The time part is dropped and the value is marked Local so the offset comes from the
        // machine's zone; e.g. 5 Mar 14:30 is stored as 5 Mar 00:00 local.
        set => ExpirationDate = value is null
            ? null
            : new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local));
    }

    /// <summary>Non-blank when validation fails.</summary>
    public string ValidationMessage
    {
        get => _validationMessage;
        private set => this.RaiseAndSetIfChanged(ref _validationMessage, value);
    }

    /// <summary>Saves the note via database repository create or update lane.</summary>
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    /// <summary>Closes the modal without saving.</summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>Clears the expiration date. Available in both Add and Edit mode.</summary>
    public ReactiveCommand<Unit, Unit> ClearExpirationCommand { get; }

    private void ExecuteSave()
    {
        // The old message is cleared first so a successful save after a failed one shows no stale
        // text.
        ValidationMessage = string.Empty;

        // Whitespace-only content counts as empty; content that passes is trimmed before it is
        // stored.
        if (string.IsNullOrWhiteSpace(Content))
        {
            ValidationMessage = "Note content is required.";
            return;
        }

        try
        {
            var trimmedContent = Content.Trim();
            // Only the date part is kept, matching the DateOnly column; any time of day is
            // dropped.
            DateOnly? expirationDateOnly = ExpirationDate.HasValue
                ? DateOnly.FromDateTime(ExpirationDate.Value.DateTime)
                : null;

            if (!_persistToDatabase)
            {
                var noteMem = new HouseholdNote
                {
                    Id = IsEditMode ? _noteId : 0,
                    HouseholdId = _householdId,
                    Content = trimmedContent,
                    ShowOnCheckIn = ShowOnCheckIn,
                    ExpirationDate = expirationDateOnly,
                    CreatedAt = DateTime.UtcNow
                };
                // Only the ForAddInMemory and ForEditInMemory factories set persistToDatabase to
                // false, and both pass a persist callback, so it is not null here.
                _inMemoryPersist!(noteMem);
            }
            else
            {
                using (SqliteConnection conn = DatabaseManager.GetConnection())
                {
                    if (IsEditMode)
                    {
                        var note = new HouseholdNote
                        {
                            Id = _noteId,
                            HouseholdId = _householdId,
                            Content = trimmedContent,
                            ShowOnCheckIn = ShowOnCheckIn,
                            ExpirationDate = expirationDateOnly
                        };
                        HouseholdNoteRepository.Update(conn, note);
                    }
                    else
                    {
                        var note = new HouseholdNote
                        {
                            HouseholdId = _householdId,
                            Content = trimmedContent,
                            ShowOnCheckIn = ShowOnCheckIn,
                            ExpirationDate = expirationDateOnly
                        };
                        HouseholdNoteRepository.Create(conn, note);
                    }
                }
            }

            // Runs only after the write succeeds; any exception skips both the refresh and the
            // close, leaving the modal open with the error text.
            _onSaved();
            HideModal?.Invoke();
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
        }
    }

    private void ExecuteCancel()
    {
        HideModal?.Invoke();
    }

    private void ExecuteClearExpiration()
    {
        ExpirationDate = null;
    }
}
