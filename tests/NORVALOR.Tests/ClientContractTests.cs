extern alias client;
using System.Net.Http.Json;
using System.Text.Json;
using client::LanCollab.Desktop.Models;
using client::LanCollab.Desktop.Services;

namespace NORVALOR.Tests;

/// <summary>
/// The client's own service classes (NORVALOR.Client's files, compiled into NORVALOR.ClientLink)
/// against a real NORVALOR.Cloud on 127.0.0.1, as the client uses them after login.
/// </summary>
[Collection("client")] // shares the client singletons with MeetingTests
public sealed class ClientContractTests : IClassFixture<ClientContractTests.Host>
{
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>One server; the client logs in as the seeded admin, a second device has its own token.</summary>
    public sealed class Host : IDisposable
    {
        public CloudServer Cloud { get; } = new(prepare: d =>
        {
            CloudServer.SeedAdmin(d);
            // The host's record of its cloud link, which /api/cloudinfo reports.
            File.WriteAllText(Path.Combine(d, "hostinfo.json"),
                """{"cloudUrl":"http://127.0.0.1:9","publicHostUrl":"http://127.0.0.1:7","cloudConnected":true}""");
        });

        public HttpClient Other { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

        public Host()
        {
            var login = NorvalorApiClient.Instance.LoginAsync(Cloud.BaseUrl, "admin", "admin123").GetAwaiter().GetResult();
            Assert.True(login.Ok, login.Error);
            Other.DefaultRequestHeaders.Add("X-Auth-Token", Cloud.LoginAsync().GetAwaiter().GetResult());
            // As app.cs starts the client: no local database, every table lives on the host.
            DatabaseService.DisableLocalDb = true;
            AppDataService.Instance.UseRemoteStore = true;
            AppDataService.Instance.Initialize();
        }

        public async Task<List<JsonElement>> Table(string table)
            => (await Other.GetFromJsonAsync<List<JsonElement>>(Cloud.BaseUrl + "/api/data/" + table))!;

        public async Task Post(string path, object body)
            => (await Other.PostAsJsonAsync(Cloud.BaseUrl + path, body)).EnsureSuccessStatusCode();

        public void Dispose()
        {
            DataSyncClient.Instance.Dispose();
            Cloud.Dispose();
            Other.Dispose();
        }
    }

    private readonly Host _host;

    public ClientContractTests(Host host) => _host = host;

    private static Task PushOf(string table)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string>? handler = null;
        handler = t =>
        {
            if (t != table) return;
            AppDataService.Instance.RemoteTableChanged -= handler;
            tcs.TrySetResult();
        };
        AppDataService.Instance.RemoteTableChanged += handler;
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Remote_store_loads_all_data_sends_saves_and_takes_the_hosts_pushes()
    {
        var data = AppDataService.Instance;
        var api = NorvalorApiClient.Instance;

        // Load: what another device saved is in GET /api/data/all.
        await _host.Post("/api/data/departments", new[] { new { Id = "d1", Name = "研发部", SortOrder = 1 } });
        data.ApplyRemoteData(await api.GetDataAllAsync());
        Assert.Contains(data.Departments, d => d.Name == "研发部");

        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DataSyncClient.Instance.Connected += () => connected.TrySetResult();
        DataSyncClient.Instance.Start(api.BaseHttpUrl);
        data.InitRemotePush();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // A whole-table save goes to POST /api/data/meetings; the host pushes the table back.
        var meetingsPushed = PushOf("meetings");
        data.Meetings.Add(new MeetingItem { Id = "m1", Title = "周会" });
        data.SaveMeetings();
        await meetingsPushed;
        Assert.Contains(await _host.Table("meetings"), m => m.GetProperty("Title").GetString() == "周会");
        Assert.Contains(data.Meetings, m => m.Id == "m1");
        // The meeting page's fallback merge: nothing new gives false; an edit the host never got is undone.
        Assert.False(data.MergeMeetingsFromRemote());
        data.Meetings.Single(m => m.Id == "m1").Title = "改";
        Assert.True(data.MergeMeetingsFromRemote());
        Assert.Equal("周会", data.Meetings.Single(m => m.Id == "m1").Title);

        // A single message goes to POST /api/chat/message.
        var chatPushed = PushOf("chatmessages");
        data.AddChatMessage(new ChatMessage { Id = "c-own", Sender = "系统管理员", Text = "收到" }, "conv1");
        await chatPushed;
        Assert.Contains(await _host.Table("chatmessages"), m => m.GetProperty("Id").GetString() == "c-own");

        // A message to this user from another device arrives by push, is announced as new, and its
        // image is fetched on demand; one between two other people is not announced.
        AuthService.Instance.CurrentUser = new UserSession { Account = "admin", Name = "系统管理员" };
        var arrived = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        data.NewRemoteMessage += m => arrived.TrySetResult(m);
        await _host.Post("/api/chat/message", new { Id = "c-else", ConversationId = "cbob~carol", Sender = "bob", Text = "私聊" });
        await _host.Post("/api/chat/message", new { Id = "c-other", ConversationId = "cadmin~lisi", Sender = "李四", Text = "你好", ImageBase64 = Png });
        var message = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("c-other", message.Id);
        Assert.Contains(data.ChatMessages, m => m.Id == "c-own");
        Assert.Equal(Png, api.GetChatImageBase64("c-other"));
    }

