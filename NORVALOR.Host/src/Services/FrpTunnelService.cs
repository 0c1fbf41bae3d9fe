/*
 * Runs a local frpc client that forwards the host's local HTTP port to a remote port on an FRP
 * server. Start writes frpc.toml under the given data root, kills any frpc this class started
 * earlier, launches a new one and registers a Windows scheduled task that reruns the same command
 * at logon. A missing executable or a failed launch throws; a failed task registration is only
 * logged.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NORVALOR.Host.Services
{
    /// <summary>
    /// 主机公网穿透：写入 frpc 配置（把本机 HTTP 端口映射到云端 remotePort），启动 frpc.exe 并注册登录自启。
    /// </summary>
    public static class FrpTunnelService
    {
        /// <summary>
        /// The last frpc process started by Start; only that method sets it.
        /// </summary>
        private static Process? _frpc;

        /// <summary>发布包自带的 frpc.exe（{程序目录}\frp\frpc.exe），不存在时返回 null。</summary>
        public static string? FindFrpcExe()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frp", "frpc.exe");
            return File.Exists(exe) ? exe : null;
        }

        public static void Start(string dataRoot, string serverHost, int serverPort, int remotePort, int localPort, string token, Action<string> log)
        {
            var exe = FindFrpcExe() ?? throw new InvalidOperationException("未找到本机 FRP 客户端 frpc.exe");
            var dir = Path.Combine(dataRoot, "frp");
            Directory.CreateDirectory(dir);
            var config = Path.Combine(dir, "frpc.toml");
            File.WriteAllText(config,
                $"serverAddr = \"{serverHost}\"\nserverPort = {serverPort}\nauth.token = \"{token}\"\n\n" +
                $"[[proxies]]\nname = \"norvalor-host\"\ntype = \"tcp\"\nlocalIP = \"127.0.0.1\"\nlocalPort = {localPort}\nremotePort = {remotePort}\n");
            log($"已写入 frpc 配置：{serverHost}:{serverPort} → 公网 {remotePort} → 本机 {localPort}");

            // Errors while killing are ignored, and a process that has already exited is left
            // alone before the new one starts.
            try { if (_frpc != null && !_frpc.HasExited) _frpc.Kill(); } catch { }
            _frpc = Process.Start(new ProcessStartInfo(exe, $"-c \"{config}\"") { UseShellExecute = false, CreateNoWindow = true })
                    ?? throw new InvalidOperationException("frpc 启动失败");
            log("frpc 已启动（PID " + _frpc.Id + "）");

            // 登录自启（计划任务），隧道在重启后自动恢复
            using var reg = Process.Start(new ProcessStartInfo("schtasks",
                $"/Create /F /SC ONLOGON /TN \"NORVALOR-frpc\" /TR \"\\\"{exe}\\\" -c \\\"{config}\\\"\"")
                { UseShellExecute = false, CreateNoWindow = true });
            // /F overwrites any existing task with the same name. Registration waits at most 10 s,
            // and success is judged only by exit code 0.
            reg?.WaitForExit(10000);
            log(reg?.ExitCode == 0 ? "frpc 已注册开机自启" : "⚠ frpc 开机自启注册失败");
        }
    }
}
