/*
 * Manages user accounts in the Users table and the signed-in session. Passwords are stored either
 * as a legacy salted SHA-256 hex digest or as a PBKDF2 string carrying its own iteration count.
 * VerifyStoredPassword picks the check from the stored hash's prefix. Login and detailed
 * verification accept either form, and after a legacy match they rewrite the row to PBKDF2 on a
 * background task with its own connection. Each method opens a fresh connection from
 * DatabaseService and trims account names before lookup or storage, so " bob " and "bob" reach the
 * same row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LanCollab.Desktop.Services;

public class AuthService
{
    /// <summary>
    /// The one shared instance; its CurrentUser is the app-wide signed-in user, set by Login and
    /// cleared by Logout.
    /// </summary>
    public static AuthService Instance { get; } = new();

    public UserSession? CurrentUser { get; internal set; }

    private AuthService() { }

    // ---------------------------------------------------------------
    //  密码哈希（两种格式）
    //    旧：SHA256(salt::password)，hex
    //    新：pbkdf2$100000$<keyBase64>   （salt 单独存 Salt 列，Base64）
    // ---------------------------------------------------------------

    private const int Pbkdf2Iterations = 100_000;
    /// <summary>
    /// Random salt length in bytes; the Base64 of 16 bytes is a 24-character Salt column value.
    /// </summary>
    private const int Pbkdf2SaltBytes  = 16;
    /// <summary>
    /// Derived key length; 32 bytes becomes 44 Base64 characters in the stored hash.
    /// </summary>
    private const int Pbkdf2KeyBytes   = 32;
    /// <summary>
    /// Marks the new format; any stored hash not starting with it is treated as legacy SHA-256.
    /// </summary>
    private const string Pbkdf2Prefix  = "pbkdf2$";

    /// <summary>
    /// Legacy format: SHA-256 over the UTF-8 text salt + "::" + password, returned as 64 lowercase
    /// hex characters. Verification still uses it for rows not yet upgraded.
    /// </summary>
    public static string HashPassword(string password, string salt)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var input = Encoding.UTF8.GetBytes(salt + "::" + password);
        var hash = sha.ComputeHash(input);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Twelve hex characters taken from a new GUID, for use as a legacy-format salt.
    /// </summary>
    public static string GenerateSalt()
        => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The prefix check is ordinal and case-sensitive, so a hash starting "PBKDF2$" counts as
    /// legacy.
    /// </summary>
    private static bool IsStrongHash(string? hash)
        => !string.IsNullOrEmpty(hash) && hash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal);

    /// <summary>
    /// PBKDF2 with HMAC-SHA256, returning Pbkdf2KeyBytes bytes. The caller passes the iteration
    /// count, so stored hashes made with another count still verify.
    /// </summary>
    private static byte[] Pbkdf2Core(string password, byte[] salt, int iterations)
    {
        using var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, iterations,
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        return kdf.GetBytes(Pbkdf2KeyBytes);
    }

    /// <summary>
    /// Each call draws a fresh random salt, so the same password gives a different result each
    /// time. The hash text is the prefix, the iteration count, '$' and the Base64 key; the salt is
    /// returned separately as Base64 for the Salt column.
    /// </summary>
    public static (string hash, string salt) HashPasswordStrong(string password)
    {
        var saltBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(Pbkdf2SaltBytes);
        var keyBytes  = Pbkdf2Core(password, saltBytes, Pbkdf2Iterations);
        var hash = $"{Pbkdf2Prefix}{Pbkdf2Iterations}${Convert.ToBase64String(keyBytes)}";
        var salt = Convert.ToBase64String(saltBytes);
        return (hash, salt);
    }

    /// <summary>统一校验入口：新格式走 PBKDF2，旧格式走 SHA256。</summary>
    public static bool VerifyStoredPassword(string password, string? storedHash, string? storedSalt)
    {
        // A missing stored hash never verifies, whatever the format.
        if (string.IsNullOrEmpty(storedHash)) return false;

        // Legacy digests compare case-insensitively, so an upper-case stored digest still matches;
        // a null salt is hashed as empty.
        if (!IsStrongHash(storedHash))
            return string.Equals(storedHash, HashPassword(password, storedSalt ?? ""), StringComparison.OrdinalIgnoreCase);

        // Example: "pbkdf2$100000$<key>" splits into three parts, the middle one being the
        // iteration count. Base64 contains no '$', so any other part count means the hash is
        // malformed.
        var parts = storedHash.Split('$');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[1], out var iterations)) return false;

        byte[] saltBytes;
        byte[] storedKey;
        // Bad Base64 in either the Salt column or the key part gives a failed check rather than an
        // exception.
        try
        {
            saltBytes = Convert.FromBase64String(storedSalt ?? "");
            storedKey = Convert.FromBase64String(parts[2]);
        }
        catch { return false; }

        var computed = Pbkdf2Core(password, saltBytes, iterations);
        // Compares without stopping at the first differing byte; keys of different lengths do not
        // match.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(computed, storedKey);
    }

    /// <summary>登录成功后把旧 SHA256 升级为 PBKDF2；出错静默忽略。</summary>
    private void UpgradePasswordHash(string account, string password)
    {
        // Runs off the login path on its own connection. If it fails, the legacy hash stays in
        // place and still verifies next time.
        try
        {
            var (newHash, newSalt) = HashPasswordStrong(password);
            using var conn = DatabaseService.Instance.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE Users SET PasswordHash = @hash, Salt = @salt WHERE Account = @a";
            cmd.Parameters.AddWithValue("@hash", newHash);
            cmd.Parameters.AddWithValue("@salt", newSalt);
            cmd.Parameters.AddWithValue("@a", account);
            cmd.ExecuteNonQuery();
        }
        catch { /* 升级失败继续用旧格式 */ }
    }

    public bool HasUser()
    {
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Users";
        // True once any user row exists, whatever its role.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    public List<UserSession> GetAllUsers()
    {
        var list = new List<UserSession>();
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        // CreatedAt is stored as "yyyy-MM-dd HH:mm:ss" text, so ordering by it lists the oldest
        // user first.
        cmd.CommandText = "SELECT Id, Name, Account, Role FROM Users ORDER BY CreatedAt";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new UserSession
            {
                Id = reader.GetString(0), Name = reader.GetString(1),
                Account = reader.GetString(2), Role = reader.GetString(3)
            });
        return list;
    }

    /// <summary>
    /// Returns each user's stored hash and salt in creation order, in the same field order
    /// ImportUser takes.
    /// </summary>
    public List<(string account, string name, string role, string pwdHash, string salt)> GetAllUsersWithSecrets()
    {
        var list = new List<(string, string, string, string, string)>();
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Name, Account, Role, PasswordHash, Salt FROM Users ORDER BY CreatedAt";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add((reader.GetString(1), reader.GetString(0), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return list;
    }

    /// <summary>
    /// Plain-password path: rejects blank input, hashes with PBKDF2, then defers to the overload
    /// below. Its default role differs from UserSession's default.
    /// </summary>
    public bool Register(string name, string account, string password, string role = "管理员")
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            return false;
        var (hash, salt) = HashPasswordStrong(password);
        return Register(account, hash, salt, role, name);
    }

    /// <summary>
    /// Takes an already-made hash and salt, so imported legacy or PBKDF2 values are stored as
    /// given.
    /// </summary>
    public bool Register(string account, string passwordHash, string salt, string role, string? name = null)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(passwordHash))
            return false;

        using var conn = DatabaseService.Instance.CreateConnection();

        using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM Users WHERE Account = @a";
        checkCmd.Parameters.AddWithValue("@a", account.Trim());
        // An existing account, compared after trimming, makes registration return false instead of
        // inserting.
        if (Convert.ToInt64(checkCmd.ExecuteScalar()) > 0) return false;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Users (Id, Name, Account, PasswordHash, Salt, Role, CreatedAt)
