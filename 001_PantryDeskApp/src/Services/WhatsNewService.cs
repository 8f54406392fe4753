using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using PantryDeskApp.Models;
using Velopack;

namespace PantryDeskApp.Services;

/// <summary>
/// Reads the release notes shipped in the app as embedded resources: one markdown file per release
/// under src/WhatsNew/ (e.g. <c>1.0.0.md</c>), each starting with a small header:
/// <code>
/// ---
/// version: 1.0.0
/// date: 2026-08-01
/// title: First release
/// summary: One or two lines for the prompt shown after an update (optional)
/// image: 1.0.0.png (optional; a PNG beside the note, also embedded)
/// ---
/// Markdown body…
/// </code>
/// A file without a version or title is skipped.
/// </summary>
public sealed class WhatsNewService
{
    private const string NotesFolder = ".WhatsNew.";

    private readonly Assembly _assembly = typeof(WhatsNewService).Assembly;
    private IReadOnlyList<WhatsNewNote>? _notes;

    /// <summary>
    /// Every shipped note, newest version first.
    /// </summary>
    public IReadOnlyList<WhatsNewNote> GetAllNotes()
    {
        return _notes ??= LoadNotes();
    }

    /// <summary>
    /// The note for <paramref name="version"/>; a pre-release build falls back to the note for
    /// its Major.Minor.Patch release.
    /// </summary>
    public bool TryGetNoteForVersion(SemanticVersion version, out WhatsNewNote? note)
    {
        var notes = GetAllNotes();
        note = notes.FirstOrDefault(n => n.Version == version)
            ?? notes.FirstOrDefault(n => n.Version is { } v
                && !v.IsPrerelease
                && v.Major == version.Major
                && v.Minor == version.Minor
                && v.Patch == version.Patch);
        return note is not null;
    }

    private List<WhatsNewNote> LoadNotes()
    {
        var resourceNames = _assembly.GetManifestResourceNames();
        var notes = new List<WhatsNewNote>();
        foreach (var name in resourceNames)
        {
            if (!name.Contains(NotesFolder, StringComparison.Ordinal)
                || !name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var stream = _assembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                continue;
            }

            using var reader = new StreamReader(stream);
            var note = Parse(reader.ReadToEnd(), resourceNames);
            if (note is not null)
            {
                notes.Add(note);
            }
        }

        return notes
            .OrderByDescending(n => n.Version)
            .ThenByDescending(n => n.Date)
            .ToList();
    }

    private static WhatsNewNote? Parse(string text, string[] resourceNames)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---")
        {
            return null;
        }

        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var index = 1;
        for (; index < lines.Length && lines[index].Trim() != "---"; index++)
        {
            var colon = lines[index].IndexOf(':');
            if (colon > 0)
            {
                header[lines[index][..colon].Trim()] = lines[index][(colon + 1)..].Trim();
            }
        }

        if (index >= lines.Length
            || !header.TryGetValue("version", out var versionText)
            || !header.TryGetValue("title", out var title)
            || string.IsNullOrWhiteSpace(versionText)
            || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        SemanticVersion.TryParse(versionText, out var version);
        DateTime.TryParse(
            header.GetValueOrDefault("date"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date);
        var summary = header.GetValueOrDefault("summary");
        var image = header.GetValueOrDefault("image");

        return new WhatsNewNote
        {
            Version = version,
            DisplayVersion = "v" + versionText,
            Date = date,
            Title = title,
            Summary = string.IsNullOrWhiteSpace(summary) ? null : summary,
            Body = string.Join('\n', lines.Skip(index + 1)).Trim(),
            ImageResourceName = string.IsNullOrWhiteSpace(image)
                ? null
                : resourceNames.FirstOrDefault(n => n.EndsWith(NotesFolder + image, StringComparison.OrdinalIgnoreCase))
        };
    }
}
