/*
 * Turns a chosen encrypted backup, from a B2 bucket or a local .enc file, into a checked plaintext
 * SQLite database. The listing and download methods fetch encrypted bytes, either into memory or
 * streamed to a file. Every size is checked against the same bounds: at least the fixed header
 * length and at most 500 MiB. DecryptBlob then splits the blob, derives the key from the embedded
 * salt through BackupPassphraseService.DeriveKey, and authenticates and decrypts it with AES-GCM.
 * The staged database is checked read-only by ValidateDatabaseCore before it replaces anything,
 * and IsPassphraseDecryptFailure lets callers tell a cryptographic failure apart from other
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;

namespace PantryDeskCore.Backup;

/// <summary>
/// Backend helpers for backup restore: encrypted blob I/O, AES-GCM decrypt, and SQLite staging validation.
/// Used after the user selects a cloud backup or local encrypted file and enters the backup passphrase.
/// </summary>
public sealed class BackupRestoreService
{
    /// <summary>
    /// Each of these tables must exist in a restored file. Checking for config here means a missing
    /// config table gives "Required table missing." instead of a raw SQLite error from the
    /// schema_version query.
    /// </summary>
    private static readonly string[] RequiredRestoreTables =
    [
        "households",
        "auth_roles",
        "service_events",
        "config",
    ];

    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    /// <summary>
    /// 16 + 12 + 16 = 44 bytes, so a blob with an empty ciphertext is still accepted by the length
    /// checks.
    /// </summary>
    private const int MinimumBlobLength = SaltLength + NonceLength + TagLength;
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes, the upper bound applied to headers, buffered
    /// downloads, streamed files and local files alike.
    /// </summary>
    private const long MaxEncryptedBackupBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Decrypts <c>[salt:16][nonce:12][ciphertext][tag:16]</c>.
    /// Throws <see cref="InvalidDataException"/> when decryption fails.
    /// </summary>
    public static byte[] DecryptBlob(byte[] blob, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(blob);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        if (blob.Length < MinimumBlobLength)
        {
            throw new InvalidDataException("Backup blob is too short to be a valid encrypted backup.");
        }

        var salt = new byte[SaltLength];
        var nonce = new byte[NonceLength];
        var tag = new byte[TagLength];
        // Whatever remains after salt, nonce and tag is ciphertext. For example, a 100-byte blob
        // gives 100 − 44 = 56 bytes, taken from offsets 28–83, with the tag at 84–99.
        var ciphertextLength = blob.Length - MinimumBlobLength;
        var ciphertext = new byte[ciphertextLength];

        Buffer.BlockCopy(blob, 0, salt, 0, SaltLength);
        Buffer.BlockCopy(blob, SaltLength, nonce, 0, NonceLength);
        Buffer.BlockCopy(blob, SaltLength + NonceLength, ciphertext, 0, ciphertextLength);
        Buffer.BlockCopy(blob, SaltLength + NonceLength + ciphertextLength, tag, 0, TagLength);

        // The salt comes from the blob itself, so each backup is decrypted with the key derived
        // for that backup and not with the session key.
        var key = BackupPassphraseService.DeriveKey(passphrase, salt);
        try
        {
            // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
            var plaintext = new byte[ciphertextLength];
            using var aesGcm = new AesGcm(key, TagLength);
            // Decrypt checks the tag before anything is used. A wrong passphrase and altered bytes
            // both fail here in the same way.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException ex)
        {
            // The CryptographicException is kept as the inner exception, so
            // IsPassphraseDecryptFailure can still find it after this rewrap.
            throw new InvalidDataException(
                "Backup decryption failed. The passphrase may be incorrect or the file is corrupted.", ex);
        }
        finally
        {
            // The derived key is zeroed whether decryption succeeds or throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// True when an exception (or inner exception) is a cryptographic failure, indicating a wrong passphrase.
    /// </summary>
    public static bool IsPassphraseDecryptFailure(Exception ex)
    {
        // Walks the whole InnerException chain, because DecryptBlob wraps the cryptographic error
        // in an InvalidDataException.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is CryptographicException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Verifies a staged database opens, passes integrity checks, has required tables, and reports a supported schema version.
    /// Throws when validation fails. Does not modify the production database.
    /// </summary>
    public static void ValidateStagingDatabase(string dbPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(dbPath);
        ValidateDatabaseCore(dbPath, includeIntegrityCheck: true);
    }

    /// <summary>
    /// Returns true when <paramref name="dbPath"/> exists, is non-empty, and passes restore validation.
    /// Safe for quarantined files; never throws — returns false on failure.
    /// </summary>
    public static bool IsValidLiveDatabase(string dbPath)
    {
        // A missing path returns false before any file is opened.
        if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
        {
            return false;
        }

        try
        {
            // A zero-length file is rejected here instead of being opened as a database.
            if (new FileInfo(dbPath).Length == 0)
            {
                return false;
            }

            ValidateDatabaseCore(dbPath, includeIntegrityCheck: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists PantryDesk backup objects in the configured bucket, newest first. Empty if no backups exist.
    /// </summary>
    public async Task<IReadOnlyList<BackupEntry>> ListB2BackupsAsync(B2BackupConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        using var client = B2BackupService.CreateClient(config);
        var keys = await B2BackupService.ListBackupKeysAsync(client, config.BucketName).ConfigureAwait(false);
        var entries = new List<BackupEntry>(keys.Count);
        foreach (var key in keys)
        {
            // Keys whose timestamp cannot be parsed are left out of the list entirely.
            if (B2BackupService.TryParseTimestamp(key, out var timestamp))
            {
                entries.Add(new BackupEntry(key, timestamp));
            }
        }

        // Comparing b to a sorts newest first. Timestamps 09:00, 11:00 and 10:00 come out as
        // 11:00, 10:00, 09:00.
        entries.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        return entries;
    }

    /// <summary>Downloads an encrypted backup blob from B2 without decrypting or modifying local state.</summary>
    public async Task<DownloadedBackup> DownloadEncryptedBlobAsync(
        BackupEntry entry,
        B2BackupConfig config,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(config);

        using var client = B2BackupService.CreateClient(config);
        var request = new GetObjectRequest
        {
            BucketName = config.BucketName,
            Key = entry.FileName,
        };

        using var response = await client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
        // Oversized objects are rejected from the header before any of the body is read.
        if (response.Headers.ContentLength > MaxEncryptedBackupBytes)
        {
            throw new InvalidDataException("Backup file is too large to restore.");
        }

        using var buffer = new MemoryStream();
        await response.ResponseStream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        // The actual buffered length is checked again, so a body that is shorter than the header
        // claims, or has no useful header, is still bounded.
        ValidateEncryptedBackupBlobSize(buffer.Length);

        // Both metadata values may come back null when the object does not carry them.
        var creatorMachineId = TryGetObjectMetadata(response.Metadata, "backup-machine-id");
        var backupTimestamp = TryGetObjectMetadata(response.Metadata, "backup-timestamp");
        return new DownloadedBackup(buffer.ToArray(), creatorMachineId, backupTimestamp);
    }

    /// <summary>
    /// Streams an encrypted backup to disk without buffering the full blob in memory; surfaces progress 0–100 when content length is known.
    /// </summary>
    public async Task<DownloadedBlobMetadata> DownloadEncryptedBlobToFileAsync(
        BackupEntry entry,
        B2BackupConfig config,
        string destinationPath,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);

        using var client = B2BackupService.CreateClient(config);
        var request = new GetObjectRequest
        {
            BucketName = config.BucketName,
            Key = entry.FileName,
        };

        using var response = await client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.Headers.ContentLength > MaxEncryptedBackupBytes)
        {
            throw new InvalidDataException("Backup file is too large to restore.");
        }

        // Progress is reported only when the header gives a positive length. This also avoids
        // dividing by zero below.
        var expectedLength = response.Headers.ContentLength;
        await using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = await response.ResponseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                totalRead += read;
                if (expectedLength > 0 && progress is not null)
                {
                    // For example, 40 MiB read out of 80 MiB gives 50. The clamp holds the value
                    // at 100 if more bytes arrive than the header stated.
                    var percent = (int)Math.Clamp(totalRead * 100 / expectedLength, 0, 100);
                    progress(percent);
                }
            }

            // The byte count actually written is checked once the stream ends. If this throws, the
            // file stream is still disposed when the using block exits.
            ValidateEncryptedBackupBlobSize(totalRead);
        }

        var metadata = new DownloadedBlobMetadata(
            TryGetObjectMetadata(response.Metadata, "backup-machine-id"),
            TryGetObjectMetadata(response.Metadata, "backup-timestamp"));
        return metadata;
    }

    private static string? TryGetObjectMetadata(MetadataCollection metadata, string key)
    {
        // An empty metadata value is normalized to null, the same as a missing one.
        var value = metadata[key];
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Reads an encrypted backup blob from a local filesystem path (must end with <c>.enc</c>).
    /// </summary>
    public async Task<byte[]> ReadEncryptedBlobFromLocalAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Backup file not found.", filePath);
        }

        // Checks the extension and the on-disk size before any bytes are loaded, so an oversized
        // file is never read into memory.
        ValidateEncryptedBackupFile(filePath);

        var blob = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        // The length actually read is checked again, because the file may not match the size
        // FileInfo reported.
        ValidateEncryptedBackupBlobSize(blob.Length);
        return blob;
    }

    private static void ValidateDatabaseCore(string dbPath, bool includeIntegrityCheck)
    {
        try
        {
            // Read-only mode keeps validation from writing to the staged file. With pooling off,
            // no pooled connection keeps the file open after disposal.
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            if (includeIntegrityCheck)
            {
                using var integrityCheck = new SqliteCommand("PRAGMA integrity_check", connection);
                // integrity_check returns a single "ok" row when the file is sound; otherwise the
                // first row is an error description, and that text goes into the message.
                var integrityResult = integrityCheck.ExecuteScalar()?.ToString();
                if (!string.Equals(integrityResult, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Integrity check failed: {integrityResult ?? "(no result)"}.");
                }
            }

            foreach (var tableName in RequiredRestoreTables)
            {
                using var tableCheck = new SqliteCommand(
                    """
                    SELECT 1 FROM sqlite_master
                    WHERE type = 'table' AND name = @name
                    LIMIT 1
                    """,
                    connection);
                tableCheck.Parameters.AddWithValue("@name", tableName);

                // ExecuteScalar returns null when sqlite_master has no row for the table name.
                if (tableCheck.ExecuteScalar() is null)
                {
                    throw new InvalidOperationException("Required table missing.");
                }
            }

            using var schemaCommand = new SqliteCommand(
                "SELECT value FROM config WHERE key = 'schema_version' LIMIT 1",
                connection);
            // A missing row or a NULL value gives null here, and the check below treats that as
            // unsupported.
            var schemaVersionText = schemaCommand.ExecuteScalar()?.ToString();
            // Only the minimum supported schema version or newer is accepted; non-numeric or
            // missing values fail too.
            if (schemaVersionText is null
                || !int.TryParse(schemaVersionText, out var schemaVersion)
                || schemaVersion < DatabaseMigrator.MinimumSupportedSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Schema version {schemaVersionText ?? "(missing)"} is not supported.");
            }
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidDataException(
                "Restored database file failed validation; the backup may be corrupted.", ex);
        }
    }

    private static void ValidateEncryptedBackupFile(string filePath)
    {
        // The extension check ignores case, so ".ENC" is accepted too.
        if (!filePath.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Backup file must be a PantryDesk encrypted backup (.enc).");
        }

        ValidateEncryptedBackupBlobSize(new FileInfo(filePath).Length);
    }

    private static void ValidateEncryptedBackupBlobSize(long size)
    {
        // Both bounds are inclusive: 44 bytes and exactly 524,288,000 bytes both pass.
        if (size < MinimumBlobLength)
        {
            throw new InvalidDataException("Backup blob is too short to be a valid encrypted backup.");
        }

        if (size > MaxEncryptedBackupBytes)
        {
            throw new InvalidDataException("Backup file is too large to restore.");
        }
    }
}