VALUES (@id, @name, @account, @hash, @salt, @role, @created)";
        cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
        // A blank name falls back to the trimmed account.
        cmd.Parameters.AddWithValue("@name", string.IsNullOrWhiteSpace(name) ? account.Trim() : name.Trim());
        cmd.Parameters.AddWithValue("@account", account.Trim());
        cmd.Parameters.AddWithValue("@hash", passwordHash);
        cmd.Parameters.AddWithValue("@salt", salt);
        cmd.Parameters.AddWithValue("@role", role);
        // Local time in a text form that sorts chronologically; GetAllUsers orders by it.
        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.ExecuteNonQuery();
        return true;
    }

    public bool AccountExists(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    public bool UpdateAccount(string oldAccount, string newAccount)
    {
        if (string.IsNullOrWhiteSpace(oldAccount) || string.IsNullOrWhiteSpace(newAccount)) return false;

        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Users SET Account = @new WHERE Account = @old";
        cmd.Parameters.AddWithValue("@new", newAccount.Trim());
        cmd.Parameters.AddWithValue("@old", oldAccount.Trim());
        // False when no row had the old account; a blank old or new name is refused earlier.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Stores the given hash and salt as they are; callers may supply either format.
    /// </summary>
    public bool UpdatePassword(string account, string passwordHash, string salt)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Users SET PasswordHash = @hash, Salt = @salt WHERE Account = @a";
        cmd.Parameters.AddWithValue("@hash", passwordHash);
        cmd.Parameters.AddWithValue("@salt", salt);
        cmd.Parameters.AddWithValue("@a", account.Trim());
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool UpdateRole(string account, string role)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Users SET Role = @role WHERE Account = @a";
        cmd.Parameters.AddWithValue("@role", role);
        cmd.Parameters.AddWithValue("@a", account.Trim());
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool DeleteUser(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return false;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        return cmd.ExecuteNonQuery() > 0;
    }

    public bool Login(string account, string password)
    {
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Account, PasswordHash, Salt, Role FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        using var reader = cmd.ExecuteReader();
        // An unknown account or a wrong password returns false and leaves CurrentUser and settings
        // unchanged.
        if (!reader.Read()) return false;

        var storedHash = reader.GetString(3);
        var storedSalt = reader.GetString(4);

        if (!VerifyStoredPassword(password, storedHash, storedSalt)) return false;

        // After a legacy match the password is known to be right, so it is rehashed into PBKDF2 in
        // the background while login continues.
        if (!IsStrongHash(storedHash))
        {
            System.Threading.Tasks.Task.Run(() => UpgradePasswordHash(account.Trim(), password));
        }

        CurrentUser = new UserSession
        {
            Id = reader.GetString(0), Name = reader.GetString(1),
            Account = reader.GetString(2), Role = reader.GetString(5),
        };

        // Every successful login writes the signed-in name and account to settings and saves them.
        SettingsService.Instance.DisplayName = CurrentUser.Name;
        SettingsService.Instance.Account = CurrentUser.Account;
        SettingsService.Instance.Save();

        return true;
    }

    public void Logout()
    {
        // Only clears the in-memory session; the settings written at login stay.
        CurrentUser = null;
    }

    public bool ChangePassword(string oldPassword, string newPassword)
    {
        // Needs a signed-in user and a non-blank new password; the row is found by the session's
        // Id, not by its account.
        if (CurrentUser == null || string.IsNullOrWhiteSpace(newPassword)) return false;

        using var conn = DatabaseService.Instance.CreateConnection();
        using var getCmd = conn.CreateCommand();
        getCmd.CommandText = "SELECT PasswordHash, Salt FROM Users WHERE Id = @id";
        getCmd.Parameters.AddWithValue("@id", CurrentUser.Id);
        using var reader = getCmd.ExecuteReader();
        if (!reader.Read()) return false;

        var storedHash = reader.GetString(0);
        var storedSalt = reader.GetString(1);
        if (!VerifyStoredPassword(oldPassword, storedHash, storedSalt)) return false;

        // The new password is always stored as PBKDF2, whatever format the old one used.
        var (newHash, newSalt) = HashPasswordStrong(newPassword);
        using var updateCmd = conn.CreateCommand();
        updateCmd.CommandText = "UPDATE Users SET PasswordHash = @hash, Salt = @salt WHERE Id = @id";
        updateCmd.Parameters.AddWithValue("@hash", newHash);
        updateCmd.Parameters.AddWithValue("@salt", newSalt);
        updateCmd.Parameters.AddWithValue("@id", CurrentUser.Id);
        updateCmd.ExecuteNonQuery();
        return true;
    }

    public bool VerifyOnly(string account, string password)
    {
        // Checks a password without touching CurrentUser, settings or the stored hash.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password)) return false;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PasswordHash, Salt FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return false;
        var hash = reader.GetString(0);
        var salt = reader.GetString(1);
        return VerifyStoredPassword(password, hash, salt);
    }

    public (bool Ok, string? Error) VerifyOnlyWithDetail(string account, string password)
    {
        // Same check as VerifyOnly, but it names the failure: blank input, unknown account or
        // wrong password. A legacy match is also upgraded here.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            return (false, "账号或密码为空");
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PasswordHash, Salt FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return (false, $"账号 '{account}' 不存在");

        var storedHash = reader.GetString(0);
        var storedSalt = reader.GetString(1);

        if (!VerifyStoredPassword(password, storedHash, storedSalt))
            return (false, "密码错误");

        if (!IsStrongHash(storedHash))
        {
            System.Threading.Tasks.Task.Run(() => UpgradePasswordHash(account.Trim(), password));
        }

        return (true, null);
    }

    /// <summary>账号的姓名、角色，以及人员表中同账号的电话与部门（没有则为空）。</summary>
    public (string Name, string Role, string Phone, string Dept)? GetUserInfo(string account)
    {
        if (string.IsNullOrWhiteSpace(account)) return null;
        using var conn = DatabaseService.Instance.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Name, Role, PasswordHash, Salt FROM Users WHERE Account = @a";
        cmd.Parameters.AddWithValue("@a", account.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        // 电话与部门在人员表里（同一账号）
        using var peopleCmd = conn.CreateCommand();
        // People rows are matched on the same trimmed account. COALESCE turns a null phone or
        // department into an empty string, and a missing People row gives empty strings too.
        peopleCmd.CommandText = "SELECT COALESCE(Phone, ''), COALESCE(Department, '') FROM People WHERE Account = @a LIMIT 1";
        peopleCmd.Parameters.AddWithValue("@a", account.Trim());
        using var person = peopleCmd.ExecuteReader();
        return person.Read()
            ? (reader.GetString(0), reader.GetString(1), person.GetString(0), person.GetString(1))
            : (reader.GetString(0), reader.GetString(1), "", "");
    }

    /// <summary>
    /// Upserts by account. An existing row has its name, role, hash and salt replaced. Otherwise
    /// Register inserts it, trimming the name and falling back to the account when the name is
    /// blank.
    /// </summary>
    public bool ImportUser(string account, string name, string role, string passwordHash, string salt)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(passwordHash)) return false;

        using var conn = DatabaseService.Instance.CreateConnection();
        using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM Users WHERE Account = @a";
        checkCmd.Parameters.AddWithValue("@a", account.Trim());
        if (Convert.ToInt64(checkCmd.ExecuteScalar()) > 0)
        {
            using var updCmd = conn.CreateCommand();
            updCmd.CommandText = @"UPDATE Users SET Name = @n, Role = @r, PasswordHash = @h, Salt = @s WHERE Account = @a";
            updCmd.Parameters.AddWithValue("@n", name);
            updCmd.Parameters.AddWithValue("@r", role);
            updCmd.Parameters.AddWithValue("@h", passwordHash);
            updCmd.Parameters.AddWithValue("@s", salt);
            updCmd.Parameters.AddWithValue("@a", account.Trim());
            return updCmd.ExecuteNonQuery() > 0;
        }
        else
        {
            return Register(account, passwordHash, salt, role, name);
        }
    }
}

/// <summary>
/// In-memory data for a signed-in user. Role starts as a non-empty default that differs from
/// Register's default role.
/// </summary>
public class UserSession
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Account { get; set; } = "";
    public string Role { get; set; } = "成员";
    public string Password { get; set; } = "";
}
