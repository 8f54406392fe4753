using System;
using System.Collections.Generic;
using System.Linq;

namespace PantryDeskApp.Helpers;

/// <summary>
/// Captions shown on report charts that have no data. Each screen deals them out so that no two
/// charts on it show the same caption.
/// </summary>
public static class EmptyChartMessages
{
    private static readonly string[] PieMessages =
    [
        "No data to display yet.",
        "Nothing to chart for this period.",
        "No visits recorded for this period.",
        "This chart fills in once visits are recorded.",
        "No slices to show yet.",
        "No matching records for this period.",
        "Check back after the next pantry day.",
        "Waiting for the first visit of this period.",
        "No records to break down yet.",
    ];

    private static readonly string[] BarMessages =
    [
        "No activity to graph for this period.",
        "No bars to show yet.",
        "Nothing recorded on any day of this period.",
        "This graph fills in as services are completed.",
    ];

    /// <summary>
    /// Gives setter i a caption for chart kind i. Captions are shuffled on each call and not
    /// repeated within one call until a kind's list runs out.
    /// </summary>
    public static void AssignDistinct(EmptyChartKind[] kinds, Action<string>[] setters)
    {
        if (kinds.Length != setters.Length)
        {
            throw new ArgumentException("Each chart kind needs exactly one setter.", nameof(setters));
        }

        var decks = new Dictionary<EmptyChartKind, Queue<string>>();
        for (var i = 0; i < kinds.Length; i++)
        {
            var kind = kinds[i];
            if (!decks.TryGetValue(kind, out var deck) || deck.Count == 0)
            {
                deck = Shuffle(kind == EmptyChartKind.Bar ? BarMessages : PieMessages);
                decks[kind] = deck;
            }

            setters[i](deck.Dequeue());
        }
    }

    private static Queue<string> Shuffle(string[] messages)
    {
        var copy = messages.ToArray();
        Random.Shared.Shuffle(copy);
        return new Queue<string>(copy);
    }
}
