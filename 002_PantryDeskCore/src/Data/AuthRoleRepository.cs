using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using PantryDeskCore.Security;

namespace PantryDeskCore.Data;

/// <summary>
/// Sign-in passwords of the Entry, Admin and Deck roles (auth_roles table). A password is stored
/// as a PBKDF2-SHA256 hash of its UTF-8 bytes with a random 16-byte salt; password_hash and salt
/// hold the 32-byte hash and the salt as Base64 text. Role names are compared case-sensitively.
/// </summary>
public static class AuthRoleRepository
{
    private static readonly string[] RequiredRoles = { "Entry", "Admin", "Deck" };

    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    /// <summary>
    /// Sets a role's password during first-run setup or repair, creating the role row if needed.
    /// No sign-in is required.
    /// </summary>
    public static void SetRolePasswordForProvisioning(SqliteConnection connection, string roleName, string password)
    {
        Upsert(connection, roleName, password);
    }

    /// <summary>
    /// Sets a role's password from the admin security screen. Only an Admin session may do this.
    /// </summary>
    public static void ChangeRolePasswordAsAdmin(SqliteConnection connection, string roleName, string newPassword)
    {
        PermissionChecker.RequireAdmin();
        Upsert(connection, roleName, newPassword);
    }

    /// <summary>
    /// True when the Entry, Admin and Deck roles all have a stored password.
    /// </summary>
    public static bool HasAllRoles(SqliteConnection connection)
    {
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT COUNT(*) FROM auth_roles
        WHERE role_name IN (@entry, @admin, @deck)", connection);
            command.Parameters.AddWithValue("@entry", RequiredRoles[0]);
            command.Parameters.AddWithValue("@admin", RequiredRoles[1]);
            command.Parameters.AddWithValue("@deck", RequiredRoles[2]);

            return Convert.ToInt32(command.ExecuteScalar()) == RequiredRoles.Length;
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    /// <summary>
    /// True when <paramref name="password"/> matches the stored password of the role. An unknown
    /// role gives false.
    /// </summary>
    public static bool VerifyPassword(SqliteConnection connection, string roleName, string password)
    {
        string storedHash;
        string storedSalt;

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        SELECT password_hash, salt FROM auth_roles WHERE role_name = @role_name", connection);
            command.Parameters.AddWithValue("@role_name", roleName);

            using var reader = command.ExecuteReader();
            if (!reader.Read())
                return false;

            storedHash = reader.GetString(0);
            storedSalt = reader.GetString(1);
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }

        var expected = Convert.FromBase64String(storedHash);
        var actual = HashPassword(password, Convert.FromBase64String(storedSalt));
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static void Upsert(SqliteConnection connection, string roleName, string password)
    {
        // Each write gets a fresh salt, so the same password never stores the same hash twice.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = HashPassword(password, salt);
        var updatedAtStr = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();

        try
        {
            using var command = new SqliteCommand(@"
        INSERT INTO auth_roles (role_name, password_hash, salt, updated_at)
        VALUES (@role_name, @password_hash, @salt, @updated_at)
        ON CONFLICT(role_name) DO UPDATE SET
            password_hash = @password_hash,
            salt = @salt,
            updated_at = @updated_at", connection);
            command.Parameters.AddWithValue("@role_name", roleName);
            command.Parameters.AddWithValue("@password_hash", Convert.ToBase64String(hash));
            command.Parameters.AddWithValue("@salt", Convert.ToBase64String(salt));
            command.Parameters.AddWithValue("@updated_at", updatedAtStr);
            command.ExecuteNonQuery();
        }
        finally
        {
            if (!wasOpen)
                connection.Close();
        }
    }

    private static byte[] HashPassword(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            HashSize);
    }
}
