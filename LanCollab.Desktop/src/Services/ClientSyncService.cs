/*
 * Keeps the local data tables in line with a host. Start stores the credentials, loads per-table
 * version numbers from sync_versions.json, pulls once right away and then pulls every 5 seconds.
 * Each pull sends the known versions and replaces whole local collections, on the UI thread, with
 * any tables the host returns. It then merges in and saves the host's version numbers. Local edits
 * travel the other way through NotifyLocalChanged, NotifyLocalDeleted and Push, which store the
 * version the host reports so the next pull does not count the same change again. The notify
 * methods do nothing while IsApplyingRemote is set, which ApplyTablesAsync sets around its
 * replacements and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services
{
    /// <summary>客户端数据同步：定时从主机拉取变更集并应用到本地，让多台电脑尽量看到相同数据。</summary>
    public class ClientSyncService
    {
        public static ClientSyncService Instance { get; } = new();

        /// <summary>数据从主机同步更新后触发（UI 订阅以刷新列表）。</summary>
        public event Action? DataRefreshed;

        /// <summary>
        /// Created in Start and cleared in Stop. It ticks on the thread whose dispatcher was
        /// current when Start ran.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _pollTimer;
        public string ServerAddress { get; private set; } = "";
        public string Account { get; private set; } = "";
        /// <summary>
        /// Kept in memory because every pull and push request sends the account and password again.
        /// </summary>
        public string Password { get; private set; } = "";
        public string CurrentRole { get; private set; } = "";
        /// <summary>
        /// 0 means idle and 1 means a pull is running; PullOnceAsync switches it atomically with
        /// Interlocked.
        /// </summary>
        private int _pulling; // 防止并发拉取重入

        /// <summary>按表记录客户端已同步到的最大主机版本</summary>
        private readonly Dictionary<string, long> _versions = new();
        /// <summary>
        /// Guards _versions only. The file I/O in SaveVersions runs outside it.
        /// </summary>
        private readonly object _lock = new();

        private ClientSyncService() { }

        /// <summary>
        /// Stored in the app data folder, so versions survive restarts and the first pull after a
        /// restart is incremental.
        /// </summary>
        private string VersionFile => Path.Combine(SettingsService.Instance.AppDataFolder, "sync_versions.json");

        public bool IsRunning { get; private set; }

        /// <summary>最近一次成功同步的时间（UTC tick），0 表示从未同步</summary>
        public long LastSyncTicks { get; private set; }

        public long GetVersion(string table)
        {
            // A table that was never synced reports version 0.
            lock (_lock) return _versions.TryGetValue(table, out long v) ? v : 0;
        }

        /// <summary>外部接口（如 HTTP /api/sync/push）写入本地后，手动更新对应表的已同步版本，
        /// 避免下一轮拉取把它判为来自主机的"新变更"而重复应用。</summary>
        public void SetVersion(string table, long version)
        {
            lock (_lock) _versions[table] = version;
            // The whole map is written to disk on every call.
            SaveVersions();
        }

        /// <summary>
        /// Becomes true after the first successful pull and stays true.
        /// </summary>
        public bool HasEverSynced => LastSyncTicks > 0;

        private void SaveVersions()
        {
            try
            {
                Dictionary<string, long> copy;
                // The copy is taken under the lock and written outside it, so slow disk I/O never
                // blocks GetVersion or a pull.
                lock (_lock) copy = new Dictionary<string, long>(_versions);
                File.WriteAllText(VersionFile, JsonSerializer.Serialize(copy));
            }
            catch { }
        }

        private void LoadVersions()
        {
            try
            {
                if (!File.Exists(VersionFile)) return;
                var copy = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(VersionFile));
                if (copy == null) return;
                // Values from the file overwrite matching entries, and keys that are only in
                // memory are kept. A missing or corrupt file leaves memory unchanged.
                lock (_lock) foreach (var kv in copy) _versions[kv.Key] = kv.Value;
            }
            catch { }
        }

        /// <summary>开始同步：记录主机地址与账号并启动定时拉取。</summary>
        public void Start(string serverAddress, string account, string password, string role)
        {
            // Stopping first means a second Start call never leaves two timers running.
            Stop();
            ServerAddress = serverAddress;
            Account = account;
            Password = password;
            CurrentRole = role;
            // Versions are loaded before the first pull, so that pull asks only for changes since
            // the last session.
            LoadVersions();

            // 立即执行一次首拉
            _ = Task.Run(() => PullOnceAsync(force: false));

            // IsRunning is set only here, so NotifyLocalChanged and NotifyLocalDeleted ignore
            // local edits until Start has run.
            IsRunning = true;
            _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Overlapping ticks are harmless, because PullOnceAsync returns at once while another
            // pull is running.
            _pollTimer.Tick += async (_, _) =>
            {
                if (IsRunning) await PullOnceAsync(false);
            };
            _pollTimer.Start();
        }

        public void Stop()
        {
            // Stop does not cancel a pull that is already running; that pull still applies its
            // result.
            IsRunning = false;
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// Arguments are a success flag and a message, raised for failures, pushes and pulls that
        /// changed data.
        /// </summary>
        public event Action<bool, string>? SyncStatusChanged;

        /// <summary>拉取一次主机变更并应用。force=true时忽略本地版本重拉全量。</summary>
        public async Task<(bool Ok, string? Error)> PullOnceAsync(bool force)
        {
            // A call made while another pull is running returns (true, null) at once without
            // contacting the host.
            if (Interlocked.CompareExchange(ref _pulling, 1, 0) != 0) return (true, null);
            try
            {
                if (string.IsNullOrWhiteSpace(ServerAddress) || string.IsNullOrWhiteSpace(Account))
                    return (false, "未配置主机地址或账号");

                // With force, an empty version map is sent instead of a snapshot of the stored
                // one.
                Dictionary<string, long> lastVersions = force ? new() : SnapshotVersions();

                // The request call is synchronous, so it runs on the thread pool to keep the
                // timer's UI thread free.
                var resp = await Task.Run(() => AccountServerService.RequestSyncPull(
                    ServerAddress, Account, Password, lastVersions));

                if (!resp.Ok)
                {
                    ReportStatus(false, resp.Error);
                    return (false, resp.Error);
                }

                // A null Tables makes the comparison false, so nothing is applied.
                bool changed = resp.Tables?.Count > 0;
                if (changed) await ApplyTablesAsync(resp.Tables!);

                // Versions are merged and saved even when no table changed. Entries the host
                // leaves out keep their old values.
                if (resp.Versions != null)
                {
                    lock (_lock)
                    {
                        foreach (var kv in resp.Versions) _versions[kv.Key] = kv.Value;
                    }
                    SaveVersions();
                }
                // Stamped only on success; a failed pull leaves the previous time.
                LastSyncTicks = DateTime.UtcNow.Ticks;
                // A pull that changed nothing raises no status event, so the 5-second polling
                // stays quiet.
                if (changed) ReportStatus(true, "数据已同步");
                return (true, null);
            }
            catch (Exception ex)
            {
                ReportStatus(false, ex.Message);
                return (false, ex.Message);
            }
            finally
            {
                // Reset in finally, so an exception cannot block every later pull.
                Interlocked.Exchange(ref _pulling, 0);
            }
        }

        private Dictionary<string, long> SnapshotVersions()
        {
            lock (_lock) return new Dictionary<string, long>(_versions);
        }

        /// <summary>把主机发回的各表 JSON 整表替换到本地集合。</summary>
        private Task ApplyTablesAsync(Dictionary<string, string> tables)
        {
            // 回到 UI 线程修改 ObservableCollection
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // This runs on the UI thread, because the collections are bound to the UI.
                var data = AppDataService.Instance;
                data.IsApplyingRemote = true;
                try
                {
                    // Each table is handled on its own. A name missing from the response leaves
                    // that local table untouched.
                    if (tables.TryGetValue("Files", out var json))
                    {
                        ReplaceCollection(data.Files, json);
                        data.SaveFiles();
                    }
                    if (tables.TryGetValue("People", out json))
                    {
                        ReplaceCollection(data.People, json);
                        data.SavePeople();
                    }
                    if (tables.TryGetValue("Departments", out json))
                    {
                        ReplaceCollection(data.Departments, json);
                        data.SaveDepartments();
                    }
                    if (tables.TryGetValue("Positions", out json))
                    {
                        ReplaceCollection(data.Positions, json);
                        data.SavePositions();
                    }
                    if (tables.TryGetValue("Vouchers", out json))
                    {
                        ReplaceCollection(data.Vouchers, json);
                        data.SaveVouchers();
                    }
                    if (tables.TryGetValue("Meetings", out json))
                    {
                        ReplaceCollection(data.Meetings, json);
                        data.SaveMeetings();
                    }
                    if (tables.TryGetValue("Projects", out json))
                    {
                        // Projects 是目录类型，走 SaveProject/DeleteProject 落盘
                        ReplaceProjects(json);
                    }

                    // Raised on the UI thread while IsApplyingRemote is still true.
                    DataRefreshed?.Invoke();
                }
                finally
                {
                    // If any table's JSON fails to parse, the returned task faults. PullOnceAsync
                    // then reports the error and skips the version merge, so the next pull asks
                    // for the same changes again.
                    data.IsApplyingRemote = false;
                }
            }).Task;
        }

        private static void ReplaceCollection<T>(System.Collections.ObjectModel.ObservableCollection<T> target, string json) where T : class
        {
            // The JSON "null" becomes an empty list, which clears the local collection.
            var items = JsonSerializer.Deserialize<List<T>>(json) ?? new List<T>();
            // Clearing and re-adding raises one Reset notification, then one Add notification per
            // item.
            target.Clear();
            foreach (var i in items) target.Add(i);
        }

        private static void ReplaceProjects(string json)
        {
            var data = AppDataService.Instance;
            var items = JsonSerializer.Deserialize<List<ProjectItem>>(json) ?? new List<ProjectItem>();
            // Project ids from the host. Local projects whose id is not in this set are deleted on
            // disk through DeleteProject.
            var incomingIds = items.Select(i => i.Id).ToHashSet();

            // 删除主机已不存在的
            foreach (var p in data.Projects.Where(p => !incomingIds.Contains(p.Id)).ToList())
                data.DeleteProject(p);

            foreach (var incoming in items)
            {
                var existing = data.Projects.FirstOrDefault(p => p.Id == incoming.Id);
                if (existing == null)
                {
                    // New projects go to the end of the list and are saved on their own.
                    data.Projects.Add(incoming);
                    data.SaveProject(incoming);
                }
                else
                {
                    // 直接替换项并落盘
                    var idx = data.Projects.IndexOf(existing);
                    // Removing and inserting at the same index replaces the object while keeping
                    // its place in the list.
                    data.Projects.RemoveAt(idx);
                    data.Projects.Insert(idx, incoming);
                    data.SaveProject(incoming);
                }
            }
        }

        /// <summary>本地某张表发生变更后立即推送给主机（异步，不阻塞界面）。
        /// 各 Save* 写盘后调用，避免等 5 秒轮询才传播。</summary>
        public void NotifyLocalChanged(string table)
        {
            var data = AppDataService.Instance;
            // Does nothing while a remote apply is running or before Start, so saves caused by a
            // pull are not pushed back.
            if (data.IsApplyingRemote || !IsRunning) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The table is serialized on the UI thread, which owns the collections, and
                    // the blocking push runs on the pool thread.
                    string? json = await Application.Current.Dispatcher.InvokeAsync(() => SerializeLocalTable(table));
                    // The whole table is sent with op "replace". An unknown table name serializes
                    // to null and nothing is sent.
                    if (!string.IsNullOrEmpty(json)) Push(table, "replace", json);
                }
                catch { }
            });
        }

        /// <summary>本地删除了若干记录后推送</summary>
        public void NotifyLocalDeleted(string table, List<string> ids)
        {
            // An empty id list sends nothing.
            if (AppDataService.Instance.IsApplyingRemote || !IsRunning || ids.Count == 0) return;
            // The result is discarded; failures still reach listeners through ReportStatus inside
            // Push.
            _ = Task.Run(() => PushDelete(table, ids));
        }

        private static string? SerializeLocalTable(string table)
        {
            var data = AppDataService.Instance;
            object? list = table switch
            {
                "Files" => data.Files,
                "People" => data.People,
                "Departments" => data.Departments,
                "Positions" => data.Positions,
                "Vouchers" => data.Vouchers,
                "Meetings" => data.Meetings,
                "Projects" => data.Projects,
                _ => null
            };
            // Serializing with the runtime type includes the collection's element type's
            // properties rather than only those of object.
            return list == null ? null : JsonSerializer.Serialize(list, list.GetType());
        }

        /// <summary>推送本地变更到主机（替换整表 / 删除）。成功时同步更新本地版本号。</summary>
        public (bool Ok, string? Error) Push(string table, string op, string data)
        {
            if (string.IsNullOrWhiteSpace(ServerAddress) || string.IsNullOrWhiteSpace(Account))
                return (false, "未配置主机地址或账号");
            try
            {
                // This call blocks, so Push should not be called on the UI thread; the notify
                // methods run it on the thread pool.
                var resp = AccountServerService.RequestSyncPush(ServerAddress, Account, Password, table, op, data);
                if (!resp.Ok)
                {
                    ReportStatus(false, "推送失败：" + resp.Error);
                    return (false, resp.Error);
                }
                // 成功后把主机版本号记到本地，避免下一轮拉取又把自己的变更拉回来
                if (resp.NewVersion > 0)
                    SetVersion(table, resp.NewVersion);
                else if (resp.Versions != null && resp.Versions.TryGetValue(table, out long v))
                    SetVersion(table, v);
                // Every successful push raises a status event, even when the host returned no
                // version.
                ReportStatus(true, "变更已推送");
                return (true, null);
            }
            catch (Exception ex)
            {
                ReportStatus(false, "推送失败：" + ex.Message);
                return (false, ex.Message);
            }
        }

        /// <summary>增量 upsert 单条记录给主机（新模块应优先用这个）</summary>
        public (bool Ok, string? Error) PushUpsert<T>(string table, T item)
        {
            // A single item is wrapped in a one-element array, so an upsert payload is always a
            // JSON array.
            string data = JsonSerializer.Serialize(new[] { item });
            return Push(table, "upsert", data);
        }

        /// <summary>增量删除多条记录给主机</summary>
        public (bool Ok, string? Error) PushDelete(string table, List<string> ids)
        {
            // Ids are sent as a JSON array of strings with op "delete".
            string data = JsonSerializer.Serialize(ids);
            return Push(table, "delete", data);
        }

        private void ReportStatus(bool ok, string message)
        {
            // A handler that throws is ignored, so status reporting never breaks a pull or a push.
            try { SyncStatusChanged?.Invoke(ok, message); } catch { }
        }
    }
}
