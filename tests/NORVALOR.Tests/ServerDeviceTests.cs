/*
 * Tests phone binding, remote power-off, host push endpoints, log intake and LAN discovery against
 * a cloud server started by the DeviceCloud fixture. DeviceCloud seeds the admin and writes a
 * bindings.json holding one binding prepared twenty minutes earlier, so the expiry case can be
 * tested without waiting. The token is obtained in InitializeAsync, which xUnit runs before the
 * class's tests. Requests go through ServerApi with that token. BindAsync chains prepare and
 * register for one pc, so the power-off test starts from bound machines.
 */
using System.Net;
using System.Text.Json;
using NORVALOR.Shared;

namespace NORVALOR.Tests;

/// <summary>A cloud with the admin and a binding QR code that was prepared 20 minutes ago.</summary>
public sealed class DeviceCloud : IAsyncLifetime
{
    /// <summary>
    /// The callback receives the data folder path. It seeds the admin there and writes the bindings
    /// file.
    /// </summary>
    public CloudServer Cloud { get; } = new(prepare: d =>
    {
        CloudServer.SeedAdmin(d);
        // PreparedAt is local time in the yyyy-MM-dd HH:mm:ss form. Being twenty minutes old makes
        // the pc-old binding count as expired in the binding test.
        File.WriteAllText(Path.Combine(d, "bindings.json"), JsonSerializer.Serialize(new[]
        {
            new { Id = "old", PcId = "pc-old", PcName = "OLD-PC", PcAccount = "zs", BindToken = "tk-old", Status = "Prepared",
                  PreparedAt = DateTime.Now.AddMinutes(-20).ToString("yyyy-MM-dd HH:mm:ss") }
        }));
    });
    /// <summary>
    /// Empty until InitializeAsync has finished.
    /// </summary>
    public string Token { get; private set; } = "";

    public async Task InitializeAsync() => Token = await Cloud.LoginAsync();
    /// <summary>
    /// Disposes the server synchronously and returns an already completed task.
    /// </summary>
    public Task DisposeAsync() { Cloud.Dispose(); return Task.CompletedTask; }
}

/// <summary>Phone binding, remote power-off, templates and host info from the host, logs, LAN discovery.</summary>
public class ServerDeviceTests(DeviceCloud dc) : IClassFixture<DeviceCloud>
{
    private Task<JsonElement> Post(string path, object body) => ServerApi.PostAsync(dc.Cloud, dc.Token, path, body);
    private Task<JsonElement> Get(string path) => ServerApi.GetAsync(dc.Cloud, dc.Token, path);

    private async Task<JsonElement> BindAsync(string pcId, string pcName, string account)
    {
        // The bind token is tk- plus the pc id in both calls, so prepare and register match.
        Assert.True((await Post("/api/bind/prepare", new { PcId = pcId, PcName = pcName, Macs = "00-11", BindToken = "tk-" + pcId, Account = account })).Ok());
        return await Post("/api/bind/register", new { Account = account, PcId = pcId, BindToken = "tk-" + pcId, PhoneDevice = "phone" });
    }

    [Fact]
    public async Task Phone_binds_a_prepared_pc_in_time_lists_it_and_unbinds()
    {
        Assert.True((await Post("/api/bind/prepare", new { PcId = "pc-1", PcName = "PC-ONE", BindToken = "tk-1", Account = "zs" })).Ok());
        // Register must fail for a different account, for a wrong token and for the expired seeded
        // pc-old.
        Assert.Contains("不一致", (await Post("/api/bind/register", new { Account = "ls", PcId = "pc-1", BindToken = "tk-1" })).Str("error"));
        Assert.False((await Post("/api/bind/register", new { Account = "zs", PcId = "pc-1", BindToken = "wrong" })).Ok());
        Assert.Contains("已过期", (await Post("/api/bind/register", new { Account = "zs", PcId = "pc-old", BindToken = "tk-old" })).Str("error"));

        var bound = await Post("/api/bind/register", new { Account = "zs", PcId = "pc-1", BindToken = "tk-1", PhoneDevice = "phone" });
        Assert.Equal("Bound", bound.GetProperty("binding").Str("Status"));
        // Assert.Single needs exactly one binding for zs, so no other test in the class may bind
        // account zs.
        var listed = Assert.Single((await Get("/api/bind/list?account=zs")).GetProperty("bindings").EnumerateArray());
        Assert.Equal(("pc-1", "Bound"), (listed.Str("PcId"), listed.Str("Status")));
        Assert.Contains("pc-1", File.ReadAllText(Path.Combine(dc.Cloud.DataRoot, "bindings.json")));

        Assert.True((await Post("/api/bind/unbind", new { Account = "zs", PcId = "pc-1" })).Ok());
        // The second unbind fails because the binding is already gone.
        Assert.False((await Post("/api/bind/unbind", new { Account = "zs", PcId = "pc-1" })).Ok());
        Assert.Empty((await Get("/api/bind/list?account=zs")).GetProperty("bindings").EnumerateArray());
    }

