using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Host.Server;
using NORVALOR.Host.Services;
using NORVALOR.Shared;

namespace NORVALOR.Tests;

/// <summary>
/// The rules the host window's pages rest on: the licence state and gate, the licence-site client,
/// the LAN account/sync service, and the share roots taken from the settings.
/// ActivationStore is static and AppServer reads it per request, so these run in the engine
/// collection (one at a time with the other in-process servers) and put the state back after.
/// </summary>
[Collection("engine")]
public class HostRulesTests
{
    private static ActivationStore.ActivationState State => ActivationStore.State;

    private static void SetLicence(bool gate, string account = "", string plan = "", string token = "", string lastVerify = "", int graceDays = 30)
    {
        State.EnableLicenseGate = gate;
        State.Account = account;
        State.Plan = plan;
        State.HostToken = token;
        State.LastVerifyUtc = lastVerify;
        State.GraceDays = graceDays;
    }

    private static string DaysAgo(double days) => DateTime.UtcNow.AddDays(-days).ToString("o");

    private static void SetLicensed() => SetLicence(true, "acc", "paid", "tok", LicenseClock.NowUtc());

    [Fact]
    public void Activation_status_follows_the_gate_order_and_the_grace_window()
    {
        try
        {
            SetLicence(gate: false);
            Assert.Equal(HostLicenseStatus.Licensed, ActivationStore.Status);   // gate never enabled: legacy upgrade
            SetLicence(true);
            Assert.Equal(HostLicenseStatus.NotConfigured, ActivationStore.Status);
            SetLicence(true, "acc", "unpaid");
            Assert.Equal(HostLicenseStatus.Unpaid, ActivationStore.Status);
            SetLicence(true, "acc", "blocked", "tok", LicenseClock.NowUtc());
            Assert.Equal(HostLicenseStatus.Blocked, ActivationStore.Status);
            SetLicence(true, "acc", "trial", "tok", LicenseClock.NowUtc());
            Assert.Equal(HostLicenseStatus.NotConfigured, ActivationStore.Status);
            SetLicence(true, "acc", "paid");
            Assert.Equal(HostLicenseStatus.SessionExpired, ActivationStore.Status);
            SetLicence(true, "acc", "paid", "tok");
            Assert.Equal(HostLicenseStatus.GraceExpired, ActivationStore.Status);
            SetLicensed();
            Assert.True(ActivationStore.BusinessOpen);

            SetLicence(true, "acc", "paid", "tok", DaysAgo(29.9));
            Assert.True(ActivationStore.BusinessOpen);
            SetLicence(true, "acc", "paid", "tok", DaysAgo(30.1));
            Assert.Equal(HostLicenseStatus.GraceExpired, ActivationStore.Status);
            SetLicence(true, "acc", "paid", "tok", DaysAgo(30.1), graceDays: 45);
            Assert.True(ActivationStore.BusinessOpen);
            SetLicence(true, "acc", "paid", "tok", DaysAgo(30.1), graceDays: 0);   // 0 falls back to 30 days
            Assert.False(ActivationStore.BusinessOpen);
            SetLicence(true, "acc", "paid", "tok", DaysAgo(-1));   // later than now: a clock set back
            Assert.Equal(HostLicenseStatus.GraceExpired, ActivationStore.Status);
            SetLicence(true, "acc", "paid", "tok", "garbage");
            Assert.Equal(HostLicenseStatus.GraceExpired, ActivationStore.Status);
        }
        finally { SetLicence(gate: false); }
    }

