/*
 * Gate for cloud administrator validation. While Enabled is false (the default) ValidateAdminAsync
 * approves any credentials and leaves the decision to local checks. While it is true, the method
 * always rejects with a not-connected message.
 */
using System;
using System.Threading.Tasks;

namespace LanCollab.Desktop.Services
{
    public static class CloudAuthService
    {
        /// <summary>是否启用云端验证（未来接入后容器会自动连接到此服务进行账号管理）</summary>
        public static bool Enabled { get; set; } = false;

        /// <summary>预写好的云端验证接口。
        /// 关闭时直接放行；开启时当前返回"服务尚未接入"。
        /// </summary>
        public static async Task<(bool success, string? error)> ValidateAdminAsync(string account, string password)
        {
            if (!Enabled) return (true, null); // 未接入时直接放行（使用本地密码验证）
            // Completes synchronously; nothing is awaited in practice.
            await Task.CompletedTask;
            return (false, "云端验证服务尚未接入，请联系系统管理员");
        }
    }
}
