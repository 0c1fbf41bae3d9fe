/*
 * Runs a periodic two-way sync between the host and the cloud server set in ConfigService.Current.
 * Start cancels any earlier loop, then runs SyncOnceAsync every ten seconds until its own token is
 * cancelled; Stop cancels the current token. Each round runs in order: it pulls the outbox,
 * applies and acknowledges its items, replaces the local bindings with the cloud list, then pushes
 * accounts, settings, host info and templates. Any failed HTTP call throws, which ends that round
 * early but not the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanCollab.Desktop.Services;
using NORVALOR.Host.Server;

namespace NORVALOR.Host.Services
{
    /// <summary>
    /// 主机 ↔ 云端数据同步（cfg.CloudServer，X-Sync-Key = cfg.CloudSyncKey）：
    /// 拉取云端出站队列逐条回写本机（ApplyCloudOutboxItem）并确认；
    /// 推送本机账号、共享/考勤设置、主机接入信息与材料模板；拉取云端绑定清单覆盖本机。
    /// </summary>
    public static class CloudSyncService
    {
        /// <summary>
        /// Serializes Start and Stop. C# locks are reentrant, so Start can call Stop while already
        /// holding it.
        /// </summary>
        private static readonly object SyncLock = new object();
        private static CancellationTokenSource? _cts;

        /// <summary>同步周期。</summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

        public static void Start(AppServer server, Action<string> log)
        {
            lock (SyncLock)
            {
                Stop();
                var cts = new CancellationTokenSource();
                _cts = cts;
                // The loop checks its captured cts rather than _cts, so cancelling it ends only
                // this loop even after a later Start has replaced _cts.
                _ = Task.Run(async () =>
                {
                    log("云端数据同步已开启  " + ConfigService.Current.CloudServer);
                    while (!cts.IsCancellationRequested)
                    {
                        // A failed round is logged and the loop carries on. A cancellation during
                        // the delay is swallowed, and the while condition then ends the loop.
                        try { await SyncOnceAsync(server, log); }
                        catch (Exception ex) { log("云端同步失败: " + ex.Message); }
                        try { await Task.Delay(Interval, cts.Token); } catch (OperationCanceledException) { }
                    }
                });
            }
        }

        public static void Stop()
        {
            lock (SyncLock)
            {
                _cts?.Cancel();
                _cts = null;
            }
        }

        /// <summary>执行一轮同步（先拉后推）；返回本轮回写的出站条目数。</summary>
        public static async Task<int> SyncOnceAsync(AppServer server, Action<string> log)
        {
            var cfg = ConfigService.Current;
            // A null or blank CloudServer makes the round a no-op returning 0. Trailing slashes
            // are removed so appended paths such as "/api/cloud/outbox" do not get a double slash.
            var baseUrl = (cfg.CloudServer ?? "").Trim().TrimEnd('/');
            if (baseUrl.Length == 0) return 0;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // Every request in the round carries this header; a null key is sent as an empty
            // string.
            http.DefaultRequestHeaders.Add("X-Sync-Key", cfg.CloudSyncKey ?? "");

            // 1. 出站队列 → 本机
            var outbox = await GetAsync(http, baseUrl + "/api/cloud/outbox");
            var done = new List<string>();
            // GetProperty throws if the reply has no Items property; a null Items value becomes an
            // empty list.
            foreach (var it in outbox.GetProperty("Items").Deserialize<List<CloudOutboxItem>>() ?? new())
            {
                if (!server.ApplyCloudOutboxItem(it.Action, it.Table, it.DocJson))
                    log($"云端写操作未能应用 [{it.Action}/{it.Table}]");
                // The id is recorded even when applying fails, so failed items are acknowledged
                // along with the rest.
                done.Add(it.Id);
            }
            // The ack is sent only when items were processed. It uses PostAsJsonAsync's default
            // web options, unlike PostAsync below, and a failed ack throws before bindings or
            // pushes run.
            if (done.Count > 0)
                (await http.PostAsJsonAsync(baseUrl + "/api/cloud/outbox/ack", new CloudAckRequest { Ids = done })).EnsureSuccessStatusCode();

            // 2. 云端绑定清单 → 本机
            var bindings = await GetAsync(http, baseUrl + "/api/cloud/bindings");
            // The local bindings are replaced with the full cloud list; a null Items value passes
            // an empty list.
            server.ReplaceBindingsFromCloud(bindings.GetProperty("Items").Deserialize<List<PcBindingItem>>() ?? new());

            // 3. 本机 → 云端：账号、设置、接入信息、模板
            var accounts = AuthService.Instance.GetAllUsersWithSecrets()
                .Select(u => new CloudAccountSyncRow { Account = u.account, Name = u.name, Role = u.role, PasswordHash = u.pwdHash, Salt = u.salt })
                .ToList();
            // Account rows include each user's password hash and salt, taken from AuthService.
            await PostAsync(http, baseUrl + "/api/cloud/accounts", accounts);
            await PostAsync(http, baseUrl + "/api/cloud/settings", new CloudSettingsSyncRow
            {
                DiskConfigs = SettingsService.Instance.DiskConfigs,
                AttendanceSettings = server.GetAttendanceSettingsForSync()
            });
            // cloudConnected is always sent as true, since reaching this line means the earlier
            // calls in this round succeeded.
            await PostAsync(http, baseUrl + "/api/cloud/hostinfo", new { cloudUrl = baseUrl, publicHostUrl = cfg.PublicHostUrl ?? "", cloudConnected = true });
            await PostAsync(http, baseUrl + "/api/cloud/templates", new { templates = AppServer.GetMaterialTemplates() });
            return done.Count;
        }

        private static async Task<JsonElement> GetAsync(HttpClient http, string url)
        {
            using var resp = await http.GetAsync(url);
            resp.EnsureSuccessStatusCode();
            // Clone returns an element that does not depend on the parsed JsonDocument, so it
            // stays usable after this method returns.
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }

        private static async Task PostAsync(HttpClient http, string url, object body)
        {
            // A null naming policy keeps property names exactly as declared, PascalCase for the
            // row types and lowercase for anonymous objects, instead of the camelCase default.
            using var resp = await http.PostAsJsonAsync(url, body, new JsonSerializerOptions { PropertyNamingPolicy = null });
            resp.EnsureSuccessStatusCode();
        }
    }
}
