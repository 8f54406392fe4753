using System;
using System.Text.RegularExpressions;
using System.Threading;
using PantryDeskApp.Configuration;
using Sentry;

namespace PantryDeskApp.Services;

/// <summary>
/// Crash and error reporting through Sentry. Reporting is on only when <see cref="Initialize"/>
/// finds a DSN in the environment variable <see cref="DsnEnvironmentVariable"/>; otherwise every
/// call here does nothing. Client addresses, phone numbers, e-mail addresses and URL queries are
/// replaced by placeholders before an event leaves the machine.
/// </summary>
public static class SentryMonitoring
{
    public const string DsnEnvironmentVariable = "PANTRYDESK_SENTRY_DSN";

    private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(5);

    private static readonly (Regex Pattern, string Replacement)[] PiiPatterns =
    [
        (new Regex(@"(https?://[^\s?]+)\?\S*", RegexOptions.Compiled), "$1?[query]"),
        (new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled), "[email]"),
        (new Regex(@"\(?\b\d{3}\)?[\s.-]?\d{3}[\s.-]\d{4}\b", RegexOptions.Compiled), "[phone]"),
        (new Regex(
            @"\b\d{1,6}\s+(?:[A-Za-z0-9.]+\s+){0,4}?(?:St|Street|Ave|Avenue|Rd|Road|Blvd|Boulevard|Dr|Drive|Ln|Lane|Ct|Court|Way|Pl|Place|Hwy|Highway|Pkwy|Parkway|Cir|Circle|Ter|Terrace)\b\.?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase), "[address]")
    ];

    private static int _markNextAsTest;

    /// <summary>True when reports are being sent.</summary>
    public static bool IsActive => SentrySdk.IsEnabled;

    /// <summary>
    /// Starts the Sentry SDK when a DSN is configured. Call once, early in Main.
    /// </summary>
    public static void Initialize()
    {
        var dsn = Environment.GetEnvironmentVariable(DsnEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return;
        }

        SentrySdk.Init(options =>
        {
            options.Dsn = dsn.Trim();
            options.Release = "pantrydesk@" + AppVersionProvider.Display;
            options.SendDefaultPii = false;
            options.SetBeforeSend(Scrub);
        });
    }

    /// <summary>Sends <paramref name="exception"/> tagged with the area it came from.</summary>
    public static void CaptureException(Exception exception, string area)
    {
        if (!IsActive)
        {
            return;
        }

        SentrySdk.CaptureException(exception, scope =>
        {
            scope.SetTag("area", area);
            TagIfTestEvent(scope);
        });
    }

    public static void CaptureMessage(string message)
    {
        if (!IsActive)
        {
            return;
        }

        SentrySdk.CaptureMessage(message, TagIfTestEvent, SentryLevel.Info);
    }

    /// <summary>Waits briefly for queued reports to be sent.</summary>
    public static void Flush()
    {
        if (IsActive)
        {
            SentrySdk.Flush(FlushTimeout);
        }
    }

    /// <summary>
    /// Tags the next report sent through this class as a deliberate test (Developer Options).
    /// </summary>
    public static void MarkNextCaptureAsTestEvent()
    {
        Interlocked.Exchange(ref _markNextAsTest, 1);
    }

    private static void TagIfTestEvent(Scope scope)
    {
        if (Interlocked.Exchange(ref _markNextAsTest, 0) == 1)
        {
            scope.SetTag("test_event", "true");
        }
    }

    private static SentryEvent? Scrub(SentryEvent sentryEvent, SentryHint hint)
    {
        if (sentryEvent.Message is { } message)
        {
            message.Message = ScrubText(message.Message);
            message.Formatted = ScrubText(message.Formatted);
        }

        if (sentryEvent.SentryExceptions is { } exceptions)
        {
            foreach (var exception in exceptions)
            {
                exception.Value = ScrubText(exception.Value);
            }
        }

        return sentryEvent;
    }

    private static string? ScrubText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        foreach (var (pattern, replacement) in PiiPatterns)
        {
            text = pattern.Replace(text, replacement);
        }

        return text;
    }
}