    [Fact]
    public async Task Client_reads_the_replies_under_the_names_the_server_sends()
    {
        var api = NorvalorApiClient.Instance;

        // A plain IP:port address, as typed at login, is where the login goes.
        Assert.True((await api.LoginAsync($"127.0.0.1:{_host.Cloud.Port}", "admin", "admin123")).Ok);

        // /api/cloudinfo, as LoginWindow and PcLicenseService read it.
        var (connected, cloudUrl, _) = await api.FetchCloudInfoAsync(_host.Cloud.BaseUrl);
        Assert.True(connected);
        Assert.Equal("http://127.0.0.1:9", cloudUrl);
        Assert.Equal("http://127.0.0.1:7", api.HostPublicUrl);
        var scope = await PcLicenseService.Instance.FetchHostScopeAsync(_host.Cloud.BaseUrl);
        Assert.True(scope.Ok, scope.Message);

        // Attendance settings and overtime statistics.
        Assert.True(api.PushAttendanceSettings("08:30", "17:30", "18:30", false));
        Assert.Equal("08:30", api.GetAttendanceSettings()!.WorkStartTime);
        await _host.Post("/api/attendance/checkin", new { Account = "admin", Name = "系统管理员", Time = "2025-04-01 08:55:00", Type = "上班" });
        await _host.Post("/api/attendance/checkin", new { Account = "admin", Name = "系统管理员", Time = "2025-04-01 20:30:00", Type = "下班" });
        var overtime = api.GetOvertimeStats("admin", "2025-04");
        Assert.True(overtime!.Ok);
        var day = Assert.Single(overtime.Days);
        Assert.Equal(("2025-04-01", "20:30", 120), (day.Date, day.EndTime, day.Minutes));

        // Phone binding and the online device list.
        Assert.Equal((true, (string?)null), api.BindPrepare("pc-1", "PC-1", "00-11-22-33-44-55", "tok-1", "admin"));
        Assert.Contains(api.GetBindings(null)!.Items, b => b.PcId == "pc-1");
        await _host.Other.GetAsync(_host.Cloud.BaseUrl + "/api/health?device=pc-1&user=admin&version=1.0");   // a device's heartbeat
        Assert.Contains(api.GetOnlineDevices()!, d => d.Device == "pc-1" && d.User == "admin");

        // Approval: the approver's name reaches the host's record.
        await _host.Post("/api/data/vouchers", new[] { new { Id = "v1", Title = "报销", State = "待审核", Auditor = "admin", Applicant = "admin" } });
        AuthService.Instance.CurrentUser = new UserSession { Account = "admin", Name = "系统管理员" };
        Assert.Equal((true, (string?)null), api.ApproveVoucher("v1", "已通过"));
        var voucher = (await _host.Table("vouchers")).Single(v => v.GetProperty("Id").GetString() == "v1");
        Assert.Equal("系统管理员", voucher.GetProperty("ActualAuditor").GetString());

        // Diagnostics: a client log line reaches the host under this account, and the local log
        // files are uploaded with the session token.
        ClientDiagnostics.Log("WARN", "contract-line");
        var logs = Path.Combine(_host.Cloud.DataRoot, "logs");
        for (var i = 0; i < 50 && !Directory.GetFiles(logs, "clientlog-*").Any(f => File.ReadAllText(f).Contains("[admin] [WARN] contract-line")); i++)
            await Task.Delay(200);
        Assert.Contains(Directory.GetFiles(logs, "clientlog-*"), f => File.ReadAllText(f).Contains("[admin] [WARN] contract-line"));
        await LogAutoUploader.UploadAllAsync();
        Assert.Contains("contract-line", File.ReadAllText(Path.Combine(logs, "upload", Environment.MachineName, $"clientlog-{DateTime.Now:yyyy-MM-dd}.txt")));

        // Avatar upload: the host's reply names the stored file.
        var image = Path.Combine(_host.Cloud.DataRoot, "me.png");
        File.WriteAllBytes(image, Convert.FromBase64String(Png));
        var (ok, error, file) = await AvatarService.Instance.UploadAsync(new PersonItem { Account = "admin" }, image);
        Assert.True(ok, error);
        Assert.StartsWith("custom_admin_", file);

        // Share link: the host gives a short code for a file the client put on the shared disk.
        Assert.True((await api.Files.UploadAsync("", image)).ok);
        Assert.NotNull(await api.Files.ShortenShareAsync("me.png", "all", 0));
    }
}
