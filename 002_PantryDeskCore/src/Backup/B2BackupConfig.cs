/*
 * Builds the Backblaze B2 connection settings used for backups, preferring the four app-config
 * values and falling back to a configured delegate when any of them is blank. Demo mode yields no
 * config at all. Every returned config has had its endpoint checked to be an HTTPS Backblaze
 * hostname, and a bad endpoint throws InvalidOperationException instead of returning null.
 */
using System.Net;
using PantryDeskCore.Configuration;

namespace PantryDeskCore.Backup;

public sealed record B2BackupConfig(
    string EndpointUrl,
    string BucketName,
    string AccessKeyId,
    string SecretAccessKey)
{
    public static B2BackupConfig? FromAppConfig()
    {
        if (AppConfig.IsDemoMode)
        {
            return null;
        }

        var endpoint = AppConfig.GetB2EndpointUrl();
        var bucket = AppConfig.GetB2BucketName();
        var keyId = AppConfig.GetB2AccessKeyId();
        var secret = AppConfig.GetB2SecretAccessKey();

        if (!string.IsNullOrWhiteSpace(endpoint) &&
            !string.IsNullOrWhiteSpace(bucket) &&
            !string.IsNullOrWhiteSpace(keyId) &&
            !string.IsNullOrWhiteSpace(secret))
        {
            return CreateValidated(endpoint, bucket, keyId, secret);
        }

        // The fallback is reached only when a direct value is blank; its endpoint is validated but
        // the record is returned as given, not trimmed or reduced to its authority.
        var fallback = AppConfig.B2BackupConfigFallback?.Invoke();
        if (fallback is null)
        {
            return null;
        }

        ValidateEndpointUrl(fallback.EndpointUrl);
        return fallback;
    }

    private static B2BackupConfig CreateValidated(
        string endpoint,
        string bucket,
        string keyId,
        string secret)
    {
        return new B2BackupConfig(
            ValidateEndpointUrl(endpoint),
            bucket.Trim(),
            keyId,
            secret);
    }

    private static string ValidateEndpointUrl(string endpoint)
    {
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("B2 endpoint URL is not valid.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("B2 endpoint must use HTTPS.");
        }

        if (IPAddress.TryParse(uri.Host, out _))
        {
            throw new InvalidOperationException(
                "B2 endpoint must be a Backblaze B2 hostname, not an IP address.");
        }

        // Matching with the leading dot rejects a host such as notbackblazeb2.com that merely ends
        // in the same letters.
        if (!uri.Host.EndsWith(".backblazeb2.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("B2 endpoint host is not an allowed Backblaze B2 domain.");
        }

        return uri.GetLeftPart(UriPartial.Authority);
    }
}