    [Fact]
    public async Task Licence_gate_answers_451_on_business_routes_while_health_and_cloudinfo_stay_open()
    {
        var server = new AppServer();
        var port = CloudServer.FreePort();
        server.Start(new List<string> { Path.Combine(InProcess.DataRoot, "gate-share") }, port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        async Task<JsonElement> Json(HttpResponseMessage r)
        {
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
        }
        try
        {
            SetLicence(true, "acc", "paid", "tok", DaysAgo(31));
            foreach (var resp in new[]
                     {
                         await http.PostAsJsonAsync("/api/auth/login", new { Account = "x", Password = "y" }),
                         await http.GetAsync("/api/files?path="),
                         await http.GetAsync("/api/data/all"),
                         await http.GetAsync("/ws/sync"),
                     })
            {
                var body = await Json(resp);
                Assert.False(body.GetProperty("Ok").GetBoolean());
                Assert.Equal(451, body.GetProperty("Code").GetInt32());
            }
            Assert.True((await Json(await http.GetAsync("/api/health"))).GetProperty("LicenseLocked").GetBoolean());
            var info = await Json(await http.GetAsync("/api/cloudinfo"));
            Assert.True(info.GetProperty("Ok").GetBoolean());
            Assert.True(info.GetProperty("LicenseLocked").GetBoolean());

            // The gate is read per request: once licensed, login answers on its own terms.
            SetLicensed();
            var login = await Json(await http.PostAsJsonAsync("/api/auth/login", new { Account = "nobody", Password = "wrong" }));
            Assert.False(login.GetProperty("Ok").GetBoolean());
            Assert.False(login.TryGetProperty("Code", out _));
            Assert.False((await Json(await http.GetAsync("/api/health"))).GetProperty("LicenseLocked").GetBoolean());
        }
        finally
        {
            SetLicence(gate: false);
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task Site_refusal_locks_the_host_and_an_unreachable_site_keeps_the_grace()
    {
        var port = CloudServer.FreePort();
        var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{port}/");
        site.Start();
        var paths = new List<string>();
        // A stand-in for the maker's site that refuses everything.
        _ = Task.Run(async () =>
        {
            while (site.IsListening)
            {
                var ctx = await site.GetContextAsync();
                lock (paths) paths.Add(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = 401;
                var body = Encoding.UTF8.GetBytes("{\"ok\":false,\"message\":\"会话无效\"}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var activationFile = Path.Combine(AppContext.BaseDirectory, "host_activation.json");   // ActivationStore.Save writes next to the exe
        var hadFile = File.Exists(activationFile);
        var oldSite = ConfigService.Current.SiteBaseUrl;
        try
        {
            Assert.Null(SiteClient.HostVerify("", "tok", "m"));   // no site configured
            ConfigService.Current.SiteBaseUrl = $"http://127.0.0.1:{CloudServer.FreePort()}";
            SetLicensed();
            Assert.Equal("ok", await HostLicense.VerifyNowAsync());   // unreachable: offline grace continues
            Assert.True(ActivationStore.BusinessOpen);

            ConfigService.Current.SiteBaseUrl = $"http://127.0.0.1:{port}";
            var login = SiteClient.HostLogin(HostLicense.SiteBase, "acc", "pw", "m", "pc")!;
            Assert.False(login.Ok);
            Assert.Equal(401, login.Code);
            Assert.Equal("会话无效", login.Message);
            Assert.Null(login.DataAs<SiteHostLoginData>());

            Assert.Equal("session-expired", await HostLicense.VerifyNowAsync());
            Assert.Equal("", State.HostToken);
            Assert.False(ActivationStore.BusinessOpen);
            lock (paths) Assert.Equal(new[] { "/api/host/login", "/api/host/verify" }, paths);
        }
        finally
        {
            site.Stop();
            ConfigService.Current.SiteBaseUrl = oldSite;
            SetLicence(gate: false);
            if (!hadFile) File.Delete(activationFile);
        }
    }

    [Fact]
    public void Account_service_pulls_changed_tables_and_applies_pushes()
    {
        AuthService.Instance.Register("同步用户", "sync-user", "sync-pw", "成员");
        var port = CloudServer.FreePort();
        var addr = $"127.0.0.1:{port}";
        AccountServerService.LockedHint = () => ActivationStore.BusinessOpen ? null : ActivationStore.StatusHint;   // as the host sets it
        AccountServerService.Instance.Start(port);
        var person = new PersonItem { Id = "p-sync", Name = "同步人", Account = "sync-user", PasswordHash = "HASH", Salt = "SALT" };
        AppDataService.Instance.People.Add(person);
        try
        {
            SetLicence(true);   // licence gate closed: 8123 refuses with the 451 hint
            var locked = AccountServerService.RequestSyncPull(addr, "sync-user", "sync-pw", new());
            Assert.False(locked.Ok);
            Assert.Equal(ActivationStore.StatusHint, locked.Error);
            Assert.Empty(locked.Tables);
            Assert.False(AccountServerService.RequestSyncPush(addr, "sync-user", "sync-pw", SyncTables.Departments, "upsert", "[]").Ok);
            SetLicensed();

            var first = AccountServerService.RequestSyncPull(addr, "sync-user", "sync-pw", new());
            Assert.True(first.Ok, first.Error);
            Assert.Equal(SyncTables.All.OrderBy(t => t), first.Tables.Keys.OrderBy(t => t));
            var pulled = JsonSerializer.Deserialize<List<PersonItem>>(first.Tables[SyncTables.People])!.Single(p => p.Id == "p-sync");
            Assert.Equal(("同步人", "", ""), (pulled.Name, pulled.PasswordHash, pulled.Salt));   // no hash or salt leaves 8123
            Assert.Equal("HASH", person.PasswordHash);
            Assert.Empty(AccountServerService.RequestSyncPull(addr, "sync-user", "sync-pw", first.Versions).Tables);

            var dept = new DepartmentItem { Id = "d-sync", Name = "同步部" };
            var push = AccountServerService.RequestSyncPush(addr, "sync-user", "sync-pw", SyncTables.Departments, "upsert",
                JsonSerializer.Serialize(new[] { dept }));
            Assert.True(push.Ok, push.Error);
            Assert.Contains(AppDataService.Instance.Departments, d => d.Id == "d-sync" && d.Name == "同步部");
            var changed = AccountServerService.RequestSyncPull(addr, "sync-user", "sync-pw", first.Versions);
            Assert.Equal(new[] { SyncTables.Departments }, changed.Tables.Keys);
            Assert.Equal(push.NewVersion, changed.Versions[SyncTables.Departments]);

            Assert.True(AccountServerService.RequestSyncPush(addr, "sync-user", "sync-pw", SyncTables.Departments, "delete",
                JsonSerializer.Serialize(new[] { "d-sync" })).Ok);
            Assert.DoesNotContain(AppDataService.Instance.Departments, d => d.Id == "d-sync");

            Assert.False(AccountServerService.RequestSyncPull(addr, "sync-user", "wrong", new()).Ok);
            Assert.False(AccountServerService.RequestSyncPush(addr, "sync-user", "sync-pw", "Nope", "replace", "[]").Ok);
        }
        finally
        {
            AccountServerService.Instance.Stop();
            AccountServerService.LockedHint = null;
            SetLicence(gate: false);
            AppDataService.Instance.People.Remove(person);
            AuthService.Instance.DeleteUser("sync-user");
        }
        Assert.False(AccountServerService.RequestSyncPull(addr, "sync-user", "sync-pw", new()).Ok);   // stopped: an error, not a throw
    }

    [Fact]
    public async Task Shared_disks_from_the_settings_become_the_running_servers_share_roots()
    {
        var settings = SettingsService.Instance;
        var old = settings.SharedDisks;
        var a = Path.Combine(InProcess.DataRoot, "roots-a");
        var b = Path.Combine(InProcess.DataRoot, "roots-b");
        var server = new AppServer();
        var port = CloudServer.FreePort();
        server.Start(new List<string> { a }, port);
        try
        {
            // The settings page saves the disks; the host window copies them into host_config's
            // ShareRoots and hands those to the running server.
            settings.SharedDisks = new List<string> { a, Path.Combine(b, "..", "roots-b"), b };
            settings.Save();
            settings.Load();
            var cfg = new AppConfig { ShareRoots = settings.SharedDisks.ToList() };
            server.UpdateShareRoots(cfg.ShareRoots);

            Assert.Equal(new[] { a, b }, server.ShareRoots);
            Assert.True(Directory.Exists(b));
            using var http = new HttpClient();
            var health = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/api/health")).RootElement;
            Assert.Equal(new[] { a, b }, health.GetProperty("ShareRoots").EnumerateArray().Select(e => e.GetString()));
        }
        finally
        {
            settings.SharedDisks = old;
            settings.Save();
            await server.StopAsync();
        }
    }
}
