/*
 * Keeps the server's persistent side state and the cloud sync channel between a cloud instance and
 * the company host. Attendance records and PC bindings are read from JSON files under a data root,
 * each under its own lock, and every change rewrites the whole file. ApplyCloudOutboxItem is the
 * host-side entry point: it maps an action name onto data-service, account, file-system or
 * approval updates, and for several actions it also broadcasts a table sync message to connected
 * clients. On the cloud side, RecordCloudWrite appends each write to a persisted outbox. The host
 * reads that outbox through /api/cloud/outbox, removes applied entries through
 * /api/cloud/outbox/ack, and pushes accounts and settings through the other /api/cloud routes.
 * Saving stays a no-op until LoadAttendance, LoadBindings or ConfigureCloudOutbox has set the
 * matching file path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;

namespace NORVALOR.Host.Server;

/// <summary>公司级应用后台（公司电脑运行）。提供聊天广播、文件共享等服务，手机 / 其他电脑连接即用。</summary>
public partial class AppServer
{
    public static AppServer? LastInstance { get; private set; }

    /// <summary>
    /// Receives human-readable status lines, such as the share-root count and failed cloud writes.
    /// </summary>
    public event Action<string>? Log;               // UI 日志
    public event Action? ShareConfigChanged;         // 共享磁盘列表变化（供 UI 刷新）

    public bool IsRunning { get; private set; }
    /// <summary>主共享根目录（第一个已启用磁盘；为空表示未配置）。</summary>
    public string ShareRoot => ShareRoots.FirstOrDefault() ?? "";
    /// <summary>
    /// Adds up the Count of every value in _rooms while holding _lock, so the total comes from one
    /// consistent view of the room table.
    /// </summary>
    public int OnlineCount { get { lock (_lock) return _rooms.Values.Sum(s => s.Count); } }

    /// <summary>
    /// Stores the file path even when the file does not exist yet, so a later SaveAttendance
    /// creates it. Deserialising happens before Clear, so a missing file or a parse error leaves
    /// the in-memory records as they were. A file that contains JSON null empties the list.
    /// </summary>
    public void LoadAttendance(string dataRoot)
    {
        lock (_attendanceLock)
        {
            _attendancePath = Path.Combine(dataRoot, "attendances.json");
            try
            {
                if (File.Exists(_attendancePath))
                {
                    var list = JsonSerializer.Deserialize<List<AttendanceRecord>>(File.ReadAllText(_attendancePath));
                    _attendance.Clear();
                    if (list != null) _attendance.AddRange(list);
                }
            }
            catch { }
        }
    }

    /// <summary>把当前内存中的打卡记录同步写回 attendances.json。</summary>
    private void SaveAttendance()
    {
        // Takes no lock of its own and rewrites the whole list on every call. Write errors are
        // swallowed, so the in-memory records can be ahead of the file.
        try
        {
            // Until LoadAttendance has set the path, nothing is written.
            if (string.IsNullOrEmpty(_attendancePath)) return;
            var json = JsonSerializer.Serialize(_attendance, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_attendancePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Works like LoadAttendance: the path is kept for SaveBindings, and a read or parse failure
    /// keeps the current list.
    /// </summary>
    public void LoadBindings(string dataRoot)
    {
        lock (_bindingsLock)
        {
            _bindingsPath = Path.Combine(dataRoot, "bindings.json");
            try
            {
                if (File.Exists(_bindingsPath))
                {
                    var list = JsonSerializer.Deserialize<List<PcBindingItem>>(File.ReadAllText(_bindingsPath));
                    _bindings.Clear();
                    if (list != null) _bindings.AddRange(list);
                }
            }
            catch { }
        }
    }

    /// <summary>获取指定账号的所有绑定记录（手机端拉取）。</summary>
    public List<PcBindingItem> GetBindingsForAccount(string account)
    {
        lock (_bindingsLock)
        {
            // Expired Prepared bindings are pruned first, so they never appear in the result.
            CleanupExpiredPreparedLocked(); // 惰性清理过期的 Prepared 记录
            // A blank account returns every binding. Otherwise accounts are matched
            // case-insensitively.
            var items = string.IsNullOrWhiteSpace(account)
                ? _bindings.ToList()
                : _bindings.Where(x => string.Equals(x.PhoneAccount, account, StringComparison.OrdinalIgnoreCase)).ToList();
            // ToList copies only the list, so the fresh Online flag is written onto the stored
            // binding objects themselves and is included in the next SaveBindings. This path takes
            // _bindingsLock and then the _devices lock, in that order.
            foreach (var item in items) item.Online = IsDeviceOnline(item.PcName);
            return items;
        }
    }

    public List<PcBindingItem> GetBindings()
    {
        // Returns a shallow copy as stored, with no pruning of Prepared entries and no Online
        // refresh.
        lock (_bindingsLock) return _bindings.ToList();
    }

    /// <summary>用云端拉取的绑定清单覆盖本机。</summary>
    public void ReplaceBindingsFromCloud(List<PcBindingItem> items)
    {
        lock (_bindingsLock)
        {
            _bindings.Clear();
            // A null argument counts as an empty list, so the local bindings are wiped and the
            // empty list is saved.
            _bindings.AddRange(items ?? new List<PcBindingItem>());
            SaveBindings();
        }
    }

    private bool IsDeviceOnline(string pcName)
    {
        // A blank name can never match, so it reports offline without touching the device table.
        if (string.IsNullOrWhiteSpace(pcName)) return false;
        lock (_devices)
        {
            // Stale devices are removed before the lookup, so a device that stopped reporting
            // counts as offline.
            RemoveStaleDevicesLocked();
            return _devices.Values.Any(d => string.Equals(d.Device, pcName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Must be called while holding _bindingsLock. Example: a Prepared binding with PreparedAt
    /// 10:00, checked at 10:31, gives a cutoff of 10:01, so it is removed. A PreparedAt that does
    /// not parse is never removed.
    /// </summary>
    private void CleanupExpiredPreparedLocked()
    {
        var cutoff = DateTime.Now.AddMinutes(-30);
        var removed = _bindings.RemoveAll(b => b.Status == "Prepared" && DateTime.TryParse(b.PreparedAt, out var t) && t < cutoff);
        if (removed > 0) SaveBindings();
    }

    /// <summary>
    /// Callers hold _bindingsLock. Like SaveAttendance, it rewrites the full list and ignores write
    /// errors.
    /// </summary>
    private void SaveBindings()
    {
        try
        {
            if (string.IsNullOrEmpty(_bindingsPath)) return;
            var json = JsonSerializer.Serialize(_bindings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_bindingsPath, json);
        }
        catch { }
    }

    /// <summary>更新共享磁盘列表（多个共享根目录）。</summary>
    public void UpdateShareRoots(IEnumerable<string> roots)
    {
        // Roots are trimmed, made absolute and de-duplicated case-insensitively. If none are left,
        // a NORVALOR_Share folder under Documents is used, so ShareRoots is never empty after this
        // call.
        var list = roots.Where(r => !string.IsNullOrWhiteSpace(r))
                        .Select(r => Path.GetFullPath(r.Trim()))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
        // Example: input of "  " and null leaves nothing, so the Documents\NORVALOR_Share folder
        // becomes the single root.
        if (list.Count == 0)
            list.Add(Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Share")));

        // The list is published before the folders are created, so a root whose folder cannot be
        // created still stays in ShareRoots.
        ShareRoots = list;
        foreach (var r in list)
        {
            try { Directory.CreateDirectory(r); } catch { }
        }
        Log?.Invoke($"共享磁盘已更新  {list.Count} 个");
    }

    /// <summary>兼容旧调用方：单个根目录。优先用 UpdateShareRoots。</summary>
    public void UpdateShareRoot(string root) => UpdateShareRoots(new[] { root });

    /// <summary>兼容旧调用方：单个根目录启动。</summary>
    public void Start(string shareRoot, int port) => Start(new List<string> { shareRoot }, port);

    // ============ 从云端出站拉取的写操作（手机操作落到公司电脑数据） ============

    /// <summary>应用一条「手机/局域网经公司电脑写库」产生的操作（从出站通道拉取到）。</summary>
    public bool ApplyCloudOutboxItem(string action, string table, string docJson)
    {
        // Returns true when the item was accepted. It returns false for an unknown action, for
        // missing key fields, or when anything throws; a throw is also logged. The table argument
        // is used only by replace_table and in the log line.
        try
        {
            switch (action)
            {
                case "chat_msg":
                {
                    // Property names are matched case-insensitively, so both camelCase and
                    // PascalCase documents bind.
                    var m = JsonSerializer.Deserialize<ChatMessage>(docJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (m == null || string.IsNullOrWhiteSpace(m.Id)) return false;
                    OnUi(() => AppDataService.Instance.SaveChatMessage(m));
                    // A new message changes conversation state as well, so both tables are re-sent
                    // to clients.
                    BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
                    BroadcastSyncAsync(SyncJsonForTable("conversations"));
                    return true;
                }
                // This action, chat_msg_clear, conv_read, conv_upsert and project_delete apply
                // their change without broadcasting a table sync.
                case "chat_msg_delete":
                {
                    // ParseDocProp looks up names case-sensitively, so the key must be written
                    // exactly as "id" here.
                    var id = ParseDocProp(docJson, "id");
                    if (string.IsNullOrEmpty(id)) return false;
                    OnUi(() => AppDataService.Instance.DeleteChatMessage(id));
                    return true;
                }
                case "chat_msg_clear":
                {
                    var cid = ParseDocProp(docJson, "conversationId");
                    if (string.IsNullOrEmpty(cid)) return false;
                    OnUi(() => AppDataService.Instance.ClearChatMessagesOfConversation(cid));
                    return true;
                }
                case "checkin":
                {
                    var r = JsonSerializer.Deserialize<AttendanceRecord>(docJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (r == null || string.IsNullOrWhiteSpace(r.Account)) return false;
                    // 打卡只落地，不向发起者回广播
                    AddAttendanceRecord(r);
                    return true;
                }
                case "bind_register":
                {
                    var pcId = ParseDocProp(docJson, "pcId");
                    var token = ParseDocProp(docJson, "bindToken");
                    var account = ParseDocProp(docJson, "account");
                    var device = ParseDocProp(docJson, "device");
                    // Device is optional, but the PC id, bind token and account must all be
                    // present.
                    if (string.IsNullOrEmpty(pcId) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(account)) return false;
                    // A failure here returns false without reaching the outer log.
                    try
                    {
                        OnUi(() => RegisterBinding(account, pcId, token, device));
                        BroadcastSyncAsync(SyncJsonForTable("pcbindings"));
                        return true;
                    }
                    catch { return false; }
                }
                case "bind_unbind":
                {
                    var pcId = ParseDocProp(docJson, "pcId");
                    var account = ParseDocProp(docJson, "account");
                    if (string.IsNullOrEmpty(pcId) || string.IsNullOrEmpty(account)) return false;
                    OnUi(() =>
                    {
                        // The lock is taken inside the callback because the removal runs wherever
                        // OnUi runs it.
                        lock (_bindingsLock)
                        {
                            // Only a binding that matches both this PC and this phone account is
                            // removed; other accounts bound to the same PC stay.
                            var removed = _bindings.RemoveAll(x => string.Equals(x.PcId, pcId, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(x.PhoneAccount, account, StringComparison.OrdinalIgnoreCase));
                            if (removed > 0) SaveBindings();
                        }
                    });
                    BroadcastSyncAsync(SyncJsonForTable("pcbindings"));
                    return true;
                }
                case "voucher_save":
                {
                    var v = JsonSerializer.Deserialize<VoucherItem>(docJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (v == null || string.IsNullOrWhiteSpace(v.Id)) return false;
                    OnUi(() => new VoucherSaveUpdate { voucher = v }.Apply());
                    BroadcastSyncAsync(SyncJsonForTable("vouchers"));
                    return true;
                }
                case "voucher_approve":
                {
                    // This document uses PascalCase keys, and they must match exactly because
                    // ParseDocProp is case-sensitive.
                    var id = ParseDocProp(docJson, "Id");
                    if (string.IsNullOrEmpty(id)) return false;
                    // A raw text search decides whether the document carries an AuditLevel key at
                    // all; the result is passed on as hasFull.
                    var hasFull = docJson.Contains("\"AuditLevel\"", StringComparison.OrdinalIgnoreCase);
                    var state = ParseDocProp(docJson, "State");
                    var auditor = ParseDocProp(docJson, "Auditor");
                    var actual = ParseDocProp(docJson, "ActualAuditor");
                    var history = ParseDocProp(docJson, "History");
                    var level = 0;
                    // If AuditLevel is missing or not numeric, TryParse leaves level at 0.
                    int.TryParse(ParseDocProp(docJson, "AuditLevel"), out level);

                    OnUi(() => new VoucherApprovalUpdate { id = id, hasFull = hasFull, level = level, state = state, auditor = auditor, actual = actual, history = history, outer = this }.Apply());
                    // An approval re-sends four tables: vouchers, chat messages, conversations and
                    // attendance.
                    BroadcastSyncAsync(SyncJsonForTable("vouchers"));
                    BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
                    BroadcastSyncAsync(SyncJsonForTable("conversations"));
                    BroadcastSyncAsync(SyncJsonForTable("attendance"));
                    return true;
                }
                case "conv_read":
                {
                    var cid = ParseDocProp(docJson, "conversationId");
                    if (string.IsNullOrEmpty(cid)) return false;
                    OnUi(() => new ConversationReadUpdate { conversationId = cid }.Apply());
                    return true;
                }
                case "conv_upsert":
                {
                    var c = JsonSerializer.Deserialize<Conversation>(docJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (c == null || string.IsNullOrWhiteSpace(c.Id)) return false;
                    OnUi(() => new ConversationUpsertUpdate { conversation = c }.Apply());
                    return true;
                }
                case "replace_table":
                {
                    // Without a table name there is nothing to replace.
                    if (string.IsNullOrEmpty(table)) return false;
                    var ok = false;
                    OnUi(() => ok = ApplyRemoteTable(table, docJson));
                    // Clients get the table only when ApplyRemoteTable reported success.
                    if (ok) BroadcastSyncAsync(SyncJsonForTable(table));
                    return ok;
                }
                case "project_save":
                {
                    var p = JsonSerializer.Deserialize<ProjectItem>(docJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (p == null || string.IsNullOrWhiteSpace(p.Id)) return false;
                    OnUi(() => AppDataService.Instance.SaveProject(p));
                    BroadcastSyncAsync(SyncJsonForTable("projects"));
                    return true;
                }
                case "project_delete":
                {
                    var id = ParseDocProp(docJson, "id");
                    if (string.IsNullOrEmpty(id)) return false;
                    OnUi(() => AppDataService.Instance.DeleteProject(id));
                    return true;
                }
                case "file_mkdir":
                {
                    var rel = ParseDocProp(docJson, "relPath");
                    if (string.IsNullOrWhiteSpace(rel)) return false;
                    // relPath goes through ResolvePath, so the folder is created wherever that
                    // method maps it.
                    var full = ResolvePath(rel);
                    Directory.CreateDirectory(full);
                    return true;
                }
                case "file_delete":
                {
                    var rel = ParseDocProp(docJson, "relPath");
                    if (string.IsNullOrWhiteSpace(rel)) return false;
                    var full = ResolvePath(rel);
                    // Directories are deleted recursively. A path that is neither a file nor a
                    // directory still returns true.
                    if (File.Exists(full)) File.Delete(full);
                    else if (Directory.Exists(full)) Directory.Delete(full, true);
                    return true;
                }
                case "file_rename":
                {
                    var rel = ParseDocProp(docJson, "relPath");
                    var newRel = ParseDocProp(docJson, "newRelPath");
                    if (string.IsNullOrWhiteSpace(rel) || string.IsNullOrWhiteSpace(newRel)) return false;
                    var full = ResolvePath(rel);
                    var newFull = ResolvePath(newRel);
                    // The destination's parent folder is created first, so a rename can move an
                    // item into a folder that does not exist yet.
                    var parent = Path.GetDirectoryName(newFull);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // File.Move with overwrite replaces an existing target file. Directory.Move
                    // throws if the target exists, and the outer catch then logs it and returns
                    // false.
                    if (File.Exists(full)) File.Move(full, newFull, true);
                    else if (Directory.Exists(full)) Directory.Move(full, newFull);
                    return true;
                }
                case "account_register":
                {
                    var account = ParseDocProp(docJson, "account");
                    var name = ParseDocProp(docJson, "name");
                    var role = ParseDocProp(docJson, "role");
                    var salt = ParseDocProp(docJson, "salt");
                    var hash = ParseDocProp(docJson, "passwordHash");
                    if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
                    // A missing name falls back to the account, and a missing role falls back to
                    // "成员".
                    return AuthService.Instance.ImportUser(account, string.IsNullOrEmpty(name) ? account : name, string.IsNullOrEmpty(role) ? "成员" : role, hash, salt);
                }
                case "account_update":
                {
                    var account = ParseDocProp(docJson, "account");
                    if (string.IsNullOrEmpty(account)) return false;
                    var newAccount = ParseDocProp(docJson, "newAccount");
                    // A rename happens only when newAccount differs from account ignoring case.
                    // Later role and password updates then use the new name.
                    if (!string.IsNullOrEmpty(newAccount) && !string.Equals(newAccount, account, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!AuthService.Instance.UpdateAccount(account, newAccount)) return false;
                        account = newAccount;
                    }
                    var role = ParseDocProp(docJson, "role");
                    // The results of UpdateRole and UpdatePassword are not checked; once any
                    // rename has succeeded, the action reports true.
                    if (!string.IsNullOrEmpty(role)) AuthService.Instance.UpdateRole(account, role);
                    var salt = ParseDocProp(docJson, "salt");
                    var hash = ParseDocProp(docJson, "passwordHash");
                    if (!string.IsNullOrEmpty(salt) && !string.IsNullOrEmpty(hash)) AuthService.Instance.UpdatePassword(account, hash, salt);
                    return true;
                }
                case "account_password":
                {
                    var account = ParseDocProp(docJson, "account");
                    var salt = ParseDocProp(docJson, "salt");
                    var hash = ParseDocProp(docJson, "passwordHash");
                    if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
                    return AuthService.Instance.UpdatePassword(account, hash, salt);
                }
                case "account_delete":
                {
                    var account = ParseDocProp(docJson, "account");
                    if (string.IsNullOrEmpty(account)) return false;
                    return AuthService.Instance.DeleteUser(account);
                }
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"应用云端写操作失败 [{action}/{table}]: {ex.Message}");
            return false;
        }
    }

    /// <summary>按审批链推进一条申请：校验当前级审核人后驳回、转交下一级或最终通过，并发送通知。</summary>
    private static bool TryAdvanceVoucherApproval(AppDataService app, VoucherItem v, string action, string? opAccount, string? opName, bool opIsAdmin, out string? error)
    {
        // Auditors is a ';'-separated list with blanks dropped and entries trimmed. Example: "A;
        // B;;C" becomes [A, B, C].
        error = null;
        var chain = (v.Auditors ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // AuditLevel is 1-based and clamped into the chain. With [A, B, C], level 2 gives B, level
        // 0 gives A and level 5 gives C. With no chain, the single Auditor field is used.
        var currentAuditor = chain.Count > 0 ? chain[Math.Clamp(v.AuditLevel, 1, chain.Count) - 1] : (v.Auditor ?? "").Trim();
        // The operator is the current auditor if their account equals the account looked up from
        // the auditor's name, or equals the auditor string itself. An admin may act without being
        // the current auditor.
        var isCurrentAuditor = !string.IsNullOrWhiteSpace(opAccount)
            && !string.IsNullOrWhiteSpace(currentAuditor)
            && (string.Equals(NoticeService.AccountOfName(app, currentAuditor), opAccount, StringComparison.OrdinalIgnoreCase)
                || string.Equals(currentAuditor, opAccount, StringComparison.OrdinalIgnoreCase));
        if (!isCurrentAuditor && !opIsAdmin)
        {
            error = string.IsNullOrWhiteSpace(currentAuditor) ? "当前级审核人未设置，无法审批" : $"仅当前级审核人「{currentAuditor}」可操作该申请";
            return false;
        }
        // The history and notices use the operator's name, then their account, and finally the
        // current auditor's name.
        var opDisplay = !string.IsNullOrWhiteSpace(opName) ? opName.Trim() : (opAccount ?? "");
        if (string.IsNullOrWhiteSpace(opDisplay)) opDisplay = currentAuditor;
        var title = (v.Title ?? "").Trim();
        var applicantAcc = NoticeService.AccountOfName(app, v.Applicant);
        // A rejection ends the chain at any level. Every other action string is treated as an
        // approval.
        if (action == "已驳回")
        {
            v.State = "已驳回";
            v.ActualAuditor = opDisplay;
            AppendVoucherHistory(v, $"已驳回（{opDisplay}）");
            NoticeService.PostApprovalNotices(app, v, v.State, opDisplay);
            return true;
        }
        // An approval that is not at the last level moves the voucher on. Example: [A, B, C] at
        // level 1 becomes level 2 with Auditor B. The next auditor and the applicant each get a
        // notice, and State is left as it was.
        if (chain.Count > 1 && v.AuditLevel < chain.Count)
        {
            var passedLevel = v.AuditLevel;
            v.AuditLevel = v.AuditLevel + 1;
            v.Auditor = chain[Math.Clamp(v.AuditLevel, 1, chain.Count) - 1];
            AppendVoucherHistory(v, $"第 {passedLevel} 级通过（{opDisplay}），转交 {v.Auditor} 审核");
            var nextAcc = NoticeService.AccountOfName(app, v.Auditor);
            if (!string.IsNullOrWhiteSpace(nextAcc))
                NoticeService.PostSystemNotice(app, $"【审批提醒】{opDisplay} 已通过《{title}》第 {passedLevel} 级审核，等待您审核", nextAcc);
            if (!string.IsNullOrWhiteSpace(applicantAcc))
                NoticeService.PostSystemNotice(app, $"【审批提醒】您的申请《{title}》已通过第 {passedLevel} 级审核，转交 {v.Auditor} 继续审核", applicantAcc);
            return true;
        }
        // A single-level chain, or approval at the last level, ends with the voucher approved.
        v.State = "已通过";
        v.ActualAuditor = opDisplay;
        AppendVoucherHistory(v, $"已通过（{opDisplay}）");
        NoticeService.PostApprovalNotices(app, v, v.State, opDisplay);
        return true;
    }

    private static void AppendVoucherHistory(VoucherItem v, string line)
    {
        // Each entry is stamped with local time to the minute, and entries are separated by
        // newlines. The first entry has no leading newline.
        v.History = string.IsNullOrWhiteSpace(v.History)
            ? $"{DateTime.Now:yyyy-MM-dd HH:mm} {line}"
            : v.History + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + line;
    }

    private static JsonElement? ParseDoc(string json)
    {
        // Returns null for text that is not valid JSON, so callers can treat bad input as missing.
        try { return JsonSerializer.Deserialize<JsonElement>(json); } catch { return null; }
    }

    private static string ParseDocProp(string json, string prop)
    {
        // Every call parses the whole document again. Input that is invalid or not a JSON object
        // yields "".
        var doc = ParseDoc(json); if (doc == null || doc.Value.ValueKind != JsonValueKind.Object) return "";
        // Lookup is case-sensitive. Non-string values come back as their JSON text; for example,
        // AuditLevel 2 gives "2".
        return doc.Value.TryGetProperty(prop, out var p) ? p.ToString()! : "";
    }

    // ============ 云端出站队列（云端记录每次写入，主机拉取后回写并确认） ============

    private static readonly object _outboxLock = new();
    /// <summary>
    /// Empty means the outbox is disabled, and RecordCloudWrite then does nothing. Both fields are
    /// static, so every AppServer instance in the process shares one outbox.
    /// </summary>
    private static string _outboxPath = "";
    private static List<CloudOutboxItem> _outbox = new();

    /// <summary>启用出站队列（仅云端调用）：读入 outboxPath 中尚未确认的条目。</summary>
    public void ConfigureCloudOutbox(string outboxPath)
    {
        // If the file cannot be read or parsed, the outbox restarts empty rather than failing.
        lock (_outboxLock)
        {
            _outboxPath = outboxPath;
            try
            {
                _outbox = File.Exists(outboxPath)
                    ? JsonSerializer.Deserialize<List<CloudOutboxItem>>(File.ReadAllText(outboxPath)) ?? new()
                    : new();
            }
            catch { _outbox = new(); }
        }
    }

    /// <summary>记录一次写入；未启用出站队列（主机端）时不记录。</summary>
    public static void RecordCloudWrite(string action, string table, string docJson)
    {
        // The sequence number is one more than the highest Seq still queued. Example: Seqs 3 and 7
        // give 8. Once every item has been acknowledged, numbering restarts at 1. The GUID Id is
        // the key that ack requests use.
        lock (_outboxLock)
        {
            if (string.IsNullOrEmpty(_outboxPath)) return;
            _outbox.Add(new CloudOutboxItem
            {
                Seq = _outbox.Count == 0 ? 1 : _outbox.Max(x => x.Seq) + 1,
                Id = Guid.NewGuid().ToString("N"),
                Action = action,
                Table = table,
                DocJson = docJson,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
            // The whole outbox is rewritten after every recorded write.
            SaveOutboxLocked();
        }
    }

    /// <summary>账号当前的口令哈希与盐（随出站条目带给主机，主机按此导入）。</summary>
    private static (string pwdHash, string salt) UserSecretsOf(string account)
    {
        // If the account is not found, FirstOrDefault yields a default tuple with null fields,
        // which comes back as two empty strings.
        var u = AuthService.Instance.GetAllUsersWithSecrets()
            .FirstOrDefault(x => string.Equals(x.account, account?.Trim(), StringComparison.OrdinalIgnoreCase));
        return (u.pwdHash ?? "", u.salt ?? "");
    }

    /// <summary>
    /// Callers must hold _outboxLock. Write errors are ignored, so the file can lag behind memory.
    /// </summary>
    private static void SaveOutboxLocked()
    {
        try { File.WriteAllText(_outboxPath, JsonSerializer.Serialize(_outbox)); }
        catch { }
    }

    /// <summary>/api/cloud/* 同步接口（中间件已校验 X-Sync-Key）：出站队列拉取与确认，主机推送账号、设置，拉取绑定。</summary>
    private void MapCloudSyncRoutes(WebApplication app)
    {
        // Reading does not remove anything. Items are returned ordered by Seq and stay queued
        // until their Ids are acknowledged.
        app.MapGet("/api/cloud/outbox", () =>
        {
            lock (_outboxLock) return Results.Json(new { Ok = true, Items = _outbox.OrderBy(x => x.Seq).ToList() });
        });

        app.MapPost("/api/cloud/outbox/ack", async (HttpContext ctx) =>
        {
            var req = await ReadJsonAsync<CloudAckRequest>(ctx);
            // A missing body or missing Ids gives an empty set, so nothing is removed and Removed
            // is 0.
            var ids = new HashSet<string>(req?.Ids ?? new List<string>());
            int removed;
            lock (_outboxLock)
            {
                removed = _outbox.RemoveAll(x => ids.Contains(x.Id));
                if (removed > 0) SaveOutboxLocked();
            }
            return Results.Json(new { Ok = true, Removed = removed });
        });

        // 主机账号库 → 云端（按账号导入或更新口令与角色）
        app.MapPost("/api/cloud/accounts", async (HttpContext ctx) =>
        {
            var rows = await ReadJsonAsync<List<CloudAccountSyncRow>>(ctx) ?? new List<CloudAccountSyncRow>();
            var auth = AuthService.Instance;
            // Rows without an account or a password hash are skipped. Count still reports every
            // row received, skipped ones included.
            foreach (var r in rows.Where(r => !string.IsNullOrWhiteSpace(r.Account) && !string.IsNullOrEmpty(r.PasswordHash)))
            {
                // A new account is imported with a default name and role. For an existing account
                // the password is replaced, the role changes only when one is sent, and the name
                // is left as it is.
                if (!auth.AccountExists(r.Account!))
                    auth.ImportUser(r.Account!, string.IsNullOrEmpty(r.Name) ? r.Account! : r.Name!, string.IsNullOrEmpty(r.Role) ? "成员" : r.Role!, r.PasswordHash!, r.Salt ?? "");
                else
                {
                    auth.UpdatePassword(r.Account!, r.PasswordHash!, r.Salt ?? "");
                    if (!string.IsNullOrEmpty(r.Role)) auth.UpdateRole(r.Account!, r.Role!);
                }
            }
            return Results.Json(new { Ok = true, Count = rows.Count });
        });

        // 主机共享磁盘配置与考勤规则 → 云端
        app.MapPost("/api/cloud/settings", async (HttpContext ctx) =>
        {
            var row = await ReadJsonAsync<CloudSettingsSyncRow>(ctx);
            // A missing or unparsable body is answered with Ok false, and nothing is saved.
            if (row == null) return Results.Json(new { Ok = false, Error = "空数据" });
            var s = SettingsService.Instance;
            // Each setting changes only when it is present. Times must parse as TimeSpan, and
            // countWeekendOvertime must be a JSON boolean.
            if (row.DiskConfigs != null) s.DiskConfigs = row.DiskConfigs;
            if (row.AttendanceSettings is JsonElement a && a.ValueKind == JsonValueKind.Object)
            {
                if (a.TryGetProperty("workStart", out var workStartEl) && TimeSpan.TryParse(workStartEl.GetString(), out var workStart)) s.WorkStartTime = workStart;
                if (a.TryGetProperty("workEnd", out var workEndEl) && TimeSpan.TryParse(workEndEl.GetString(), out var workEnd)) s.WorkEndTime = workEnd;
                if (a.TryGetProperty("otStart", out var otStartEl) && TimeSpan.TryParse(otStartEl.GetString(), out var otStart)) s.OvertimeStartTime = otStart;
                if (a.TryGetProperty("countWeekendOvertime", out var weekendOtEl) && (weekendOtEl.ValueKind == JsonValueKind.True || weekendOtEl.ValueKind == JsonValueKind.False)) s.CountWeekendOvertime = weekendOtEl.GetBoolean();
            }
            // Settings are saved even when the request changed nothing.
            s.Save();
            return Results.Json(new { Ok = true });
        });

        // 云端绑定清单（主机拉取后 ReplaceBindingsFromCloud 覆盖本机）
        app.MapGet("/api/cloud/bindings", () => Results.Json(new { Ok = true, Items = GetBindings() }));
    }
}
