/*
 * Defines the login request shape and salted SHA-256 password hashing.
 */
using System.Security.Cryptography;
using System.Text;
namespace NORVALOR.Shared
{
    public class AuthLoginRequest
    {
        public string Account { get; set; } = "";
        public string Password { get; set; } = "";
    }

    public static class PasswordHasher
    {
        public static string Hash(string password, string salt)
        {
            using var sha = SHA256.Create();
            // Hashes the UTF-8 bytes of salt, "::" and password into 64 lowercase hex characters.
            // Salts are the first 12 hex characters of a new GUID.
            var data = Encoding.UTF8.GetBytes(salt + "::" + password);
            return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
        }

        public static string GenerateSalt() => Guid.NewGuid().ToString("N")[..12];
    }
}
