using Sentry;

namespace PantryDeskCore.Diagnostics;

/// <summary>
/// Reports handled failures from the core to Sentry, tagged with the area they came from. Sending
/// does nothing until the app has started the Sentry SDK. The last reported exception is kept so
/// the app's top-level handler does not report the same exception twice.
/// </summary>
public static class CrashReporter
{
    private static Exception? _lastReportedException;

    /// <summary>The exception most recently passed to <see cref="Report"/>, until cleared.</summary>
    public static Exception? LastReportedException => Volatile.Read(ref _lastReportedException);

    /// <summary>Sends <paramref name="ex"/> with an <c>area</c> tag plus any extra tags.</summary>
    public static void Report(Exception ex, string area, Dictionary<string, string>? tags = null)
    {
        ArgumentNullException.ThrowIfNull(ex);

        Volatile.Write(ref _lastReportedException, ex);
        SentrySdk.CaptureException(ex, scope =>
        {
            scope.SetTag("area", area);
            if (tags is null)
                return;

            foreach (var (key, value) in tags)
                scope.SetTag(key, value);
        });
    }

    /// <summary>Forgets the last reported exception.</summary>
    public static void ClearLastReported() => Volatile.Write(ref _lastReportedException, null);
}
