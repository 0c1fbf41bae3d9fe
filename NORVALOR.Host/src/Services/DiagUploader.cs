/*
 * Uploads a diagnostic zip, with a description and machine details, to the configured site base
 * address and turns the result into an (Ok, Message) pair ready to show. A missing site address or
 * zip file returns a failure message instead of throwing. The blocking SiteClient call runs on a
 * thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NORVALOR.Shared;

namespace NORVALOR.Host.Services
{
    /// <summary>
    /// 把「运行日志 → 上传日志」导出的诊断包连同问题描述上传到官网（授权中心同一基址）。
    /// </summary>
    public static class DiagUploader
    {
        public static async Task<(bool Ok, string Message)> UploadAsync(string zipPath, string description, int onlineCount)
        {
            var site = HostLicense.SiteBase;
            if (string.IsNullOrWhiteSpace(site))
                return (false, "未配置官网地址（「官网授权」页的授权中心地址），无法上传诊断日志");
            if (!File.Exists(zipPath))
                return (false, "诊断包不存在：" + zipPath);

            var st = ActivationStore.State;
            var fields = new Dictionary<string, string>
            {
                ["app"] = "host",
                ["description"] = description ?? "",
                ["onlineCount"] = onlineCount.ToString(),
                ["account"] = st.Account,
                ["machineId"] = ActivationStore.GetMachineId(),
                ["machineName"] = Environment.MachineName,
            };
            var reply = await Task.Run(() => SiteClient.DiagUpload(site, zipPath, fields));
            // A null reply means no connection was made. A failed reply without a message falls
            // back to its error code, and a successful reply without a message uses a default
            // thank-you text.
            if (reply == null)
                return (false, "无法连接官网，请检查网络或授权中心地址");
            if (!reply.Ok)
                return (false, string.IsNullOrWhiteSpace(reply.Message) ? $"上传失败（错误码 {reply.Code}）" : reply.Message!);
            return (true, string.IsNullOrWhiteSpace(reply.Message) ? "诊断日志已上传，感谢反馈" : reply.Message!);
        }
    }
}
