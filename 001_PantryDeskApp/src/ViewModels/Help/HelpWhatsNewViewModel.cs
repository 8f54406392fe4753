using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using PantryDeskApp.Configuration;
using PantryDeskApp.Models;
using PantryDeskApp.Services;
using PantryDeskCore.Configuration;
using ReactiveUI;
using Velopack;

namespace PantryDeskApp.ViewModels.Help;

/// <summary>
/// "What's New" flyout state: note list, markdown body, optional PNG, "Always show on startup" checkbox.
/// </summary>
public sealed class HelpWhatsNewViewModel : ViewModelBase, IDisposable
{
    private readonly WhatsNewService _whatsNewService = new();
    private readonly IReadOnlyList<WhatsNewNote> _allNotes;

    private WhatsNewNoteRow? _selectedRow;
    private WhatsNewNote? _selectedNote;
    private Bitmap? _selectedImage;
    private bool _hasPreviousVersion;
    private string _previousVersionDisplay = string.Empty;
    private bool _alwaysShowWhatsNew = true;

    public HelpWhatsNewViewModel()
    {
        _allNotes = _whatsNewService.GetAllNotes();
        NoteRows = [];
        HasNotes = _allNotes.Count > 0;
        RefreshVersionState();
        // RefreshVersionState usually selects the first row already; this check keeps a selection
        // when notes exist but nothing was picked.
        if (HasNotes && NoteRows.Count > 0)
        {
            SelectedRow = NoteRows[0];
        }
    }

    /// <summary>Note rows for every note, each flagged with whether its "new" dot is lit.</summary>
    public ObservableCollection<WhatsNewNoteRow> NoteRows { get; }

    /// <summary>True when the compiled notes index contained at least one note.</summary>
    public bool HasNotes { get; }

    /// <summary>Always "Current version: ..." — current build numeric core + channel suffix.</summary>
    public string CurrentVersionText => "Current version: " + AppVersionProvider.Display;

    /// <summary>"Previous version: ..." only when HasPreviousVersion is true; otherwise a placeholder string also bound but hidden.</summary>
    public string PreviousVersionText => HasPreviousVersion
        ? "Previous version: " + _previousVersionDisplay
        : "Previous version: —";

    /// <summary>True when machine-local state has a recorded previous version.</summary>
    public bool HasPreviousVersion
    {
        get => _hasPreviousVersion;
        private set => this.RaiseAndSetIfChanged(ref _hasPreviousVersion, value);
    }

    /// <summary>Reads / writes the machine-local "always show on startup" toggle. Setter persists immediately.</summary>
    public bool AlwaysShowWhatsNew
    {
        get => _alwaysShowWhatsNew;
        set
        {
            // The early return keeps re-setting the same value from writing machine-local state
            // again.
            if (_alwaysShowWhatsNew == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _alwaysShowWhatsNew, value);
            // Raising first and persisting after means the checkbox updates even if the write
            // fails.
            MachineLocalState.SetAlwaysShowWhatsNew(value);
        }
    }

