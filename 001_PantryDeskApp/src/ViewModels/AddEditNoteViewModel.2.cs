/*
 * Backs a household note form for the given household. SaveAsync requires non-blank content and
 * trims it, then turns the optional expiration day into a UTC instant. It saves a new Note and
 * then runs the optional saved callback and the close callback in that order. Cancel only closes,
 * and the clear command empties the expiration date.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using PantryDeskCore.Data.Notes;
using PantryDeskCore.Models;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class AddEditNoteViewModel : ViewModelBase
{
    private readonly INoteRepository _noteRepository;
    private readonly Household _household;
    private readonly Func<Task> _requestClose;
    private readonly Action? _onNoteSaved;
    private DateTime? _expirationDateLocal;

    public AddEditNoteViewModel(
        INoteRepository noteRepository,
        Household household,
        Func<Task> requestClose,
        Action? onNoteSaved = null)
    {
        _noteRepository = noteRepository;
        _household = household;
        _requestClose = requestClose;
        _onNoteSaved = onNoteSaved;

        ClearExpirationCommand = ReactiveCommand.Create(() =>
        {
            ExpirationDateLocal = null;
        });

        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);
    }

    public string Title => "Add Household Note";

    public string Content { get; set; } = string.Empty;

    public DateTime? ExpirationDateLocal
    {
        get => _expirationDateLocal;
        // HasExpirationDate is computed from this value, so the setter also raises its change
        // notification for the view.
        set
        {
            this.RaiseAndSetIfChanged(ref _expirationDateLocal, value);
            this.RaisePropertyChanged(nameof(HasExpirationDate));
        }
    }

    public ReactiveCommand<Unit, Unit> ClearExpirationCommand { get; }

    public bool HasExpirationDate => ExpirationDateLocal.HasValue;

    public bool ShowOnCheckIn { get; set; }

    public string? ValidationMessage { get; set; }

    /// <summary>
    /// Content, ShowOnCheckIn and ValidationMessage are plain properties, so a message set from
    /// outside only reaches the view through this method.
    /// </summary>
    public void SetValidationMessage(string? message)
    {
        ValidationMessage = message;
        this.RaisePropertyChanged(nameof(ValidationMessage));
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private async Task SaveAsync()
    {
        ValidationMessage = null;

        // A blank or whitespace-only note stops here, before any repository call or callback.
        if (string.IsNullOrWhiteSpace(Content))
        {
            ValidationMessage = "Note content is required.";
            this.RaisePropertyChanged(nameof(ValidationMessage));
            return;
        }

        // Local midnight of the picked day is converted to UTC unless the value is already marked
        // Utc. In a zone at UTC-5, the day's midnight becomes 05:00 UTC on the same day.
        var expiresUtc = ExpirationDateLocal.HasValue
            ? ExpirationDateLocal.Value.Date.ToUniversalTime()
            : (DateTime?)null;

        var note = new Note
        {
            HouseholdCode = _household.HouseholdCode.Value,
            Content = Content.Trim(),
            ExpiresUtc = expiresUtc,
            ShowOnCheckIn = ShowOnCheckIn
        };

        // If saving throws, neither the saved callback nor the close callback runs.
        await _noteRepository.SaveAsync(note);
        _onNoteSaved?.Invoke();
        await _requestClose();
    }

    private async Task CancelAsync()
    {
        await _requestClose();
    }
}
