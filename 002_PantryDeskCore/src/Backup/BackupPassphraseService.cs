using System;
using System.Security.Cryptography;
using System.Text;

namespace PantryDeskCore.Backup;

/// <summary>
/// In-memory backup passphrase service. Holds the backup key only for the current application session.
/// The admin password is used as the backup passphrase after sign-in; the raw secret is cleared from
/// memory when the session ends or <see cref="Clear"/> is called.
/// </summary>
public sealed class BackupPassphraseService
{
    /// <summary>PBKDF2 iteration count. Increase only if derivation after login feels too slow on target hardware.</summary>
    public const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Random salt length for PBKDF2; matches the 16-byte salt prefix that BackupRestoreService
    /// reads from every blob.
    /// </summary>
    public const int SaltLengthBytes = 16;

    /// <summary>AES-256 key length in bytes (256 bits).</summary>
    public const int KeyLengthBytes = 32;

    /// <summary>
    /// The raw passphrase is kept alongside the key because encrypting or decrypting a blob
    /// re-derives a key from each blob's own salt.
    /// </summary>
    private string? _passphrase;
    private byte[]? _sessionKey;
    private byte[]? _sessionSalt;
    private bool _decryptValidatedForBackup;

    /// <summary>True when an application session has a backup key ready for encrypt/decrypt.</summary>
    public bool IsUnlocked => _sessionKey is not null;

    /// <summary>True after the selected encrypted backup blob was decrypted successfully during this session.</summary>
    public bool IsDecryptValidatedForBackup => _decryptValidatedForBackup;

    /// <summary>Unlock for this session with the backup passphrase (typically the admin password).</summary>
    public void Unlock(string passphrase)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        // Wipe any previous key and salt first so re-unlocking never leaves an older key in
        // memory, and resets the decrypt-validated flag.
        Clear();
        _passphrase = passphrase;
        // A fresh salt per session means the session key differs across runs even for the same
        // passphrase.
        _sessionSalt = GenerateSalt();
        _sessionKey = DeriveKey(passphrase, _sessionSalt);
    }

    /// <summary>Returns the in-memory backup passphrase while unlocked, or null otherwise.</summary>
    public string? GetPassphrase() => _passphrase;

    /// <summary>Marks the selected encrypted backup blob as fully decrypted with the current backup key.</summary>
    public void MarkDecryptValidatedForBackup() => _decryptValidatedForBackup = true;

    /// <summary>
    /// Uses a cryptographic RNG; salts must be unpredictable and never reused across backups.
    /// </summary>
    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltLengthBytes);

    /// <summary>
    /// Derive a 32-byte AES key from a passphrase and salt using PBKDF2-SHA256.
    /// The same salt must be used when encrypting and decrypting.
    /// </summary>
    public static byte[] DeriveKey(string passphrase, byte[] salt)
    {
        ArgumentException.ThrowIfNullOrEmpty(passphrase);
        ArgumentNullException.ThrowIfNull(salt);

        // UTF-8 bytes are the PBKDF2 input, so the same passphrase always yields the same key for
        // a given salt on any machine.
        var passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                passphraseBytes,
                salt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeyLengthBytes);
        }
        finally
        {
            // The byte copy of the passphrase is zeroed even when derivation throws; the managed
            // string itself cannot be wiped.
            CryptographicOperations.ZeroMemory(passphraseBytes);
        }
    }

    /// <summary>Clears passphrase, session key, and session salt from memory.</summary>
    public void Clear()
    {
        if (_sessionKey is not null)
        {
            // Zero before dropping the reference so the key bytes do not linger in the heap until
            // collection.
            CryptographicOperations.ZeroMemory(_sessionKey);
            _sessionKey = null;
        }

        if (_sessionSalt is not null)
        {
            CryptographicOperations.ZeroMemory(_sessionSalt);
            _sessionSalt = null;
        }

        _passphrase = null;
        // A new or cleared session must re-validate a backup before it counts as backup-ready.
        _decryptValidatedForBackup = false;
    }
}
