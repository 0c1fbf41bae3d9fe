using System.IO;
using Microsoft.Data.Sqlite;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 本地 SQLite 数据库服务（v1.0 用户端数据库化）
///
/// 数据库位置：{Documents}\NORVALOR_Data\data\lancollab.db
///
/// 使用方式：
///   DatabaseService.Instance.CreateConnection()  → 获取连接
///   DatabaseService.Instance.Initialize()        → 确保表存在
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Created once per process, so the path computed by the constructor stays fixed for the rest
    /// of the run.
    /// </summary>
    public static DatabaseService Instance { get; } = new();

    /// <summary>
    /// 禁用本地 DB 标志。
    /// 设为 true 后 CreateConnection() 会直接抛异常，强制走网络请求（数据以主机端为权威）。
    /// </summary>
    public static bool DisableLocalDb { get; set; } = false;

    /// <summary>
    /// Full file path set in the constructor. Initialize takes its directory part, and
    /// BackupDatabase writes copies beside it.
    /// </summary>
    public string DbPath { get; }
    /// <summary>
    /// Only the data source is set, so Microsoft.Data.Sqlite defaults apply; in the default mode
    /// the file is created on the first Open if it does not exist.
    /// </summary>
    public string ConnectionString { get; }

    /// <summary>当前 DB schema 版本。任何破坏性变更都要递增并在 Migrate 中补脚本。</summary>
    private const int CurrentSchemaVersion = 1;

    /// <summary>备份保留份数。</summary>
    private const int MaxBackups = 3;

    /// <summary>
    /// Only builds strings; no folder or file is touched until Initialize or CreateConnection runs.
    /// </summary>
    private DatabaseService()
    {
        // 保存到「我的文档\NORVALOR_Data\data」；设置了 NORVALOR_DATA_ROOT（公网服务端）时放在该目录下
        var envRoot = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
        // A non-blank NORVALOR_DATA_ROOT replaces the Documents-based root entirely, and a
        // whitespace-only value counts as unset. In both cases the file ends up at
        // <root>\data\lancollab.db.
        var docsRoot = !string.IsNullOrWhiteSpace(envRoot) ? envRoot : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "NORVALOR_Data");
        var dataDir = Path.Combine(docsRoot, "data");
        DbPath = Path.Combine(dataDir, "lancollab.db");
        ConnectionString = $"Data Source={DbPath}";
    }

    /// <summary>创建一条新的数据库连接（调用方负责 using 释放）</summary>
    public SqliteConnection CreateConnection()
    {
        // Throws before any connection object exists, so a caller that catches this has nothing to
        // dispose.
        if (DisableLocalDb)
            throw new InvalidOperationException("本地数据库已禁用（用户端远程模式，数据以主机端为权威）。");
        var conn = new SqliteConnection(ConnectionString);
        // Returned already open; the caller owns it and must dispose it.
        conn.Open();
        return conn;
    }

    /// <summary>初始化数据库：创建目录 + 建表（若已存在则跳过）</summary>
    public void Initialize()
    {
        // Must come before opening, because SQLite creates a missing database file but not a
        // missing folder, so Open would fail on a machine without the data folder.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);

        // This one connection serves the table script, the FileRelPath patch and everything
        // Migrate runs, and it is disposed when Initialize returns.
        using var conn = CreateConnection();

        // ---- 建表 + 迁移 ----
        using (var cmd = conn.CreateCommand())
        {
            // Every statement uses IF NOT EXISTS, so on an existing file only absent tables are
            // created. Columns added to these definitions later never reach tables that already
            // exist, which is why ApplyColumnPatches repeats them as ALTER statements.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Files (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, Kind TEXT, Size TEXT, Modified TEXT, Owner TEXT, IconGlyph TEXT);

                CREATE TABLE IF NOT EXISTS People (
                    Id TEXT PRIMARY KEY,
                    Avatar TEXT, Name TEXT, Account TEXT, Phone TEXT, Department TEXT, Position TEXT, Role TEXT, Permissions TEXT,
                    Status TEXT, IsOnline INTEGER, PasswordHash TEXT, Salt TEXT);

                CREATE TABLE IF NOT EXISTS Departments (
                    Id TEXT PRIMARY KEY,
                    Name TEXT UNIQUE, SortOrder INTEGER);

                CREATE TABLE IF NOT EXISTS Positions (
                    Id TEXT PRIMARY KEY,
                    Name TEXT UNIQUE, Description TEXT, SortOrder INTEGER);

                CREATE TABLE IF NOT EXISTS Vouchers (
                    Id TEXT PRIMARY KEY,
                    Title TEXT, Type TEXT, Applicant TEXT, Date TEXT, State TEXT, Amount TEXT, Summary TEXT, History TEXT);

                CREATE TABLE IF NOT EXISTS Projects (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, Description TEXT, TimeRange TEXT, Period TEXT,
                    StageCount INTEGER, TaskCount INTEGER, Completed INTEGER, InProgress INTEGER, NotStarted INTEGER,
                    Progress INTEGER, AccentColor TEXT, RootFolderPath TEXT, MemberAvatars TEXT);

                CREATE TABLE IF NOT EXISTS ProjectStages (
                    Id TEXT PRIMARY KEY,
                    ProjectId TEXT, Name TEXT, Count TEXT, Accent TEXT, FolderPath TEXT, Description TEXT, SortOrder INTEGER);

                CREATE TABLE IF NOT EXISTS ProjectTasks (
                    Id TEXT PRIMARY KEY,
                    StageId TEXT, Title TEXT, Department TEXT, Owner TEXT, OwnerAvatar TEXT, Due TEXT,
                    Priority TEXT, Tag TEXT, Description TEXT, FolderPath TEXT, IsCompleted INTEGER, SortOrder INTEGER);

                CREATE TABLE IF NOT EXISTS ProjectAttachments (
                    Id TEXT PRIMARY KEY,
                    TaskId TEXT, Name TEXT, Size TEXT, UploadedAt TEXT, Uploader TEXT, ServerPath TEXT);

                CREATE TABLE IF NOT EXISTS ProjectMembers (
                    Id TEXT PRIMARY KEY,
                    ProjectId TEXT, Name TEXT, Role TEXT, Avatar TEXT, AvatarColor TEXT, Department TEXT, TaskCount INTEGER);

                CREATE TABLE IF NOT EXISTS ProjectFiles (
                    Id TEXT PRIMARY KEY,
                    ProjectId TEXT, Name TEXT, Size TEXT, Updated TEXT, Owner TEXT, IconGlyph TEXT);

                CREATE TABLE IF NOT EXISTS Meetings (
                    Id TEXT PRIMARY KEY,
                    Title TEXT, Host TEXT, HostAccount TEXT, Time TEXT, State TEXT, Participants TEXT, Agenda TEXT, CreatedAt TEXT DEFAULT '');

                CREATE TABLE IF NOT EXISTS Conversations (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, LastMsg TEXT, Time TEXT, Unread TEXT, AvatarColor TEXT,
                    Pinned INTEGER DEFAULT 0);

                CREATE TABLE IF NOT EXISTS ChatMessages (
                    Id TEXT PRIMARY KEY,
                    ConversationId TEXT, Sender TEXT, Avatar TEXT, Text TEXT, Time TEXT, IsMine INTEGER, AvatarColor TEXT,
                    ImageBase64 TEXT DEFAULT '', ImageThumbBase64 TEXT DEFAULT '', FileName TEXT DEFAULT '', FileSize TEXT DEFAULT '', FileRelPath TEXT DEFAULT '',
                    VoiceBase64 TEXT DEFAULT '', VoiceDuration REAL DEFAULT 0,
                    IsRecalled INTEGER DEFAULT 0, QuoteSender TEXT DEFAULT '', QuoteText TEXT DEFAULT '',
                    QuoteIsImage INTEGER DEFAULT 0, QuoteIsFile INTEGER DEFAULT 0, QuoteFileName TEXT DEFAULT '');

                CREATE TABLE IF NOT EXISTS GroupChats (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, MemberIds TEXT, CreatorId TEXT DEFAULT '', AvatarColor TEXT, CreatedAt TEXT);

                CREATE TABLE IF NOT EXISTS Contacts (
                    Id TEXT PRIMARY KEY,
                    Name TEXT DEFAULT '', Phone TEXT DEFAULT '', Company TEXT DEFAULT '',
                    Tag TEXT DEFAULT '客户', Remark TEXT DEFAULT '', Owner TEXT DEFAULT '',
                    HiddenAccounts TEXT DEFAULT '[]');

                CREATE TABLE IF NOT EXISTS Users (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, Account TEXT, PasswordHash TEXT, Salt TEXT,
                    Role TEXT, CreatedAt TEXT);

                CREATE TABLE IF NOT EXISTS Notifications (
                    Id TEXT PRIMARY KEY,
                    Icon TEXT, Title TEXT, Message TEXT, Time TEXT,
                    TargetTag TEXT, IsRead INTEGER);

                CREATE TABLE IF NOT EXISTS RecycleFiles (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, FullPath TEXT, TrashPath TEXT, Size TEXT,
                    DeletedAt TEXT, DeletedBy TEXT);
                """;
            // Runs the whole multi-statement batch in one call.
            cmd.ExecuteNonQuery();

            // ChatMessages 兼容迁移：旧库没有 FileRelPath 列
            try
            {
                // No existence check here. On a table that already has FileRelPath, including one
                // just created by the script above, the ALTER fails with a duplicate-column error,
                // and the empty catch swallows it.
                using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE ChatMessages ADD COLUMN FileRelPath TEXT DEFAULT ''";
                alter.ExecuteNonQuery();
            }
            catch { }
        }

        // ---- 版本化迁移（PRAGMA user_version 驱动）----
        Migrate(conn);
    }

    /// <summary>按 PRAGMA user_version 跑迁移脚本，并在每次结构变更前自动备份。</summary>
    private void Migrate(SqliteConnection conn)
    {
        // A missing or unreadable version comes back as 0 from GetUserVersion.
        int current = GetUserVersion(conn);

        // Clamps a negative stamp so the backup tag and the starting version are never below 0.
        if (current < 0) current = 0;

        // Example: a file stamped 0 gets a backup tagged v0_to_v1, then versioned migrations from
        // 0, then the stamp 1. A file already at 1 skips all three steps. A newly created file
        // also reads 0 here, so it gets one backup on its first Initialize.
        if (current < CurrentSchemaVersion)
        {
            // The backup runs first so the copy holds the file as it was before any versioned
            // change.
            BackupDatabase($"v{current}_to_v{CurrentSchemaVersion}");
            ApplyVersionedMigrations(conn, current);
            // Stamped only after the migrations return. If one throws, the version stays old and
            // the next Initialize takes this path again.
            SetUserVersion(conn, CurrentSchemaVersion);
        }

        // Runs on every call whatever the version, because each patch checks for itself before
        // changing anything.
        ApplyColumnPatches(conn);
    }

    /// <summary>写入新的迁移脚本时请在此扩展（递增 version + 备份 + 执行）。</summary>
    private static void ApplyVersionedMigrations(SqliteConnection conn, int fromVersion)
    {

    }

    /// <summary>
    /// Reads the integer SQLite keeps in the file header. Any exception, null or DBNull yields 0,
    /// so Migrate treats the file as unversioned.
    /// </summary>
    private static int GetUserVersion(SqliteConnection conn)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA user_version";
            var v = cmd.ExecuteScalar();
            return v == null || Convert.IsDBNull(v) ? 0 : Convert.ToInt32(v);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Errors are swallowed, so a failed write leaves the previous stamp and the next Initialize
    /// runs the migration path again.
    /// </summary>
    private static void SetUserVersion(SqliteConnection conn, int version)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA user_version = {version}";
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>把当前数据库文件复制到 data 目录，命名为 lancollab.db.bak_{tag}_{时间}，仅保留最近 N 份。</summary>
    private void BackupDatabase(string tag)
    {
        // Every failure, including a failed copy, is swallowed, so a backup problem never stops
        // Initialize from migrating.
        try
        {
            // Nothing to copy when the file is absent.
            if (!File.Exists(DbPath)) return;
            var dir = Path.GetDirectoryName(DbPath);
            if (string.IsNullOrEmpty(dir)) return;
            // Local time to the second. Two backups with the same tag in the same second share one
            // name, and overwrite: true keeps only the later one.
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var dst = Path.Combine(dir, $"lancollab.db.bak_{tag}_{ts}");
            File.Copy(DbPath, dst, overwrite: true);

            // Matches every file with the backup prefix, whatever its tag, and sorts newest first
            // by creation time.
            var old = Directory.GetFiles(dir, "lancollab.db.bak_*")
                .OrderByDescending(f => new FileInfo(f).CreationTimeUtc)
                .ToList();
            // Keeps the first MaxBackups entries. Example: with four backups present, Skip(3)
            // passes only the oldest into the loop, and it is deleted.
            foreach (var f in old.Skip(MaxBackups))
            {
                // A file that cannot be deleted stays in place, and the loop moves on.
                try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Brings older files up to the current column set. Each block adds a column only when
    /// ColumnExists reports it missing, so rerunning leaves existing columns alone. ALTER TABLE ADD
    /// COLUMN gives existing rows the DEFAULT value, or NULL when there is none. Unlike the
    /// FileRelPath patch, failures here are not caught and propagate out of Initialize.
    /// </summary>
    private void ApplyColumnPatches(SqliteConnection conn)
    {
        // Added without a DEFAULT, like the People columns below, so rows that predate the column
        // read NULL.
        if (!ColumnExists(conn, "ProjectTasks", "Department"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ProjectTasks ADD COLUMN Department TEXT";
            cmd.ExecuteNonQuery();
        }
        if (!ColumnExists(conn, "People", "Permissions"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE People ADD COLUMN Permissions TEXT";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "People", "PasswordHash"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE People ADD COLUMN PasswordHash TEXT";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "People", "Salt"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE People ADD COLUMN Salt TEXT";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "People", "Position"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE People ADD COLUMN Position TEXT";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "People", "Phone"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE People ADD COLUMN Phone TEXT";
            cmd.ExecuteNonQuery();
        }

        // Repeats the Departments and Positions definitions from the main script; IF NOT EXISTS
        // makes this do nothing when the tables are already there.
        using (var depCmd = conn.CreateCommand())
        {
            depCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Departments (
                    Id TEXT PRIMARY KEY,
                    Name TEXT UNIQUE, SortOrder INTEGER)
                """;
            depCmd.ExecuteNonQuery();
        }

        using (var posCmd = conn.CreateCommand())
        {
            posCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS Positions (
                    Id TEXT PRIMARY KEY,
                    Name TEXT UNIQUE, Description TEXT, SortOrder INTEGER)
                """;
            posCmd.ExecuteNonQuery();
        }

        // Voucher text columns get DEFAULT '' so existing rows read an empty string rather than
        // NULL.
        if (!ColumnExists(conn, "Vouchers", "Auditor"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN Auditor TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Vouchers", "Attachment"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN Attachment TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        // Existing vouchers start as 'Expense'; FixVoucherCategory below then moves some of them
        // to other categories by Type.
        if (!ColumnExists(conn, "Vouchers", "Category"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN Category TEXT DEFAULT 'Expense'";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Meetings", "HostAccount"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Meetings ADD COLUMN HostAccount TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Meetings", "CreatedAt"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Meetings ADD COLUMN CreatedAt TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Vouchers", "DurationText"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN DurationText TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Conversations", "Pinned"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Conversations ADD COLUMN Pinned INTEGER DEFAULT 0";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Vouchers", "ActualAuditor"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN ActualAuditor TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Vouchers", "OtherAttachment"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN OtherAttachment TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "Vouchers", "Auditors"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN Auditors TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        // Rows that predate the column read an AuditLevel of 1.
        if (!ColumnExists(conn, "Vouchers", "AuditLevel"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE Vouchers ADD COLUMN AuditLevel INTEGER DEFAULT 1";
            cmd.ExecuteNonQuery();
        }

        // The Need* flags are 0/1 integers. Rows that predate a flag take its default, so
        // applicant, date, department, reason, amount, images and remark start at 1, and the rest
        // start at 0.
        AddVoucherColumn(conn, "NeedApplicant", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedDate", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedDepartment", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedReason", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedAmount", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedInvoiceNo", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedPayee", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedAccount", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedBank", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedStartDate", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedEndDate", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedLeaveType", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedOvertimeType", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedOffTime", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedDestination", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedTransport", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedImages", "INTEGER DEFAULT 1");
        AddVoucherColumn(conn, "NeedOtherAttachments", "INTEGER DEFAULT 0");
        AddVoucherColumn(conn, "NeedRemark", "INTEGER DEFAULT 1");

        // Field values paired with the flags above, all defaulting to empty text.
        AddVoucherColumn(conn, "Remark", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Department", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "InvoiceNo", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Payee", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Account", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Bank", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "StartDate", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "EndDate", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "LeaveType", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "OvertimeType", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "OffTime", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Destination", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Transport", "TEXT DEFAULT ''");
        AddVoucherColumn(conn, "Makeup", "TEXT DEFAULT ''");

        // Order matters. Each update touches only rows whose Category is still 'Expense' or empty,
        // so a Type containing both 请假 and 加班 ends up as Leave, because the first update has
        // already moved it out of 'Expense'.
        FixVoucherCategory(conn, "Leave", "请假");
        FixVoucherCategory(conn, "BusinessTrip", "出差");
        FixVoucherCategory(conn, "Overtime", "加班");

        // These ChatMessages columns are already declared in the main script; they are checked
        // again here for tables created before the columns existed.
        if (!ColumnExists(conn, "ChatMessages", "ImageBase64"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN ImageBase64 TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "ImageThumbBase64"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN ImageThumbBase64 TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "FileName"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN FileName TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "FileSize"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN FileSize TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "IsRecalled"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN IsRecalled INTEGER DEFAULT 0";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "QuoteSender"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN QuoteSender TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "QuoteText"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN QuoteText TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "QuoteIsImage"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN QuoteIsImage INTEGER DEFAULT 0";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "QuoteIsFile"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN QuoteIsFile INTEGER DEFAULT 0";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "QuoteFileName"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN QuoteFileName TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "VoiceBase64"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN VoiceBase64 TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "ChatMessages", "VoiceDuration"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE ChatMessages ADD COLUMN VoiceDuration REAL DEFAULT 0";
            cmd.ExecuteNonQuery();
        }

        // Same IF NOT EXISTS repeat as for Departments, followed by the CreatorId patch for
        // GroupChats tables created without that column.
        using (var groupCmd = conn.CreateCommand())
        {
            groupCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS GroupChats (
                    Id TEXT PRIMARY KEY,
                    Name TEXT, MemberIds TEXT, CreatorId TEXT DEFAULT '', AvatarColor TEXT, CreatedAt TEXT)
                """;
            groupCmd.ExecuteNonQuery();
        }

        if (!ColumnExists(conn, "GroupChats", "CreatorId"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE GroupChats ADD COLUMN CreatorId TEXT DEFAULT ''";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sets Category to the given value for vouchers still marked 'Expense' or empty whose Type
    /// contains keyword anywhere. Both values are bound as parameters, and the wildcard pattern is
    /// built in SQL with ||. Rows already in another category are never touched, so repeated runs
    /// change only rows that newly match.
    /// </summary>
    private void FixVoucherCategory(SqliteConnection conn, string category, string keyword)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Vouchers SET Category=$category WHERE Category IN ('Expense', '') AND Type LIKE '%' || $keyword || '%'";
        cmd.Parameters.AddWithValue("$category", category);
        cmd.Parameters.AddWithValue("$keyword", keyword);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shared shape for the voucher patches: it checks for the column, then puts column and
    /// definition straight into the ALTER text, so both must be valid SQL fragments.
    /// </summary>
    private void AddVoucherColumn(SqliteConnection conn, string column, string definition)
    {
        if (!ColumnExists(conn, "Vouchers", column))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE Vouchers ADD COLUMN {column} {definition}";
            cmd.ExecuteNonQuery();
        }
    }

    private bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
