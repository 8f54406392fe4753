using System.Globalization;
using PantryDeskCore.Models;

namespace PantryDeskCore.Helpers;

/// <summary>
/// Maps the stored event types ("PantryDay", "Appointment", "SelfServe") and statuses
/// ("Scheduled", "Completed", "Cancelled", "NoShow") to the labels the screens show, and back.
/// Values outside these lists pass through unchanged.
/// </summary>
public static class ServiceEventDisplayHelper
{
    private static readonly (string Stored, string Display)[] EventTypes =
    [
        ("PantryDay", "Pantry Day"),
        ("Appointment", "Appointment"),
        ("SelfServe", "Self Serve")
    ];

    private static readonly (string Stored, string Display)[] Statuses =
    [
        ("Scheduled", "Scheduled"),
        ("Completed", "Completed"),
        ("Cancelled", "Cancelled"),
        ("NoShow", "No Show")
    ];

    public static string FormatEventTypeForDisplay(string? eventType) =>
        ToDisplay(EventTypes, eventType);

    /// <summary>
    /// Null or blank input gives null.
    /// </summary>
    public static string? GetEventTypeFromDisplay(string? display) =>
        string.IsNullOrWhiteSpace(display) ? null : FromDisplay(EventTypes, display);

    public static string FormatStatusForDisplay(string? status) =>
        ToDisplay(Statuses, status);

    public static string GetStatusFromDisplay(string? display) =>
        string.IsNullOrWhiteSpace(display) ? string.Empty : FromDisplay(Statuses, display);

    /// <summary>
    /// For example "Mar 5, 2025 2:30 PM".
    /// </summary>
    public static string FormatEventDateAndTime(ServiceEvent serviceEvent)
    {
        var culture = CultureInfo.CurrentCulture;
        return $"{serviceEvent.EventDate.ToString("MMM d, yyyy", culture)} {serviceEvent.EventTime.ToString("h:mm tt", culture)}";
    }

    /// <summary>
    /// The date first as yyyy-MM-dd, so the text sorts by date, then the event type, e.g.
    /// "2025-03-05 (Pantry Day)". No event gives "Never".
    /// </summary>
    public static string FormatLastService(ServiceEvent? serviceEvent)
    {
        if (serviceEvent is null)
        {
            return "Never";
        }

        var date = serviceEvent.EventDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"{date} ({FormatEventTypeForDisplay(serviceEvent.EventType)})";
    }

    private static string ToDisplay((string Stored, string Display)[] map, string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return string.Empty;
        }

        foreach (var (s, d) in map)
        {
            if (string.Equals(s, stored.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return d;
            }
        }

        return stored.Trim();
    }

    private static string FromDisplay((string Stored, string Display)[] map, string display)
    {
        var trimmed = display.Trim();
        foreach (var (s, d) in map)
        {
            if (string.Equals(d, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
        }

        return trimmed;
    }
}
