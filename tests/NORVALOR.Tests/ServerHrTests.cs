/*
 * Tests approval vouchers and attendance on a server seeded by StaffCloud. StaffCloud logs in the
 * admin, registers three member accounts, logs each of them in, and records their display names in
 * the people table. ServerApi sends every request with the acting account's token in X-Auth-Token
 * and returns the status together with the parsed JSON. The tests read back vouchers, chat
 * messages and attendance, then check per-account system notices, the walk through approval
 * levels, the make-up check-in record and the monthly overtime sum. All tests share one
 * StaffCloud, so each uses its own voucher ids and attendance accounts.
 */
using System.Text;
using System.Text.Json;

namespace NORVALOR.Tests;

/// <summary>Small HTTP helpers for the server tests: JSON bodies in PascalCase, as the clients send them.</summary>
internal static class ServerApi
{
    /// <summary>
    /// A string body is sent as it stands; any other object is serialized with default options,
    /// which keep property names in PascalCase. The token and sync key go into headers only when
    /// given.
    /// </summary>
    public static async Task<(int Status, JsonElement Json)> SendAsync(CloudServer c, HttpMethod method, string path,
        string? token, object? body = null, string? syncKey = null)
    {
        using var req = new HttpRequestMessage(method, c.BaseUrl + path);
        if (body != null) req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (token != null) req.Headers.Add("X-Auth-Token", token);
        if (syncKey != null) req.Headers.Add("X-Sync-Key", syncKey);
        using var resp = await c.Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement; otherwise Clone gives the root its own copy,
        // independent of the parsed document.
        return ((int)resp.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public static async Task<JsonElement> PostAsync(CloudServer c, string? token, string path, object body)
        => (await SendAsync(c, HttpMethod.Post, path, token, body)).Json;

    public static async Task<JsonElement> GetAsync(CloudServer c, string? token, string path)
        => (await SendAsync(c, HttpMethod.Get, path, token)).Json;

    public static bool Ok(this JsonElement e) => e.GetProperty("ok").GetBoolean();
    /// <summary>
    /// Uses ToString, so numbers and booleans come back as text, such as "2" for an audit level or
    /// "False" for a setting.
    /// </summary>
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ToString();
}

/// <summary>A cloud with the admin, an applicant 张三 (zs) and two auditors 李四 (ls) and 王五 (ww).</summary>
public sealed class StaffCloud : IAsyncLifetime
{
    public CloudServer Cloud { get; } = new(prepare: d => CloudServer.SeedAdmin(d));
    public Dictionary<string, string> Tokens { get; } = new();

    public async Task InitializeAsync()
    {
        // The token from the login with no arguments is kept under "admin" and acts as the
        // operator for the registrations.
        Tokens["admin"] = await Cloud.LoginAsync();
        var staff = new[] { ("zs", "张三"), ("ls", "李四"), ("ww", "王五") };
        foreach (var (acc, name) in staff)
        {
            // Each registration is posted with the admin token and also carries the operator's
            // account and password in the body; each new account's password is "pw-" plus its
            // account.
            await ServerApi.PostAsync(Cloud, Tokens["admin"], "/api/auth/register", new
            {
                OperatorAccount = "admin", OperatorPassword = "admin123", Account = acc, Password = "pw-" + acc, Name = name, Role = "成员"
            });
            Tokens[acc] = await Cloud.LoginAsync(acc, "pw-" + acc);
        }
        // Links display names to accounts as p0 to p2. Vouchers name people by display name, while
        // notices are read per account from system_ conversations.
        await ServerApi.PostAsync(Cloud, Tokens["admin"], "/api/data/people",
            staff.Select((s, i) => new { Id = "p" + i, Name = s.Item2, Account = s.Item1 }).ToArray());
    }

    public Task DisposeAsync() { Cloud.Dispose(); return Task.CompletedTask; }
}

/// <summary>Approvals and attendance on a running NORVALOR.Cloud.</summary>
public class ServerHrTests(StaffCloud staff) : IClassFixture<StaffCloud>
{
    private Task<JsonElement> Post(string who, string path, object body) => ServerApi.PostAsync(staff.Cloud, staff.Tokens[who], path, body);
    private Task<JsonElement> Get(string who, string path) => ServerApi.GetAsync(staff.Cloud, staff.Tokens[who], path);

    /// <summary>
    /// Builds a voucher from applicant zs with auditors ls then ww, separated by a semicolon,
    /// waiting at level 1 on ls. Category, makeup and start date are set only by the make-up case.
    /// </summary>
    private static object Voucher(string id, string title, string category = "Expense", string makeup = "", string date = "") => new
    {
        Id = id, Title = title, Applicant = "张三", State = "待审核", Auditors = "李四;王五", Auditor = "李四", AuditLevel = 1,
        Category = category, Makeup = makeup, StartDate = date
    };

    private async Task<JsonElement> VoucherById(string id)
        => (await Get("admin", "/api/data/vouchers")).EnumerateArray().Single(v => v.Str("Id") == id);

    /// <summary>
    /// Notices to an account are chat messages in the conversation "system_" plus that account; the
    /// admin reads all messages and this keeps only their text.
    /// </summary>
    private async Task<string[]> NoticesTo(string account)
        => (await Get("admin", "/api/data/chatmessages")).EnumerateArray()
            .Where(m => m.Str("ConversationId") == "system_" + account).Select(m => m.Str("Text")).ToArray();

    [Fact]
    public async Task Saving_a_voucher_notifies_its_auditors_and_the_applicant_once()
    {
        Assert.True((await Post("zs", "/api/voucher/save", Voucher("v-save", "出差申请"))).Ok());
        Assert.Contains(await NoticesTo("ls"), t => t.Contains("张三 提交了申请《出差申请》"));
        Assert.Contains(await NoticesTo("ww"), t => t.Contains("张三 提交了申请《出差申请》"));
        var applicant = await NoticesTo("zs");
        // Single rather than Contains: the applicant gets exactly one submission notice.
        Assert.Single(applicant, t => t.Contains("您已提交申请《出差申请》"));

        // Saving it again is an edit: no second notice.
        Assert.True((await Post("zs", "/api/voucher/save", Voucher("v-save", "出差申请"))).Ok());
        Assert.Single(await NoticesTo("zs"), t => t.Contains("您已提交申请《出差申请》"));
        Assert.Equal("待审核", (await VoucherById("v-save")).Str("State"));
    }

    [Fact]
    public async Task Approval_walks_the_levels_writes_the_makeup_record_and_a_rejection_ends_it()
    {
        await Post("zs", "/api/voucher/save", Voucher("v-mk", "补卡申请", "Makeup", "上班|09:05", "2025-01-06"));
        // ww is the second-level auditor, so approving at level 1 fails and the error names the
        // current auditor.
        var early = await Post("ww", "/api/voucher/approve", new { Id = "v-mk", State = "已通过" });
        Assert.False(early.Ok());
        Assert.Contains("李四", early.Str("error"));

        Assert.True((await Post("ls", "/api/voucher/approve", new { Id = "v-mk", State = "已通过", Auditor = "李四" })).Ok());
        var mid = await VoucherById("v-mk");
        // Passing level 1 keeps the voucher pending, raises AuditLevel to 2 and moves Auditor to
        // ww, who then gets a notice.
        Assert.Equal(("待审核", "2", "王五"), (mid.Str("State"), mid.Str("AuditLevel"), mid.Str("Auditor")));
        Assert.Contains(await NoticesTo("ww"), t => t.Contains("李四 已通过《补卡申请》第 1 级审核"));

        Assert.True((await Post("ww", "/api/voucher/approve", new { Id = "v-mk", State = "已通过", Auditor = "王五" })).Ok());
        // A second approval of an already approved voucher still answers ok, and the Single below
        // shows it wrote no second attendance record.
        Assert.True((await Post("ww", "/api/voucher/approve", new { Id = "v-mk", State = "已通过", Auditor = "王五" })).Ok());
        Assert.Equal("已通过", (await VoucherById("v-mk")).Str("State"));
        var rec = Assert.Single((await Get("admin", "/api/attendance?account=zs")).GetProperty("records").EnumerateArray(),
            r => r.Str("Id") == "mk_v-mk");
        // Makeup "上班|09:05" with the start date gives Time as that date at 09:05:00 and Type as
        // the part before the bar, under the id "mk_" plus the voucher id.
        Assert.Equal(("2025-01-06 09:05:00", "上班"), (rec.Str("Time"), rec.Str("Type")));

        await Post("zs", "/api/voucher/save", Voucher("v-rj", "采购申请"));
        // A rejection at level 1 ends the voucher at once; level 2 is never reached, and the
        // applicant is told.
        Assert.True((await Post("ls", "/api/voucher/approve", new { Id = "v-rj", State = "已驳回", Auditor = "李四" })).Ok());
        Assert.Equal("已驳回", (await VoucherById("v-rj")).Str("State"));
        Assert.Contains(await NoticesTo("zs"), t => t.Contains("《采购申请》已被驳回"));
    }

    [Fact]
    public async Task Checkin_is_saved_under_the_data_root_and_listed_per_account()
    {
        // The check-in names its account in the body, here ck, which need not be the logged-in
        // account zs.
        var saved = await Post("zs", "/api/attendance/checkin", new
        {
            Account = "ck", Name = "打卡人", Time = "2025-02-03 08:58:00", Type = "上班", Latitude = 31.2, Longitude = 121.5, Address = "上海"
        });
        Assert.True(saved.Ok());
        var rec = Assert.Single((await Get("zs", "/api/attendance?account=ck")).GetProperty("records").EnumerateArray());
        Assert.Equal(("上海", 31.2), (rec.Str("Address"), rec.GetProperty("Latitude").GetDouble()));
        // The record is stored in attendances.json under the data root.
        Assert.Contains("\"ck\"", File.ReadAllText(Path.Combine(staff.Cloud.DataRoot, "attendances.json")));

        var noAccount = await ServerApi.SendAsync(staff.Cloud, HttpMethod.Post, "/api/attendance/checkin", staff.Tokens["zs"], new { Type = "上班" });
        // A check-in without an Account is refused with 400.
        Assert.Equal(400, noAccount.Status);
    }

    [Fact]
    public async Task Overtime_per_month_follows_the_settings_and_counts_past_midnight()
    {
        // Overtime is counted from 18:30, after the 18:00 end of work, and weekend days are left
        // out.
        var set = await Post("admin", "/api/attendance/settings",
            new { WorkStartTime = "09:00", WorkEndTime = "18:00", OvertimeStartTime = "18:30", CountWeekendOvertime = false });
        Assert.True(set.Ok());
        var got = await Get("zs", "/api/attendance/settings");
        Assert.Equal(("09:00", "18:30", "False"), (got.Str("workStartTime"), got.Str("overtimeStartTime"), got.Str("countWeekendOvertime")));

        // Worked sums: 18:30 to 20:30 is 120 minutes, and 18:30 to 01:30 the next day is 420
        // because the span crosses midnight. The Saturday pair is skipped by the settings, and the
        // May pair by the month filter.
        foreach (var (time, type) in new[]
        {
            ("2025-04-01 08:55:00", "上班"), ("2025-04-01 20:30:00", "下班"),   // 120 min
            ("2025-04-02 08:50:00", "上班"), ("2025-04-03 01:30:00", "下班"),   // after midnight: 420 min
            ("2025-04-05 09:00:00", "上班"), ("2025-04-05 22:00:00", "下班"),   // Saturday, not counted
            ("2025-05-06 09:00:00", "上班"), ("2025-05-06 21:00:00", "下班"),   // other month
        })
            await Post("zs", "/api/attendance/checkin", new { Account = "ot", Name = "加班人", Time = time, Type = type });

        var ot = await Get("zs", "/api/attendance/overtime?account=ot&month=2025-04");
        Assert.Equal(new[] { "2025-04-01", "2025-04-02" }, ot.GetProperty("details").EnumerateArray().Select(d => d.Str("date")));
        // Two valid days, and 120 + 420 = 540 minutes.
        Assert.Equal(("2", "540"), (ot.Str("validDays"), ot.Str("totalMinutes")));
    }
}
