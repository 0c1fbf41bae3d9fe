/*
 * Holds one host account record with display name, login, password and role, each defaulting to an
 * empty string rather than null.
 */
namespace NORVALOR.Host.Services
{
    /// <summary>hostdb.json 中的主机账号（旧版明文密码，启动时迁移到 AuthService）。</summary>
    public class AccountEntry
    {
        public string Name { get; set; } = "";
        public string Account { get; set; } = "";
        public string Password { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