    /// <summary>Selected note row; setter resolves the underlying note and reloads the image bitmap.</summary>
    public WhatsNewNoteRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Rows are compared by reference, so a row rebuilt for the same note still counts as a
            // new selection and reloads the image.
            if (ReferenceEquals(_selectedRow, value))
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _selectedRow, value);
            SelectedNote = value?.Note;
        }
    }

    /// <summary>Currently selected note (drives the right-column header + body). Null until a selection is made.</summary>
    public WhatsNewNote? SelectedNote
    {
        get => _selectedNote;
        private set
        {
            if (ReferenceEquals(_selectedNote, value))
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _selectedNote, value);
            // The image must load before HasSelectedImage is raised, because that property reads
            // SelectedImage.
            LoadSelectedImage();
            this.RaisePropertyChanged(nameof(SelectedNoteMarkdown));
            this.RaisePropertyChanged(nameof(HasSelectedImage));
        }
    }

    /// <summary>
    /// Markdown source for the note body. Built from the selected note's display version, title,
    /// date and body. Empty string when no note is selected.
    /// </summary>
    public string SelectedNoteMarkdown
    {
        get
        {
            if (_selectedNote is null)
            {
                return string.Empty;
            }
            // The date follows the current culture's month names, so the heading differs between
            // locales.
            string date = _selectedNote.Date.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture);
            return $"# {_selectedNote.DisplayVersion} — {_selectedNote.Title}\n\n*{date}*\n\n{_selectedNote.Body}";
        }
    }

    /// <summary>Loaded PNG for <see cref="SelectedNote"/>; null when no note is selected or the note has no image.</summary>
    public Bitmap? SelectedImage
    {
        get => _selectedImage;
        private set => this.RaiseAndSetIfChanged(ref _selectedImage, value);
    }

    /// <summary>True when a note is selected AND it has an embedded image to display.</summary>
    public bool HasSelectedImage => SelectedImage is not null;

    /// <summary>
    /// Reloads machine-local state and rebuilds the note rows, keeping the current selection where possible.
    /// </summary>
    public void RefreshVersionState()
    {
        MachineLocalState state = MachineLocalState.Load();
        _previousVersionDisplay = state.PreviousVersion ?? string.Empty;
        HasPreviousVersion = !string.IsNullOrEmpty(state.PreviousVersion);
        // This writes the field and not the property, so a value read from disk is not written
        // straight back.
        _alwaysShowWhatsNew = state.AlwaysShowWhatsNew;
        this.RaisePropertyChanged(nameof(AlwaysShowWhatsNew));
        this.RaisePropertyChanged(nameof(CurrentVersionText));
        this.RaisePropertyChanged(nameof(PreviousVersionText));

        // Capture the prior selection (so we can try to keep it stable if it survives the rebuild).
        SemanticVersion? selectedVersion = _selectedNote?.Version;

        RebuildNoteRows(state.PreviousVersion);

        // Try to keep the user on the currently-selected note after a rebuild; fall back to the first row.
        if (selectedVersion is not null)
        {
            // Versions are compared by value; if the prior note is gone, the first row is used, or
            // null when there are no rows.
            SelectedRow = NoteRows.FirstOrDefault(row => row.Note.Version == selectedVersion) ?? (NoteRows.Count > 0 ? NoteRows[0] : null);
        }
        else if (NoteRows.Count > 0 && SelectedRow is null)
        {
            SelectedRow = NoteRows[0];
        }
    }

    private void RebuildNoteRows(string? previousVersionExact)
    {
        // The upper bound is the current build's numeric core, so notes for later builds never get
        // a dot.
        SemanticVersion upperStable = SemanticVersion.Parse(AppVersionProvider.Numeric);

        // "New" dot policy: first-time users (no previous_version stored) see the dot lit on ALL notes;
        // returning users see it lit only on notes strictly newer than previous and up to the current build.
        List<WhatsNewNoteRow> rows = _allNotes
            .Select(note => new WhatsNewNoteRow(note, ComputeShowNewDot(note, previousVersionExact, upperStable)))
            .ToList();

        NoteRows.Clear();
        foreach (WhatsNewNoteRow row in rows)
        {
            NoteRows.Add(row);
        }
    }

    private static bool ComputeShowNewDot(WhatsNewNote note, string? previousVersionExact, SemanticVersion upperStable)
    {
        // With no recorded previous version every note is flagged, including notes newer than the
        // current build.
        if (string.IsNullOrEmpty(previousVersionExact))
        {
            return true;
        }

        // A stored value that cannot be parsed lights no dots rather than all of them.
        if (!TryParseExactVersion(previousVersionExact, out SemanticVersion? previous) || previous is null)
        {
            return false;
        }

        // The range is exclusive below and inclusive above: with previous 1.2.0 and build 1.4.0,
        // notes 1.3.0 and 1.4.0 are flagged and 1.2.0 is not.
        return note.Version > previous && note.Version <= upperStable;
    }

    private static bool TryParseExactVersion(string exact, out SemanticVersion? parsed)
    {
        // A single leading 'v' or 'V' is stripped, so "v1.2.0" and "1.2.0" parse the same.
        string numeric = (exact.StartsWith('v') || exact.StartsWith('V')) ? exact.Substring(1) : exact;
        return SemanticVersion.TryParse(numeric, out parsed);
    }

    /// <summary>Releases the embedded image bitmap.</summary>
    public void Dispose()
    {
        _selectedImage?.Dispose();
        // Clearing the field without raising means a later LoadSelectedImage will not dispose the
        // same bitmap twice.
        _selectedImage = null;
    }

    /// <summary>
    /// Loads the per-note PNG from the app assembly's embedded resources. Failures are silent: the right column
    /// just hides the image area. Disposes the prior bitmap before assigning the new one so the GPU resource is
    /// released promptly.
    /// </summary>
    private void LoadSelectedImage()
    {
        Bitmap? previous = SelectedImage;
        // SelectedImage is set to null before the old bitmap is disposed, so bindings never hold a
        // disposed bitmap.
        SelectedImage = null;
        previous?.Dispose();

        // A missing note or an empty resource name leaves SelectedImage null.
        if (string.IsNullOrEmpty(_selectedNote?.ImageResourceName))
        {
            return;
        }

        try
        {
            using Stream? stream = typeof(WhatsNewService).Assembly.GetManifestResourceStream(_selectedNote.ImageResourceName);
            if (stream is not null)
            {
                SelectedImage = new Bitmap(stream);
            }
        }
        catch
        {
            // Decode failure (corrupt PNG, OOM) -- leave SelectedImage null so the area hides cleanly.
        }
    }
}
