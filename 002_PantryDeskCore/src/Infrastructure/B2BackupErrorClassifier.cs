using System.Net;
using System.Net.Sockets;
using Amazon.Runtime;
using Amazon.S3;
using PantryDeskCore.Backup;

namespace PantryDeskCore.Infrastructure;

/// <summary>
/// Sorts B2 (S3 API) failures into transient ones, worth another attempt (network errors,
/// timeouts, throttling, server errors), and terminal ones (credentials, missing bucket, bad
/// data) that a retry will not fix.
/// </summary>
public static class B2BackupErrorClassifier
{
    /// <summary>True when <paramref name="ex"/> or one of its inner exceptions is a transient failure.</summary>
    public static bool IsTransient(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case B2TransientException:
                case HttpRequestException:
                case TimeoutException:
                case SocketException:
                case IOException when current is not FileNotFoundException and not DirectoryNotFoundException:
                    return true;
                case AmazonServiceException service when IsTransientStatus(service.StatusCode):
                    return true;
            }
        }

        return false;
    }

    /// <summary>Wraps <paramref name="ex"/> as a terminal failure with a user-facing message.</summary>
    public static B2TerminalException ToTerminal(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        if (ex is B2TerminalException terminal)
            return terminal;

        var message = ex switch
        {
            AmazonS3Exception { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
                "Cloud backup credentials were rejected. Check the B2 settings.",
            AmazonS3Exception { StatusCode: HttpStatusCode.NotFound } =>
                "The cloud backup bucket was not found. Check the B2 settings.",
            AmazonServiceException service =>
                "Cloud backup failed: " + service.Message,
            _ => "Cloud backup failed: " + ex.Message,
        };

        return new B2TerminalException(message, ex);
    }

    /// <summary>Wraps <paramref name="ex"/> as a transient failure so callers retry later.</summary>
    public static Exception ToTransient(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        return ex as B2TransientException ?? new B2TransientException("Cloud backup request failed: " + ex.Message, ex);
    }

    /// <summary>408, 429 and 5xx are worth retrying.</summary>
    private static bool IsTransientStatus(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
        || (int)status >= 500;
}
