/*
 * Holds one shared folder's path, display name, password salt and hash, and is matched by its
 * path.
 */
namespace NORVALOR.Shared
{
    /// <summary>
    /// 共享目录（磁盘）配置：显示名与访问密码（AuthService.HashPasswordStrong 的哈希与盐；旧的 PasswordHasher.Hash(pwd, Salt) 仍可校验），按目录路径查找。
    /// </summary>
    public class SharedDiskConfig
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Salt { get; set; } = "";
        public string PasswordHash { get; set; } = "";
    }
}
