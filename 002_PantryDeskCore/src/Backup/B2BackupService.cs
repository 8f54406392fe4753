/*
 * Takes a consistent SQLite snapshot of the live database, encrypts it with AES-GCM under a key
 * derived from a passphrase, uploads it to an S3-compatible bucket and checks the stored size
 * against the uploaded length. Backup object names are built from FileNamePrefix, a local
 * timestamp in TimestampFormat and FileNameSuffix. TryParseTimestamp reverses that naming, and
 * GetLastBackupTimeAsync uses it to find the newest backup. EncryptFileAsync reads the file that
 * TakeSnapshotAsync writes. VerifyUploadAsync expects the byte length of the blob passed to
 * UploadAsync. CreateClient and ListBackupKeysAsync are shared with B2RetentionService, so
 * demo-mode blocking and key filtering apply to both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Data;
using PantryDeskCore.Infrastructure;

namespace PantryDeskCore.Backup {
    public sealed class B2BackupService {
        public const string FileNamePrefix = "pantrydesk-";
        public const string FileNameSuffix = ".enc";
        public const string MetadataBackupMachineId = "backup-machine-id";
        public const string MetadataBackupTimestamp = "backup-timestamp";
        /// <summary>
        /// Gives a fixed width of 15 characters, so a well-formed name is 11 + 15 + 4 = 30
        /// characters and ordinal order of names matches timestamp order.
        /// </summary>
        public const string TimestampFormat = "yyyyMMddTHHmmss";
        /// <summary>
        /// The nonce and tag sizes fix the blob layout: every encrypted blob is salt length + 12 +
        /// plaintext length + 16 bytes.
        /// </summary>
        private const int NonceLengthBytes = 12;
        private const int TagLengthBytes = 16;
        public const int DefaultRetentionCount = 10;

        /// <summary>
        /// Copies the live database to <paramref name="destPath"/> using the SQLite online
        /// backup API, releases file locks on the copy and restricts its permissions.
        /// </summary>
        public Task TakeSnapshotAsync(string destPath) {
            ArgumentException.ThrowIfNullOrEmpty(destPath);

            // Both connections are disposed only when the method returns, after the lock release
            // and permission steps below.
            using var src = DatabaseManager.GetConnection();
            src.Open();

            // Pooling=False keeps the destination handle out of the connection pool.
            using var dest = new SqliteConnection($"Data Source={destPath};Pooling=False");
            dest.Open();
            // The backup API reads consistent committed pages from the source connection.
            src.BackupDatabase(dest);

            // Release pooled handles and sidecar files so callers can read and delete the snapshot.
            ReleaseSnapshotFileLocks(destPath);

            // Restrict the snapshot file to the current user.
            SecureSnapshotPathProvider.RestrictFilePermissions(destPath);

            // All work runs synchronously on the caller's thread, and the task is already complete
            // when returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the whole file into memory, so peak memory is roughly twice the snapshot size plus
        /// the salt, nonce and tag overhead.
        /// </summary>
        public async Task<byte[]> EncryptFileAsync(string sourcePath, string passphrase) {
            ArgumentException.ThrowIfNullOrEmpty(sourcePath);
            ArgumentException.ThrowIfNullOrEmpty(passphrase);

            byte[] plaintext = await File.ReadAllBytesAsync(sourcePath).ConfigureAwait(false);
            return EncryptBytes(plaintext, passphrase);
        }

        /// <summary>
        /// Stores the blob under the key fileName. Exceptions from the client, including the
        /// demo-mode refusal in CreateClient, reach the caller unchanged.
        /// </summary>
        public async Task UploadAsync(
            byte[] blob,
            string fileName,
            B2BackupConfig config,
            string? backupMachineId = null,
            string? backupTimestampUtcIso = null) {
            ArgumentNullException.ThrowIfNull(blob);
            ArgumentException.ThrowIfNullOrEmpty(fileName);
            ArgumentNullException.ThrowIfNull(config);

            using var client = CreateClient(config);
            using var stream = new MemoryStream(blob, writable: false);
            var request = new PutObjectRequest {
                BucketName = config.BucketName,
                Key = fileName,
                InputStream = stream,
                ContentType = "application/octet-stream"
            };

            // Metadata is written only as a pair: if either value is null or empty, neither entry
            // is attached.
            if (!string.IsNullOrEmpty(backupMachineId) && !string.IsNullOrEmpty(backupTimestampUtcIso)) {
                request.Metadata[MetadataBackupMachineId] = backupMachineId;
                request.Metadata[MetadataBackupTimestamp] = backupTimestampUtcIso;
            }

            await client.PutObjectAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Any failure yields null, including a missing object, bad credentials or the demo-mode
        /// exception, because CreateClient runs inside the try. Null also means that neither
        /// metadata entry was present.
        /// </summary>
        public static async Task<BackupObjectMetadata?> TryGetBackupObjectMetadataAsync(
            B2BackupConfig config,
            string fileName) {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentException.ThrowIfNullOrEmpty(fileName);

            try {
                using var client = CreateClient(config);
                var response = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
                    BucketName = config.BucketName,
                    Key = fileName
                }).ConfigureAwait(false);

                string? machineId = TryGetObjectMetadata(response.Metadata, MetadataBackupMachineId);
                string? timestamp = TryGetObjectMetadata(response.Metadata, MetadataBackupTimestamp);
                if (string.IsNullOrEmpty(machineId) && string.IsNullOrEmpty(timestamp)) {
                    return null;
                }

                // If only one entry is present, the record holds null for the other.
                return new BackupObjectMetadata(machineId, timestamp);
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Normalises an empty string to null so that callers only need to test for null.
        /// </summary>
        private static string? TryGetObjectMetadata(MetadataCollection metadata, string key) {
            string? value = metadata[key];
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Issues a metadata request for the object and compares its reported content length with
        /// uploadedSize. A 1000-byte blob reported as 998 bytes throws B2TransientException.
        /// </summary>
        public async Task VerifyUploadAsync(string fileName, long uploadedSize, B2BackupConfig config) {
            ArgumentException.ThrowIfNullOrEmpty(fileName);
            ArgumentNullException.ThrowIfNull(config);

            // CreateClient sits outside the try, so the demo-mode InvalidOperationException
            // propagates without being converted.
            using var client = CreateClient(config);
            try {
                var response = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
                    BucketName = config.BucketName,
                    Key = fileName
                }).ConfigureAwait(false);

                if (response.Headers.ContentLength != uploadedSize) {
                    throw new B2TransientException(
                        $"Upload verification failed: expected {uploadedSize} bytes, got {response.Headers.ContentLength}.");
                }
            }
            catch (B2TransientException) {
                // Rethrows the size-mismatch exception as it is, so the general handler below does
                // not wrap it a second time.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) {
                // Cancellation is excluded, so it reaches the caller as an
                // OperationCanceledException. Every other failure is converted by the classifier.
                throw B2BackupErrorClassifier.ToTransient(ex);
            }
        }

        /// <summary>
        /// Returns null when the bucket holds no matching keys or none of them parse. Listing
        /// errors propagate.
        /// </summary>
        public async Task<DateTimeOffset?> GetLastBackupTimeAsync(B2BackupConfig config) {
            ArgumentNullException.ThrowIfNull(config);

            using var client = CreateClient(config);
            var keys = await ListBackupKeysAsync(client, config.BucketName).ConfigureAwait(false);
            if (keys.Count == 0) return null;

            // An ordinal sort puts the newest well-formed name last, because the timestamp has a
            // fixed width. The loop walks backwards past keys that do not parse.
            keys.Sort(StringComparer.Ordinal);
            for (int i = keys.Count - 1; i >= 0; i--) {
                if (TryParseTimestamp(keys[i], out DateTimeOffset timestamp))
                    return timestamp;
            }

            return null;
        }

        /// <summary>
        /// Extracts the timestamp between prefix and suffix. For a 30-character name, the substring
        /// starts at index 11 and is 30 − 11 − 4 = 15 characters long.
        /// </summary>
        public static bool TryParseTimestamp(string fileName, out DateTimeOffset timestamp) {
            timestamp = default;

            if (string.IsNullOrEmpty(fileName)) return false;

            // The prefix ends with '-' and the suffix starts with '.', so they cannot overlap. The
            // substring length below is therefore never negative, and "pantrydesk-.enc" yields an
            // empty part that fails parsing.
            if (!fileName.StartsWith(FileNamePrefix, StringComparison.Ordinal) ||
                !fileName.EndsWith(FileNameSuffix, StringComparison.Ordinal)) {
                return false;
            }

            string timestampPart = fileName.Substring(
                FileNamePrefix.Length,
                fileName.Length - FileNamePrefix.Length - FileNameSuffix.Length);

            // With DateTimeStyles.None the parsed value has an unspecified kind, and the next step
            // treats it as the machine's local time.
            if (!DateTime.TryParseExact(
                    timestampPart,
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime localDateTime)) {
                return false;
            }

            // Store as local time with its UTC offset so callers can render in
            // either TimeZoneInfo.Local (ToLocalTime()) or a persisted user timezone
            // (ToOffset(preferredZone.GetUtcOffset(timestamp))) without data loss.
            timestamp = new DateTimeOffset(
                localDateTime,
                TimeZoneInfo.Local.GetUtcOffset(localDateTime));

            return true;
        }

        /// <summary>
        /// Refuses to build any client in demo mode, which blocks every upload, listing and
        /// deletion in both services. The caller owns and disposes the returned client.
        /// </summary>
        internal static AmazonS3Client CreateClient(B2BackupConfig config) {
            if (Configuration.AppConfig.IsDemoMode)
                throw new InvalidOperationException("B2 cloud backup is disabled in Demo Mode.");
            var credentials = new BasicAWSCredentials(config.AccessKeyId, config.SecretAccessKey);
            // ForcePathStyle puts the bucket name in the URL path instead of the host name of
            // EndpointUrl.
            var s3Config = new AmazonS3Config {
                ServiceURL = config.EndpointUrl,
                ForcePathStyle = true
            };
            return new AmazonS3Client(credentials, s3Config);
        }

        /// <summary>
        /// Collects every key that starts with FileNamePrefix and ends with FileNameSuffix, across
        /// all pages of the listing. Keys with either part missing are skipped.
        /// </summary>
        internal static async Task<List<string>> ListBackupKeysAsync(IAmazonS3 client, string bucketName) {
            var keys = new List<string>();
            string? continuationToken = null;

            do {
                var request = new ListObjectsV2Request {
                    BucketName = bucketName,
                    ContinuationToken = continuationToken,
                    Prefix = FileNamePrefix
                };

                var response = await client.ListObjectsV2Async(request).ConfigureAwait(false);
                if (response.S3Objects is not null) {
                    foreach (var obj in response.S3Objects) {
                        if (string.IsNullOrEmpty(obj.Key)) continue;
                        if (!obj.Key.EndsWith(FileNameSuffix, StringComparison.Ordinal)) continue;
                        keys.Add(obj.Key);
                    }
                }

                // A null IsTruncated, or a truncated page without a next token, ends the loop, so
                // a page with no continuation cannot repeat forever.
                continuationToken = response.IsTruncated ?? false ? response.NextContinuationToken : null;
            } while (continuationToken is not null);

            return keys;
        }

        /// <summary>
        /// Clears the SqliteConnection pools and removes WAL/SHM sidecar files of a snapshot
        /// so the snapshot can be read for encryption and deleted afterwards.
        /// </summary>
        private static void ReleaseSnapshotFileLocks(string snapshotPath) {
            // Clears every SQLite pool in the process, not only those for the snapshot path.
            SqliteConnection.ClearAllPools();
            TryDeleteSidecarFile(snapshotPath + "-wal");
            TryDeleteSidecarFile(snapshotPath + "-shm");
        }

        private static void TryDeleteSnapshotFile(string snapshotPath) {
            try {
                if (!File.Exists(snapshotPath)) return;
                ReleaseSnapshotFileLocks(snapshotPath);
                File.Delete(snapshotPath);
            }
            catch { }
        }

        /// <summary>
        /// Ignores any deletion failure, so a sidecar file that stays locked is simply left in
        /// place.
        /// </summary>
        private static void TryDeleteSidecarFile(string path) {
            try {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// A fresh random salt and nonce on every call mean that the same plaintext and passphrase
        /// produce a different blob each time.
        /// </summary>
        internal static byte[] EncryptBytes(byte[] plaintext, string passphrase) {
            byte[] salt = BackupPassphraseService.GenerateSalt();
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceLengthBytes);
            byte[] key = BackupPassphraseService.DeriveKey(passphrase, salt);

            try {
                byte[] ciphertext = new byte[plaintext.Length];
                byte[] tag = new byte[TagLengthBytes];
                using (var aesGcm = new AesGcm(key, TagLengthBytes)) {
                    aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
                }

                // For a 1000-byte plaintext the output is salt length + 12 + 1000 + 16 bytes, laid
                // out in that order.
                var output = new byte[salt.Length + nonce.Length + ciphertext.Length + tag.Length];
                Buffer.BlockCopy(salt, 0, output, 0, salt.Length);
                Buffer.BlockCopy(nonce, 0, output, salt.Length, nonce.Length);
                Buffer.BlockCopy(ciphertext, 0, output, salt.Length + nonce.Length, ciphertext.Length);
                // Layout of the blob: [salt][nonce][ciphertext][tag].
                Buffer.BlockCopy(tag, 0, output, salt.Length + nonce.Length + ciphertext.Length, tag.Length);

                return output;
            }
            finally {
                // Clears the derived key even if encryption throws.
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
