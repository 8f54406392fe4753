using System;
using Velopack;

namespace PantryDeskApp.Models;

/// <summary>
/// One release note shipped inside the app (see <see cref="Services.WhatsNewService"/>).
/// Version is null when the note's version text does not parse.
/// </summary>
public sealed class WhatsNewNote
{
    public SemanticVersion? Version { get; init; }
    public string DisplayVersion { get; init; } = string.Empty;
    public DateTime Date { get; init; }
    public string Title { get; init; } = string.Empty;

    /// <summary>Short text for the post-update prompt; null when the note has none.</summary>
    public string? Summary { get; init; }

    /// <summary>Markdown body shown in Help › What's New.</summary>
    public string Body { get; init; } = string.Empty;

    /// <summary>Manifest resource name of the note's PNG, or null when it has no image.</summary>
    public string? ImageResourceName { get; init; }
}
