/*
 * Records diagnostic events. Log appends a line to a daily text file in the app data "logs"
 * folder. It also posts the same event as JSON to the host's client log endpoint in the
 * background. Swallow counts caught exceptions per type and context, and logs only the first one
 * and every fiftieth after that. No member here throws, because every failure is dropped. One lock
 * guards both the counters and the file appends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanCollab.Desktop.Services
{
    /// <summary>客户端诊断日志：关键事件写本地文件并尝试上报到服务端。</summary>
    public static class ClientDiagnostics
    {
        /// <summary>
        /// The short 3-second timeout keeps the background report tasks from lingering when the
        /// host is unreachable.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Shared by the counters and the file appends, so concurrent Log calls do not interleave
        /// lines in the file.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Keys look like "ExceptionTypeName@context". Counts are never reset while the process
        /// runs.
        /// </summary>
        private static readonly Dictionary<string, int> _swallowCounts = new();

        public static string DeviceName => string.IsNullOrWhiteSpace(SettingsService.Instance.DisplayName)
            ? Environment.MachineName : SettingsService.Instance.DisplayName;
        public static string Account => AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.Account ?? "";
        public static string Version => "0.2.0";

        public static void Log(string level, string message)
        {
            WriteLocal(level, message);
            ReportAsync(level, message);
        }

        /// <summary>记录一个被静默吞掉的异常。原先大量 catch {} 让业务异常完全看不见，
        /// 而可观测性又要靠这种 catch 来保证"绝不抛出"，所以打点代替删除。
        /// 并且按 来源 计数 —— 真正的故障是"反复失败"，逐条记录反而成了噪声。
        /// </summary>
        public static void Swallow(Exception ex, string? context = null)
        {
            try
            {
                // With no context the key is just the exception type name, so all such exceptions
                // of one type share a counter.
                string key = ex.GetType().Name + (context == null ? "" : "@" + context);
                int n;
                lock (_lock)
                {
                    _swallowCounts.TryGetValue(key, out n);
                    _swallowCounts[key] = ++n;
                }
                // For example, occurrences 1, 50 and 100 are logged, with n showing the running
                // total, and 2 to 49 stay silent.
                if (n == 1 || n % 50 == 0)
                    Log("WARN", $"[静默异常 x{n}] {key}: {ex.Message}");
            }
            catch
            {
            }
        }

        private static void WriteLocal(string level, string message)
        {
            try
            {
                string dir = Path.Combine(SettingsService.Instance.AppDataFolder, "logs");
                Directory.CreateDirectory(dir);
                // There is one file per local calendar day. Each line has a millisecond time and
                // the level, and ends in CRLF.
                string file = Path.Combine(dir, $"clientlog-{DateTime.Now:yyyy-MM-dd}.txt");
                lock (_lock)
                {
                    File.AppendAllText(file, $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}\r\n");
                }
            }
            catch
            {
            }
        }

        private static void ReportAsync(string level, string message)
        {
            try
            {
                string url = $"{NorvalorApiClient.Instance.BaseHttpUrl}/api/clientlog";
                // With no host configured nothing is sent, and the event is kept only in the local
                // file.
                if (string.IsNullOrWhiteSpace(NorvalorApiClient.Instance.Files.Host)) return;
                string json = JsonSerializer.Serialize(new { Device = DeviceName, User = Account, Level = level, Message = message });
                var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                // TryAddWithoutValidation adds the header even when the token is empty.
                req.Headers.TryAddWithoutValidation("X-Auth-Token", NorvalorApiClient.Instance.AuthToken);
                // Fire and forget: Log returns without waiting for the post, and any send failure
                // is ignored.
                _ = Task.Run(async () =>
                {
                    try { using var _ = await _http.SendAsync(req); } catch { }
                });
            }
            catch
            {
            }
        }
    }
}