    [Fact]
    public async Task Power_off_reaches_a_bound_pc_only_while_online_and_the_pc_polls_and_acks()
    {
        Assert.True((await BindAsync("pc-2", "PC-TWO", "admin")).Ok());
        // pc-2 is bound to admin and pc-3 to account pw.
        Assert.True((await BindAsync("pc-3", "PC-THREE", "pw")).Ok());
        Assert.Contains("离线", (await Post("/api/power/off", new { PcId = "pc-2" })).Str("error"));
        // Before any heartbeat, power-off for pc-2 is reported offline. pc-3, bound to the other
        // account, gives a not-found error.
        Assert.Contains("未找到", (await Post("/api/power/off", new { PcId = "pc-3" })).Str("error"));

        // A token-free health GET with device=PC-TWO is what makes PC-TWO show up as online.
        // Power-off is addressed by pc id, while the pc polls by its name.
        await dc.Cloud.Http.GetStringAsync(dc.Cloud.BaseUrl + "/api/health?device=PC-TWO&user=pw&version=0.2.0");
        Assert.Contains((await Get("/api/devices/online")).GetProperty("devices").EnumerateArray(), d => d.Str("Device") == "PC-TWO");
        Assert.True((await Post("/api/power/off", new { PcId = "pc-2" })).Ok());
        // The pc receives shutdown once. After its ack, the command is empty.
        Assert.Equal("shutdown", (await Get("/api/power/command?pcName=PC-TWO")).Str("command"));
        Assert.True((await Post("/api/power/command/ack", new { PcName = "PC-TWO", Ok = true })).Ok());
        Assert.Equal("", (await Get("/api/power/command?pcName=PC-TWO")).Str("command"));
    }

    [Fact]
    public async Task Host_pushes_templates_and_hostinfo_only_with_the_sync_key()
    {
        var body = new { templates = new[] { new { Id = "tpl-1", Name = "钢板" } } };
        // With no sync key, or with a wrong key as the trailing argument, the push gives 401.
        Assert.Equal(401, (await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/cloud/templates", null, body)).Status);
        Assert.Equal(401, (await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/cloud/templates", null, body, "wrong")).Status);
        // The key is read from sync.key in the data root and trimmed of surrounding whitespace.
        var key = File.ReadAllText(Path.Combine(dc.Cloud.DataRoot, "sync.key")).Trim();
        Assert.Equal(200, (await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/cloud/templates", null, body, key)).Status);
        // The accepted template is written to Materials/tpl-1.json and is then listed by
        // /api/templates.
        Assert.True(File.Exists(Path.Combine(dc.Cloud.DataRoot, "Materials", "tpl-1.json")));
        Assert.Contains((await Get("/api/templates")).GetProperty("templates").EnumerateArray(), t => t.Str("Name") == "钢板");

        var info = new { cloudUrl = "http://cloud.test", publicHostUrl = "http://host.test:18080", cloudConnected = true };
        Assert.Equal(401, (await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/cloud/hostinfo", null, info, "wrong")).Status);
        Assert.Equal(200, (await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/cloud/hostinfo", null, info, key)).Status);
        var cloudinfo = await ServerApi.GetAsync(dc.Cloud, null, "/api/cloudinfo");
        // Host info pushed with the key shows up in the anonymous cloudinfo reply. The connected
        // flag is compared as the text True.
        Assert.Equal(("http://host.test:18080", "True"), (cloudinfo.Str("PublicHostUrl"), cloudinfo.Str("CloudConnected")));
    }

    [Fact]
    public async Task Client_share_and_sync_logs_land_under_the_data_root_and_log_upload_resumes_at_its_offset()
    {
        // The share and sync log endpoints take a bare string body, while the client log takes
        // fields such as Level.
        await Post("/api/clientlog", new { Device = "PC9", User = "zs", Level = "WARN", Message = "client-line" });
        await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/sharelog", dc.Token, "share-line");
        await ServerApi.SendAsync(dc.Cloud, HttpMethod.Post, "/api/datasynclog", dc.Token, "sync-line");
        var logs = Path.Combine(dc.Cloud.DataRoot, "logs");
        // All files under logs are joined, so the test does not depend on which file each line
        // lands in.
        var text = string.Join("\n", Directory.GetFiles(logs).Select(File.ReadAllText));
        Assert.All(new[] { "[WARN] client-line", "share-line", "sync-line" }, s => Assert.Contains(s, text));

        // Each upload returns the stored size: 3 after abc at offset 0, then 6 after def at offset
        // 3, leaving abcdef in the file.
        Assert.Equal("3", (await Post("/api/logupload", new { Device = "PC9", Filename = "app.log", Offset = 0, Content = "abc" })).Str("size"));
        Assert.Equal("6", (await Post("/api/logupload", new { Device = "PC9", Filename = "app.log", Offset = 3, Content = "def" })).Str("size"));
        Assert.Equal("abcdef", File.ReadAllText(Path.Combine(logs, "upload", "PC9", "app.log")));
        // An offset that is not the stored size starts the file again.
        Assert.Equal("1", (await Post("/api/logupload", new { Device = "PC9", Filename = "app.log", Offset = 1, Content = "X" })).Str("size"));
    }

    [Fact]
    public async Task Discovery_responder_answers_a_scan_on_this_machine()
    {
        // A free port and a loopback target keep the scan on this machine. Both are static
        // settings on Discovery.
        Discovery.UdpPort = FreeUdpPort();
        Discovery.ScanTarget = IPAddress.Loopback;
        using var responder = Discovery.StartResponder("norvalor-test-host", 8085);
        Assert.NotNull(responder);
        // ScanAsync is given 1500, and exactly one host must answer, with the loopback address,
        // port 8085 and the responder's name.
        var host = Assert.Single(await Discovery.ScanAsync(1500));
        Assert.Equal(("127.0.0.1", 8085, "norvalor-test-host"), (host.Ip, host.Port, host.HostName));
    }

    private static int FreeUdpPort()
    {
        // Binding loopback port 0 lets the OS assign a free port, which is read back before the
        // socket is released.
        using var u = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }
}
