/*
 * Keeps a household's notes in separate active and expired lists and builds `DisplayNotes` from
 * them, adding expired notes only while `ShowExpired` is on. In database mode, notes are loaded
 * and deleted through the repository, and `Load` is passed to the note editor as its callback. In
 * in-memory mode the database is never touched; new notes get negative temporary ids, and
 * `GetPendingNotesForSave` returns everything for a later save. Every change ends with
 * `RefreshDisplayNotes`, which also recomputes `IsEmpty`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using PantryDeskCore.Data;
using PantryDeskCore.Models;

namespace PantryDeskApp.ViewModels;

/// <summary>
/// Manages household notes display with a show-hide toggle for expired notes.
/// </summary>
public sealed class HouseholdNotesViewModel : ViewModelBase
{
    private readonly AppViewModel _app;
    private readonly int _householdId;
    private readonly bool _inMemoryOnly;
    private bool _showExpired;
    private bool _isEmpty = true;
    /// <summary>
    /// Counts down from -1 with each use, so temporary ids stay negative and differ from one
    /// another.
    /// </summary>
    private int _nextTempNoteId = -1;

    public HouseholdNotesViewModel(AppViewModel app, int householdId, bool inMemoryOnly = false)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _householdId = householdId;
        _inMemoryOnly = inMemoryOnly;
        ActiveNotes = new ObservableCollection<HouseholdNote>();
        ExpiredNotes = new ObservableCollection<HouseholdNote>();
        DisplayNotes = new ObservableCollection<HouseholdNote>();

        AddNoteCommand = ReactiveCommand.Create(ExecuteAddNote);
        EditNoteCommand = ReactiveCommand.Create<HouseholdNote>(ExecuteEditNote);
        DeleteNoteCommand = ReactiveCommand.Create<HouseholdNote>(ExecuteDeleteNote);

        // `WhenAnyValue` also fires at subscription time, so the display list is built once here
        // and again on each toggle.
        this.WhenAnyValue(x => x.ShowExpired).Subscribe(_ => RefreshDisplayNotes());
    }

    public ObservableCollection<HouseholdNote> ActiveNotes { get; }

    public ObservableCollection<HouseholdNote> ExpiredNotes { get; }

    /// <summary>Notes currently visible in the UI, combining active and (optionally) expired notes.</summary>
    public ObservableCollection<HouseholdNote> DisplayNotes { get; }

    public bool ShowExpired
    {
        get => _showExpired;
        set => this.RaiseAndSetIfChanged(ref _showExpired, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
    }

    public ReactiveCommand<Unit, Unit> AddNoteCommand { get; }

    public ReactiveCommand<HouseholdNote, Unit> EditNoteCommand { get; }

    public ReactiveCommand<HouseholdNote, Unit> DeleteNoteCommand { get; }

    /// <summary>Returns all notes (active and expired) for pending save.</summary>
    public IReadOnlyList<HouseholdNote> GetPendingNotesForSave()
    {
        return ActiveNotes.Concat(ExpiredNotes).ToList();
    }

    public void Load()
    {
        // In-memory mode keeps its collections as they are and only rebuilds the display. This is
        // what the editor callback relies on.
        if (_inMemoryOnly)
        {
            RefreshDisplayNotes();
            return;
        }

        using var conn = PantryDeskCore.Data.DatabaseManager.GetConnection();
        var all = HouseholdNoteRepository.GetByHouseholdId(conn, _householdId);

        // Clearing first keeps repeated loads from adding duplicates. Each note is sorted by its
        // `IsExpired` value at load time.
        ActiveNotes.Clear();
        ExpiredNotes.Clear();
        foreach (var note in all.Where(n => !n.IsExpired))
        {
            ActiveNotes.Add(note);
        }

        foreach (var note in all.Where(n => n.IsExpired))
        {
            ExpiredNotes.Add(note);
        }

        RefreshDisplayNotes();
    }

    private void RefreshDisplayNotes()
    {
        DisplayNotes.Clear();
        foreach (var note in ActiveNotes)
        {
            DisplayNotes.Add(note);
        }

        if (ShowExpired)
        {
            foreach (var note in ExpiredNotes)
            {
                DisplayNotes.Add(note);
            }
        }

        // `IsEmpty` follows what is displayed: no active notes, two expired notes and
        // `ShowExpired` off gives true.
        IsEmpty = ActiveNotes.Count == 0 && (!ShowExpired || ExpiredNotes.Count == 0);
    }

    private void ExecuteAddNote()
    {
        if (_inMemoryOnly)
        {
            var editor = AddEditNoteViewModel.ForAddInMemory(
                _householdId,
                PersistInMemoryNote,
                Load);
            _app.ModalService.ShowAddEditNote(editor);
            return;
        }

        var editorDb = AddEditNoteViewModel.ForAdd(_householdId, Load);
        _app.ModalService.ShowAddEditNote(editorDb);
    }

    private void ExecuteEditNote(HouseholdNote note)
    {
        // Expired notes cannot be edited, and the command returns without any message.
        if (note.IsExpired)
        {
            return;
        }

        if (_inMemoryOnly)
        {
            // Captured before the editor opens so the replacement note keeps the original creation
            // time.
            var originalCreatedAt = note.CreatedAt;
            var editor = AddEditNoteViewModel.ForEditInMemory(
                note,
                updated =>
                {
                    updated.CreatedAt = originalCreatedAt;
                    ReplaceInMemoryNote(note, updated);
                },
                Load);
            _app.ModalService.ShowAddEditNote(editor);
            return;
        }

        var editorDb = AddEditNoteViewModel.ForEdit(note, Load);
        _app.ModalService.ShowAddEditNote(editorDb);
    }

    private void ExecuteDeleteNote(HouseholdNote note)
    {
        if (_inMemoryOnly)
        {
            RemoveFromCollections(note);
            RefreshDisplayNotes();
            return;
        }

        using var conn = PantryDeskCore.Data.DatabaseManager.GetConnection();
        // The row is deleted before the lists change, so an exception from `Delete` leaves the
        // lists untouched.
        HouseholdNoteRepository.Delete(conn, note.Id);
        RemoveFromCollections(note);
        RefreshDisplayNotes();
    }

    private void PersistInMemoryNote(HouseholdNote note)
    {
        AssignTempIdIfNeeded(note);
        note.HouseholdId = _householdId;
        AddToCollections(note);
        RefreshDisplayNotes();
    }

    private void ReplaceInMemoryNote(HouseholdNote existing, HouseholdNote updated)
    {
        // The replacement takes over the old id and household, then goes to the top of whichever
        // list its own `IsExpired` selects.
        updated.Id = existing.Id;
        updated.HouseholdId = _householdId;
        RemoveFromCollections(existing);
        AddToCollections(updated);
        RefreshDisplayNotes();
    }

    private void AssignTempIdIfNeeded(HouseholdNote note)
    {
        // Only id 0 gets a temporary id: the first two new notes get -1 and -2.
        if (note.Id == 0)
        {
            note.Id = _nextTempNoteId--;
        }
    }

    private void AddToCollections(HouseholdNote note)
    {
        // Inserting at index 0 puts the newest note first.
        if (note.IsExpired)
        {
            ExpiredNotes.Insert(0, note);
            return;
        }

        ActiveNotes.Insert(0, note);
    }

    private void RemoveFromCollections(HouseholdNote note)
    {
        // The note may be in either list, so it is removed from both; a list that does not hold it
        // is left unchanged.
        ActiveNotes.Remove(note);
        ExpiredNotes.Remove(note);
    }
}
