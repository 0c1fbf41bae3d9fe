/*
 * Keeps one in-memory ObservableCollection per data table and mirrors it to SQLite. When
 * UseRemoteStore is set, every write goes to the PushRemoteTable or PushRemoteOp partial methods
 * and the local database is never touched. In local mode Initialize must run first: it loads each
 * table through reflection, matching column names to public property names, and seeds demo data
 * into an empty store. Whole-table SaveX methods delete and reinsert the entire table in one
 * transaction. Chat and project helpers change the collection first and then write or delete only
 * the affected rows, and every database write is serialized through Write and _dbLock.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using LanCollab.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 协作数据引擎：人员、组织、审批、会议、项目、会话与聊天、客户、文件等各表的内存集合与持久化。
///
/// 本地模式（主机端 / 云端）：集合与 DatabaseService 的 SQLite 表一一对应，列名即模型属性名；
/// 每个 SaveX() 在一个事务里把整表写成与集合一致（含删除）。
/// 用户端远程模式（UseRemoteStore）：数据以主机端为权威，经 NorvalorApiClient 读写。
/// </summary>
public partial class AppDataService
{
    /// <summary>
    /// Process-wide single instance; the private constructor means no second set of collections can
    /// exist.
    /// </summary>
    public static AppDataService Instance { get; } = new();

    /// <summary>用户端远程模式：不碰本地库，读写都走主机 API。</summary>
    public bool UseRemoteStore { get; set; }

    /// <summary>空库时不写入演示数据（须在 Initialize 之前设置）。</summary>
    public bool SkipSeedData { get; set; }

    /// <summary>正在应用主机下发的数据（不要回推给主机）。</summary>
    public bool IsApplyingRemote { get; set; }

    /// <summary>
    /// Each collection is the authority for its table: a SaveX call makes the table match whatever
    /// the collection holds at that moment, including removals.
    /// </summary>
    public ObservableCollection<FileItem> Files { get; } = new();
    public ObservableCollection<PersonItem> People { get; } = new();
    public ObservableCollection<DepartmentItem> Departments { get; } = new();
    public ObservableCollection<PositionItem> Positions { get; } = new();
    public ObservableCollection<VoucherItem> Vouchers { get; } = new();
    public ObservableCollection<MeetingItem> Meetings { get; } = new();
    public ObservableCollection<ProjectItem> Projects { get; } = new();
    public ObservableCollection<Conversation> Conversations { get; } = new();
    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();
    public ObservableCollection<GroupConversation> GroupChats { get; } = new();
    public ObservableCollection<ExternalContactItem> Contacts { get; } = new();

    /// <summary>写库串行化（主机端 Kestrel 线程与后台缩略图线程都会写库）。</summary>
    private readonly object _dbLock = new();

    private AppDataService() { }

    /// <summary>系统消息会话："system" 或 "system_{账号}"（与 NoticeService.SystemConversationIdFor 对应）。</summary>
    public static bool IsSystemConversationId(string? id)
        => !string.IsNullOrEmpty(id) && (id == "system" || id.StartsWith("system_", StringComparison.Ordinal));

    // ================= 初始化 =================

    /// <summary>本地模式：建表并载入所有表；空库且未 SkipSeedData 时写入演示数据。远程模式不碰本地库。</summary>
    public void Initialize()
    {
        // Remote mode returns before DatabaseService is used, so the collections are left as they
        // are.
        if (UseRemoteStore) return;
        DatabaseService.Instance.Initialize();
        // Loading holds _dbLock, so it cannot interleave with a Write running on another thread.
        lock (_dbLock)
        {
            using var conn = DatabaseService.Instance.CreateConnection();
            Fill(Files, LoadRows<FileItem>(conn, "Files"));
            Fill(People, LoadRows<PersonItem>(conn, "People"));
            // Departments and Positions come back ordered by SortOrder then rowid; the other
            // tables use rowid only, which is insertion order.
            Fill(Departments, LoadRows<DepartmentItem>(conn, "Departments", "SortOrder"));
            Fill(Positions, LoadRows<PositionItem>(conn, "Positions", "SortOrder"));
            Fill(Vouchers, LoadRows<VoucherItem>(conn, "Vouchers"));
            Fill(Meetings, LoadRows<MeetingItem>(conn, "Meetings"));
            Fill(Conversations, LoadRows<Conversation>(conn, "Conversations"));
            Fill(ChatMessages, LoadRows<ChatMessage>(conn, "ChatMessages"));
            Fill(GroupChats, LoadRows<GroupConversation>(conn, "GroupChats"));
            Fill(Contacts, LoadRows<ExternalContactItem>(conn, "Contacts"));
            // Projects are read last, from six related tables, and assembled into trees by
            // LoadProjects.
            Fill(Projects, LoadProjects(conn));
        }
        // Seeding needs People, Projects and Vouchers all empty, so a store that holds only chats
        // or files is not reseeded.
        if (!SkipSeedData && People.Count == 0 && Projects.Count == 0 && Vouchers.Count == 0)
            SeedDemoData();
    }

    /// <summary>
    /// Each table is filled and then saved on its own, so each save is a separate transaction;
    /// GroupChats and Contacts are not seeded.
    /// </summary>
    private void SeedDemoData()
    {
        Fill(Files, DemoData.Files); SaveFiles();
        Fill(People, DemoData.People); SavePeople();
        Fill(Departments, DemoData.Departments); SaveDepartments();
        Fill(Positions, DemoData.Positions); SavePositions();
        Fill(Vouchers, DemoData.Vouchers); SaveVouchers();
        Fill(Meetings, DemoData.Meetings); SaveMeetings();
        Fill(Conversations, DemoData.Conversations); SaveConversations();
        Fill(ChatMessages, DemoData.ChatMessages); SaveChatMessages();
        Fill(Projects, DemoData.Projects); SaveProjects();
    }

    /// <summary>
    /// Materializing items before Clear matters when items is derived from target itself.
    /// Fill(Files, Files.Where(...)) still works because the filter is evaluated into a list before
    /// the collection is emptied.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        var list = items.ToList();
        target.Clear();
        foreach (var it in list) target.Add(it);
    }

    // ================= 整表保存 =================

    public void SaveFiles() => SaveTable("Files", Files);
    public void SavePeople() => SaveTable("People", People);
    public void SaveDepartments() => SaveTable("Departments", Departments);
    public void SavePositions() => SaveTable("Positions", Positions);
    public void SaveVouchers() => SaveTable("Vouchers", Vouchers);
    public void SaveMeetings() => SaveTable("Meetings", Meetings);
    public void SaveConversations() => SaveTable("Conversations", Conversations);
    public void SaveChatMessages() => SaveTable("ChatMessages", ChatMessages);
    public void SaveGroupChats() => SaveTable("GroupChats", GroupChats);
    public void SaveContacts() => SaveTable("Contacts", Contacts);

    /// <summary>整表改写项目及其阶段、任务、附件、成员、文件。</summary>
    public void SaveProjects()
    {
        // The remote push uses the lowercase name "projects", the same convention SaveTable
        // applies with ToLowerInvariant.
        if (UseRemoteStore) { PushRemoteTable("projects", Projects); return; }
        // The snapshot is taken on the calling thread before the lock, so later collection edits
        // do not change what this write stores.
        var list = Projects.ToList();
        Write(conn =>
        {
            // Every project table is emptied, children first as listed in ProjectTables, and then
            // each project tree is reinserted.
            foreach (var t in ProjectTables) Exec(conn, $"DELETE FROM {t}");
            foreach (var p in list) InsertProject(conn, p);
        });
    }

    private void SaveTable<T>(string table, ObservableCollection<T> items)
    {
        // The table name is lowercased for the remote push; for example "ChatMessages" becomes
        // "chatmessages".
        if (UseRemoteStore) { PushRemoteTable(table.ToLowerInvariant(), items); return; }
        var list = items.ToList();
        Write(conn =>
        {
            // Delete-then-insert inside one transaction means rows missing from the collection
            // disappear. If any insert throws, the commit is skipped and the previous contents
            // remain.
            Exec(conn, $"DELETE FROM {table}");
            foreach (var item in list) InsertRow(conn, table, item!);
        });
    }

    /// <summary>远程模式：整表交给主机（用户端实现，见 AppDataService.Remote.cs）。</summary>
    partial void PushRemoteTable(string table, IList items);

    /// <summary>远程模式：单条操作交给主机（chat / chat-delete / chat-clear / project / project-delete）。</summary>
    partial void PushRemoteOp(string op, object payload);

    // ================= 聊天与会话 =================

    /// <summary>追加一条消息并落库（会话摘要由调用方自行更新）。</summary>
    public void AddChatMessage(ChatMessage msg, string conversationId)
    {
        // An empty conversationId leaves msg.ConversationId unchanged rather than clearing it.
        if (!string.IsNullOrEmpty(conversationId)) msg.ConversationId = conversationId;
        // The collection is updated before anything is persisted, so the message is already
        // visible if the write that follows throws.
        ChatMessages.Add(msg);
        if (UseRemoteStore) { PushRemoteOp("chat", msg); return; }
        // Only this one row is written, and INSERT OR REPLACE overwrites a row that conflicts on a
        // key instead of failing.
        Write(conn => InsertRow(conn, "ChatMessages", msg));
    }

    /// <summary>按 Id 替换消息（撤回 / 编辑）并落库。</summary>
    public void UpdateChatMessage(ChatMessage msg)
    {
        // Lookup is by Id; an unknown Id is appended, so the method acts as an upsert.
        var existing = ChatMessages.FirstOrDefault(x => x.Id == msg.Id);
        // A different object with the same Id is swapped in at the same index, which keeps list
        // order. When it is the same reference, the collection needs no change.
        if (existing == null) ChatMessages.Add(msg);
        else if (!ReferenceEquals(existing, msg)) ChatMessages[ChatMessages.IndexOf(existing)] = msg;
        if (UseRemoteStore) { PushRemoteOp("chat", msg); return; }
        // The same row write as AddChatMessage; InsertRow's replace behaviour turns it into an
        // update.
        Write(conn => InsertRow(conn, "ChatMessages", msg));
    }

    /// <summary>新增或更新消息所在会话的摘要（最后一条消息与时间），不落库。</summary>
    public void UpsertConversation(ChatMessage msg)
    {
        // A message without a conversation Id produces no summary entry.
        if (string.IsNullOrEmpty(msg.ConversationId)) return;
        var summary = SummaryOf(msg);
        var conv = Conversations.FirstOrDefault(x => x.Id == msg.ConversationId);
        if (conv == null)
        {
            // The first message creates the conversation, named after its sender, with unread "0"
            // and a fallback colour when the message carries none.
            Conversations.Add(new Conversation
            {
                Id = msg.ConversationId,
                Name = msg.Sender ?? "",
                LastMsg = summary,
                Time = msg.Time ?? "",
                Unread = "0",
                AvatarColor = string.IsNullOrWhiteSpace(msg.AvatarColor) ? "#2F6BFF" : msg.AvatarColor
            });
            return;
        }
        conv.LastMsg = summary;
        // The time is replaced only when the message has one; an empty time keeps the previous
        // value.
        if (!string.IsNullOrEmpty(msg.Time)) conv.Time = msg.Time;
    }

    /// <summary>会话列表里显示的一条消息摘要。</summary>
    public static string SummaryOf(ChatMessage msg)
        => msg.IsRecalled ? "[消息已撤回]"
            : msg.IsImage ? "[图片]"
            : msg.IsFile ? "[文件] " + msg.FileName
            : msg.IsVoice ? "[语音]"
            : msg.Text ?? "";

    /// <summary>保存单条消息（新增或更新）并更新会话摘要。</summary>
    public void SaveChatMessage(ChatMessage m)
    {
        // Add or update is chosen by whether the Id is already in ChatMessages. Afterwards the
        // summary is refreshed and the whole Conversations table is rewritten, or pushed in remote
        // mode.
        if (ChatMessages.Any(x => x.Id == m.Id)) UpdateChatMessage(m);
        else AddChatMessage(m, m.ConversationId ?? "");
        UpsertConversation(m);
        SaveConversations();
    }

    /// <summary>删除消息（调用方已从集合移除）。</summary>
    public void DeleteChatMessage(ChatMessage m) => DeleteChatMessage(m.Id);

    public void DeleteChatMessage(string id)
    {
        // The lookup lets the call work when the caller has already removed the message; the
        // delete or remote push runs either way.
        var existing = ChatMessages.FirstOrDefault(x => x.Id == id);
        if (existing != null) ChatMessages.Remove(existing);
        if (UseRemoteStore) { PushRemoteOp("chat-delete", id); return; }
        Write(conn => Exec(conn, "DELETE FROM ChatMessages WHERE Id = @p0", id));
    }

    /// <summary>
    /// Same behaviour as DeleteChatMessagesByConversation under a second name.
    /// </summary>
    public void ClearChatMessagesOfConversation(string conversationId) => DeleteChatMessagesByConversation(conversationId);

    /// <summary>清空某会话的全部消息。</summary>
    public void DeleteChatMessagesByConversation(string conversationId)
    {
        // ToList snapshots the matches, so removing them from ChatMessages does not break the
        // enumeration.
        foreach (var m in ChatMessages.Where(x => x.ConversationId == conversationId).ToList())
            ChatMessages.Remove(m);
        if (UseRemoteStore) { PushRemoteOp("chat-clear", conversationId); return; }
        // A single SQL delete covers every stored row of the conversation, including rows not held
        // in memory.
        Write(conn => Exec(conn, "DELETE FROM ChatMessages WHERE ConversationId = @p0", conversationId));
    }

    /// <summary>只更新缩略图列（可在后台线程调用；内存中的消息已由调用方更新）。</summary>
    public void UpdateChatMessageThumb(string id, string thumbBase64)
    {
        // Remote mode returns without sending anything.
        if (UseRemoteStore) return;
        // Only one column changes, and Write's lock keeps this background-thread update from
        // interleaving with other transactions.
        Write(conn => Exec(conn, "UPDATE ChatMessages SET ImageThumbBase64 = @p0 WHERE Id = @p1", thumbBase64, id));
    }

    // ================= 项目 =================

    /// <summary>保存单个项目树；集合中按 Id 替换或追加。</summary>
    public void SaveProject(ProjectItem p)
    {
        // The same by-Id upsert as UpdateChatMessage, applied to Projects.
        var existing = Projects.FirstOrDefault(x => x.Id == p.Id);
        if (existing == null) Projects.Add(p);
        else if (!ReferenceEquals(existing, p)) Projects[Projects.IndexOf(existing)] = p;
        if (UseRemoteStore) { PushRemoteOp("project", p); return; }
        // The project's old rows are removed and the tree is reinserted in one transaction, so
        // stages, tasks or members deleted in memory also vanish from the database.
        Write(conn => { DeleteProjectRows(conn, p.Id); InsertProject(conn, p); });
    }

    public void DeleteProject(ProjectItem p) => DeleteProject(p.Id);

    /// <summary>删除项目及其子表数据；集合中还在时一并移除。</summary>
    public void DeleteProject(string id)
    {
        // The project is removed from the collection only when it is still there; the database
        // delete or remote push runs regardless.
        var existing = Projects.FirstOrDefault(x => x.Id == id);
        if (existing != null) Projects.Remove(existing);
        if (UseRemoteStore) { PushRemoteOp("project-delete", id); return; }
        Write(conn => DeleteProjectRows(conn, id));
    }

    /// <summary>
    /// Child tables come before Projects; SaveProjects empties them in this order.
    /// </summary>
    private static readonly string[] ProjectTables =
        { "ProjectAttachments", "ProjectTasks", "ProjectStages", "ProjectMembers", "ProjectFiles", "Projects" };

    private static void DeleteProjectRows(SqliteConnection conn, string id)
    {
        // Attachments go first because they are reached through tasks and stages; once those rows
        // are gone, the subquery can no longer find them. Tasks are deleted before stages for the
        // same reason.
        Exec(conn, "DELETE FROM ProjectAttachments WHERE TaskId IN (SELECT t.Id FROM ProjectTasks t JOIN ProjectStages s ON t.StageId = s.Id WHERE s.ProjectId = @p0)", id);
        Exec(conn, "DELETE FROM ProjectTasks WHERE StageId IN (SELECT Id FROM ProjectStages WHERE ProjectId = @p0)", id);
        Exec(conn, "DELETE FROM ProjectStages WHERE ProjectId = @p0", id);
        Exec(conn, "DELETE FROM ProjectMembers WHERE ProjectId = @p0", id);
        Exec(conn, "DELETE FROM ProjectFiles WHERE ProjectId = @p0", id);
        Exec(conn, "DELETE FROM Projects WHERE Id = @p0", id);
    }

    private static void InsertProject(SqliteConnection conn, ProjectItem p)
    {
        // The project row holds its own properties, and stages, members and files are linked to it
        // by ProjectId.
        InsertRow(conn, "Projects", p);
        for (int i = 0; i < p.Stages.Count; i++)
        {
            var s = p.Stages[i];
            // extra supplies the foreign key and the list index. SortOrder = i lets LoadProjects
            // restore stage order, and Count is written as text.
            InsertRow(conn, "ProjectStages", s, new() { ["ProjectId"] = p.Id, ["SortOrder"] = i, ["Count"] = s.Count.ToString() });
            for (int j = 0; j < s.Tasks.Count; j++)
            {
                var t = s.Tasks[j];
                // Tasks get StageId and their position. Attachments get only TaskId, so their
                // order on reload is rowid, which is insertion order.
                InsertRow(conn, "ProjectTasks", t, new() { ["StageId"] = s.Id, ["SortOrder"] = j });
                foreach (var a in t.Attachments) InsertRow(conn, "ProjectAttachments", a, new() { ["TaskId"] = t.Id });
            }
        }
        foreach (var m in p.Members) InsertRow(conn, "ProjectMembers", m, new() { ["ProjectId"] = p.Id });
        foreach (var f in p.Files) InsertRow(conn, "ProjectFiles", f, new() { ["ProjectId"] = p.Id });
    }

    private static List<ProjectItem> LoadProjects(SqliteConnection conn)
    {
        // Each child table is read with its foreign-key column as Key. Stages and tasks come back
        // sorted by SortOrder, so appending them keeps their order.
        var projects = LoadRows<ProjectItem>(conn, "Projects");
        var stages = LoadRowsWith<ProjectStage>(conn, "ProjectStages", "ProjectId", "SortOrder");
        var tasks = LoadRowsWith<ProjectTask>(conn, "ProjectTasks", "StageId", "SortOrder");
        var attachments = LoadRowsWith<ProjectAttachment>(conn, "ProjectAttachments", "TaskId");
        var members = LoadRowsWith<ProjectMember>(conn, "ProjectMembers", "ProjectId");
        var files = LoadRowsWith<ProjectFile>(conn, "ProjectFiles", "ProjectId");
        // Assembly is bottom-up: attachments into tasks, tasks into stages, then stages, members
        // and files into projects. Each parent scans its whole child list, and rows whose Key
        // matches no parent are dropped.
        foreach (var (t, _) in tasks)
            foreach (var (a, _) in attachments.Where(x => x.Key == t.Id)) t.Attachments.Add(a);
        foreach (var (s, _) in stages)
        {
            foreach (var (t, _) in tasks.Where(x => x.Key == s.Id)) s.Tasks.Add(t);
            // Called once per stage, after all of its tasks are attached.
            s.RaiseAllAggregateChanged();
        }
        foreach (var p in projects)
        {
            foreach (var (s, _) in stages.Where(x => x.Key == p.Id)) p.Stages.Add(s);
            foreach (var (m, _) in members.Where(x => x.Key == p.Id)) p.Members.Add(m);
            foreach (var (f, _) in files.Where(x => x.Key == p.Id)) p.Files.Add(f);
        }
        return projects;
    }

    // ================= 行映射（列名 = 属性名） =================

    private void Write(Action<SqliteConnection> work)
    {
        // The lock covers the whole transaction, and each write opens its own connection.
        lock (_dbLock)
        {
            using var conn = DatabaseService.Instance.CreateConnection();
            // If work throws, Commit is skipped, and disposing the uncommitted transaction rolls
            // everything back.
            using var tx = conn.BeginTransaction();
            work(conn);
            tx.Commit();
        }
    }

    private static void Exec(SqliteConnection conn, string sql, params object?[] args)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A static cache shared by all connections and keyed by table name. Once read, a table's
    /// column set is not queried again for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> _columns = new();

    private static HashSet<string> ColumnsOf(SqliteConnection conn, string table)
    {
        lock (_columns)
        {
            if (_columns.TryGetValue(table, out var cols)) return cols;
            cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({table})";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
            return _columns[table] = cols;
        }
    }

    /// <summary>
    /// Properties with no matching column, no setter or index parameters are ignored on both read
    /// and write, so models can carry extra computed members.
    /// </summary>
    private static IEnumerable<PropertyInfo> MappedProperties(Type type, HashSet<string> cols)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
               .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && cols.Contains(p.Name));

    /// <summary>按列名写入一行（INSERT OR REPLACE）；extra 补充外键、排序等模型里没有的列。</summary>
    private static void InsertRow(SqliteConnection conn, string table, object item, Dictionary<string, object?>? extra = null)
    {
        // Only properties that have a matching column are written; columns left out take their
        // schema defaults when a new row is inserted.
        var cols = ColumnsOf(conn, table);
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in MappedProperties(item.GetType(), cols)) values[p.Name] = ToDb(p.GetValue(item));
        // extra values override same-named model properties and are skipped when the table lacks
        // that column.
        if (extra != null)
            foreach (var kv in extra.Where(kv => cols.Contains(kv.Key))) values[kv.Key] = kv.Value;
        var names = values.Keys.ToList();
        using var cmd = conn.CreateCommand();
        // Column names come from the schema and values go in as parameters. With mapped Id, Name
        // and Time this builds "INSERT OR REPLACE INTO T (Id, Name, Time) VALUES (@v0, @v1, @v2)".
        cmd.CommandText = $"INSERT OR REPLACE INTO {table} ({string.Join(", ", names)}) VALUES ({string.Join(", ", names.Select((_, i) => "@v" + i))})";
        // Only a null coming from extra reaches DBNull here, because ToDb maps null to "".
        for (int i = 0; i < names.Count; i++) cmd.Parameters.AddWithValue("@v" + i, values[names[i]] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Null is stored as an empty string, bool as 1 or 0, DateTime in round-trip "o" format, enums
    /// by name and collections as JSON. The string arm precedes IEnumerable because string is
    /// IEnumerable&lt;char&gt; and would otherwise fall into the JSON arm.
    /// </summary>
    private static object? ToDb(object? v) => v switch
    {
        null => "",
        bool b => b ? 1 : 0,
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        string or int or long or double => v,
        Enum e => e.ToString(),
        IEnumerable e => JsonSerializer.Serialize(e),
        _ => v.ToString()
    };

    /// <summary>
    /// Reads the table without a key column and keeps only the items.
    /// </summary>
    private static List<T> LoadRows<T>(SqliteConnection conn, string table, string? orderBy = null) where T : new()
        => LoadRowsWith<T>(conn, table, null, orderBy).Select(x => x.Item).ToList();

    /// <summary>读出整表；keyColumn 给出每行的外键值（用于拼装项目树）。</summary>
    private static List<(T Item, string Key)> LoadRowsWith<T>(SqliteConnection conn, string table, string? keyColumn, string? orderBy = null) where T : new()
    {
        // Settable properties indexed by column name, ignoring case.
        var props = MappedProperties(typeof(T), ColumnsOf(conn, table)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var list = new List<(T, string)>();
        using var cmd = conn.CreateCommand();
        // rowid as the last sort key keeps insertion order among rows with equal SortOrder.
        cmd.CommandText = $"SELECT * FROM {table}" + (orderBy == null ? " ORDER BY rowid" : $" ORDER BY {orderBy}, rowid");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var item = new T();
            string key = "";
            for (int i = 0; i < r.FieldCount; i++)
            {
                // NULL cells are skipped: the property keeps its constructor default, and a NULL
                // key leaves Key as "".
                if (r.IsDBNull(i)) continue;
                var name = r.GetName(i);
                // The key column is read even when no property maps it, such as a stage's
                // ProjectId.
                if (keyColumn != null && string.Equals(name, keyColumn, StringComparison.OrdinalIgnoreCase)) key = r.GetValue(i)?.ToString() ?? "";
                if (!props.TryGetValue(name, out var p)) continue;
                // Conversion failures are swallowed per cell, and a null result, such as empty
                // JSON text, also leaves the default.
                try { var value = FromDb(r.GetValue(i), p.PropertyType); if (value != null) p.SetValue(item, value); } catch { }
            }
            list.Add((item, key));
        }
        return list;
    }

    private static object? FromDb(object v, Type t)
    {
        if (t == typeof(string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
        // Accepts "1" or "true" as text, or any nonzero integer, matching ToDb's 1/0 encoding.
        if (t == typeof(bool)) return v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v) != 0;
        if (t == typeof(int)) return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        if (t == typeof(long)) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        if (t == typeof(double)) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        if (t == typeof(DateTime))
            return DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : default;
        // Parses the enum by name, ignoring case; an unknown name throws, and LoadRowsWith catches
        // it.
        if (t.IsEnum) return Enum.Parse(t, Convert.ToString(v, CultureInfo.InvariantCulture)!, true);
        var text = Convert.ToString(v, CultureInfo.InvariantCulture);
        // Every other type is treated as JSON written by ToDb; empty text returns null, so the
        // property keeps its default.
        return string.IsNullOrEmpty(text) ? null : JsonSerializer.Deserialize(text, t);
    }
}
