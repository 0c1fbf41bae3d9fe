/*
 * Runs end-to-end HTTP tests against one running cloud server per test class, shared through an
 * xUnit class fixture. LoggedInCloud starts the server with a seeded admin and logs in once
 * through an anonymous client. It keeps the resulting token in a second client. Its static Read,
 * Post and Get helpers turn every response body into a JsonElement, whatever the status code.
 * MemberAsync has the admin register a further account and returns a client logged in as that
 * account, so tests can compare admin and member rights. Because the fixture is shared, server
 * state builds up across the tests of a class, and each test picks its own account names.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NORVALOR.Tests;

/// <summary>One NORVALOR.Cloud per test class, with the seeded admin logged in.</summary>
public sealed class LoggedInCloud : IDisposable
{
    /// <summary>
    /// The server is created in the field initializer, before the constructor body runs, so BaseUrl
    /// is ready when the constructor builds its clients. The prepare callback hands its argument to
    /// SeedAdmin to create the admin account.
    /// </summary>
    public CloudServer Server { get; } = new(prepare: d => CloudServer.SeedAdmin(d));
    /// <summary>Carries the admin's token.</summary>
    public HttpClient Http { get; }
    /// <summary>Carries no token.</summary>
    public HttpClient Anon { get; }
    public string Token { get; }
    public string ShareSigSecret { get; }
    /// <summary>
    /// Tests expect the health endpoint to report this folder as its first share root, and they use
    /// it as the disk path in the share configuration.
    /// </summary>
    public string ShareRoot => Path.Combine(Server.DataRoot, "share");

    public LoggedInCloud()
    {
        Anon = new HttpClient { BaseAddress = new Uri(Server.BaseUrl) };
        // A constructor cannot await, so the login is forced synchronously with
        // GetAwaiter().GetResult(). If the reply has no Token property, GetProperty throws and the
        // fixture, and with it every test in the class, fails.
        var login = Post(Anon, "/api/auth/login", new { Account = "admin", Password = "admin123" }).GetAwaiter().GetResult();
        Token = login.GetProperty("Token").GetString()!;
        // A later test checks that this value equals the contents of share_sig.key under the data
        // root.
        ShareSigSecret = login.GetProperty("ShareSigSecret").GetString()!;
        Http = Client(Token);
    }

    /// <summary>
    /// Each call builds a new HttpClient that sends the given token in the X-Auth-Token header. The
    /// fixture disposes only Http and Anon, not the clients returned here.
    /// </summary>
    public HttpClient Client(string token)
    {
        var c = new HttpClient { BaseAddress = new Uri(Server.BaseUrl) };
        c.DefaultRequestHeaders.Add("X-Auth-Token", token);
        return c;
    }

    /// <summary>
    /// The whole body is parsed as JSON without looking at the status code, so a reply that is not
    /// JSON makes JsonDocument.Parse throw.
    /// </summary>
    public static async Task<JsonElement> Read(HttpResponseMessage r)
        => JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Posts body as JSON and returns the parsed reply, so callers read flags such as Ok or Error
    /// from it rather than from the status code.
    /// </summary>
    public static async Task<JsonElement> Post(HttpClient c, string path, object body)
        => await Read(await c.PostAsJsonAsync(path, body));

    public static async Task<JsonElement> Get(HttpClient c, string path) => await Read(await c.GetAsync(path));

    /// <summary>The admin registers an account; its holder logs in.</summary>
    public async Task<HttpClient> MemberAsync(string account, string password = "pw1")
    {
        // Registration needs the operator's account and password in the body as well as the admin
        // token. The assert message carries the raw reply, so a refusal shows its error text.
        var reg = await Post(Http, "/api/auth/register", new { OperatorAccount = "admin", OperatorPassword = "admin123", Account = account, Password = password });
        Assert.True(reg.GetProperty("Ok").GetBoolean(), reg.ToString());
        // The new holder logs in through Anon rather than Http, so the returned client carries
        // only the member's own token.
        var login = await Post(Anon, "/api/auth/login", new { Account = account, Password = password });
        return Client(login.GetProperty("Token").GetString()!);
    }

    /// <summary>
    /// The clients are disposed before the server they point at.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
        Anon.Dispose();
        Server.Dispose();
    }
}

/// <summary>Health, login and accounts, avatars, the share configuration and host paths.</summary>
public class ServerAccountTests(LoggedInCloud cloud) : IClassFixture<LoggedInCloud>
{
    /// <summary>
    /// Reads the PascalCase Ok flag. Some endpoints answer with a lowercase ok instead, and those
    /// are read directly in the tests.
    /// </summary>
    private static bool Ok(JsonElement e) => e.GetProperty("Ok").GetBoolean();

    [Fact]
    public async Task Health_and_cloudinfo_answer_without_a_token_other_api_calls_need_one()
    {
        var health = await LoggedInCloud.Get(cloud.Anon, "/api/health");
        Assert.Equal("ok", health.GetProperty("Status").GetString());
        // ShareRoots[0] must equal ShareRoot, the share folder under the data root.
        Assert.Equal(cloud.ShareRoot, health.GetProperty("ShareRoots")[0].GetString());
        Assert.False(health.GetProperty("LicenseLocked").GetBoolean());
        var info = await LoggedInCloud.Get(cloud.Anon, "/api/cloudinfo");
        Assert.True(Ok(info));
        Assert.False(info.GetProperty("LicenseLocked").GetBoolean());
        // Both a missing header and an unknown token must give 401 on /api/files.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Anon.GetAsync("/api/files")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Client("not-a-token").GetAsync("/api/files")).StatusCode);
    }

    [Fact]
    public async Task Login_refuses_a_wrong_or_empty_password_and_issues_a_working_token()
    {
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "admin", Password = "bad" })));
        // An empty password is refused just as a wrong one is.
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "admin", Password = "" })));
        var login = await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "admin", Password = "admin123" });
        Assert.Equal("管理员", login.GetProperty("Role").GetString());
        // The login reply has a PasswordHash field, and it must come back empty.
        Assert.Equal("", login.GetProperty("PasswordHash").GetString());
        Assert.Equal(cloud.ShareSigSecret, login.GetProperty("ShareSigSecret").GetString());
        Assert.Equal(cloud.ShareSigSecret, File.ReadAllText(Path.Combine(cloud.Server.DataRoot, "share_sig.key")));
        // Contains only checks that the token text appears somewhere in auth_tokens.json, not how
        // that file is structured.
        Assert.Contains(login.GetProperty("Token").GetString()!, File.ReadAllText(Path.Combine(cloud.Server.DataRoot, "auth_tokens.json")));
        // The token from this fresh login, not the fixture's, must be accepted on an authenticated
        // endpoint.
        var cfg = await cloud.Client(login.GetProperty("Token").GetString()!).GetAsync("/api/config/share");
        Assert.Equal(HttpStatusCode.OK, cfg.StatusCode);
    }

    [Fact]
    public async Task Accounts_are_registered_updated_and_deleted_by_an_admin_only()
    {
        var member = await cloud.MemberAsync("zs");
        // The member gives correct operator credentials for itself and is still refused with the
        // admin-only error.
        var byMember = await LoggedInCloud.Post(member, "/api/auth/register", new { OperatorAccount = "zs", OperatorPassword = "pw1", Account = "x1", Password = "p" });
        Assert.Equal("只有管理员可以管理账号", byMember.GetProperty("Error").GetString());
        // The admin token alone is not enough: a wrong operator password in the body makes the
        // call fail.
        var badOperator = await LoggedInCloud.Post(cloud.Http, "/api/auth/register", new { OperatorAccount = "admin", OperatorPassword = "bad", Account = "x1", Password = "p" });
        Assert.False(Ok(badOperator));
        // Registering a name that already exists gives the account-exists error.
        var again = await LoggedInCloud.Post(cloud.Http, "/api/auth/register", new { OperatorAccount = "admin", OperatorPassword = "admin123", Account = "zs", Password = "p" });
        Assert.Equal("账号已存在", again.GetProperty("Error").GetString());

        // One update renames zs to zs2, sets a new password and changes the role. The logins below
        // check all three changes.
        var upd = await LoggedInCloud.Post(cloud.Http, "/api/auth/update", new
        {
            OperatorAccount = "admin", OperatorPassword = "admin123", Account = "zs", NewAccount = "zs2", NewPassword = "pw2", Role = "管理员"
        });
        Assert.True(Ok(upd), upd.ToString());
        var login = await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "zs2", Password = "pw2" });
        Assert.Equal("管理员", login.GetProperty("Role").GetString());
        // After the update, the old name with the old password no longer logs in.
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "zs", Password = "pw1" })));

        Assert.True(Ok(await LoggedInCloud.Post(cloud.Http, "/api/auth/delete", new { OperatorAccount = "admin", OperatorPassword = "admin123", Account = "zs2" })));
        // Once zs2 is deleted, its last valid credentials are refused.
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "zs2", Password = "pw2" })));
    }

    [Fact]
    public async Task Change_password_needs_the_old_password()
    {
        var member = await cloud.MemberAsync("cp", "old1");
        // A wrong OldPassword must fail. Only the call with the correct one makes new1 work and
        // old1 stop working.
        Assert.False(Ok(await LoggedInCloud.Post(member, "/api/auth/change-password", new { Account = "cp", OldPassword = "bad", NewPassword = "new1" })));
        Assert.True(Ok(await LoggedInCloud.Post(member, "/api/auth/change-password", new { Account = "cp", OldPassword = "old1", NewPassword = "new1" })));
        Assert.True(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "cp", Password = "new1" })));
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Anon, "/api/auth/login", new { Account = "cp", Password = "old1" })));
    }

    [Fact]
    public async Task Avatar_is_uploaded_by_its_owner_saved_under_the_data_root_and_served()
    {
        var member = await cloud.MemberAsync("av");
        // A people row linking person pav to account av is stored first, so the upload can later
        // be found in that row's Avatar field.
        Assert.True((await cloud.Http.PostAsJsonAsync("/api/data/people", new[] { new { Id = "pav", Name = "头像", Account = "av" } })).IsSuccessStatusCode);
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // Form builds a multipart body with the target account as a text field and the image bytes
        // as file me.png. A new body is built for each call.
        MultipartFormDataContent Form(string account) => new() { { new StringContent(account), "account" }, { new ByteArrayContent(png), "file", "me.png" } };

        // A member uploading for another account is refused. This endpoint reports its error under
        // a lowercase error field.
        var refused = await LoggedInCloud.Read(await member.PostAsync("/api/avatar/upload", Form("admin")));
        Assert.Equal("仅本人或管理员可修改头像", refused.GetProperty("error").GetString());
        var up = await LoggedInCloud.Read(await member.PostAsync("/api/avatar/upload", Form("av")));
        // The reply's avatar value is a bare file name. It must exist under avatars in the data
        // root and be served back byte for byte.
        var file = up.GetProperty("avatar").GetString()!;
        Assert.True(File.Exists(Path.Combine(cloud.Server.DataRoot, "avatars", file)));
        Assert.Equal(png, await member.GetByteArrayAsync("/api/avatar/" + file));
        // An unknown avatar name gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await member.GetAsync("/api/avatar/none.png")).StatusCode);
        var people = await LoggedInCloud.Get(cloud.Http, "/api/data/people");
        Assert.Contains(people.EnumerateArray(), p => p.GetProperty("Avatar").GetString() == file);
    }

    [Fact]
    public async Task Share_config_is_set_by_an_admin_and_a_disk_password_guards_the_files()
    {
        var member = await cloud.MemberAsync("sc");
        // The hash is built with the same salt that is sent in the config, so the pwd query value
        // disk-pw is what the server has to accept below.
        var hash = NORVALOR.Shared.PasswordHasher.Hash("disk-pw", "salt1");
        // Body builds one share configuration. Only the operator pair differs between the three
        // posts.
        object Body(string op, string pwd) => new
        {
            OperatorAccount = op, OperatorPassword = pwd, SharedDisks = new[] { cloud.ShareRoot },
            DiskConfigs = new[] { new { Path = cloud.ShareRoot, Name = "团队盘", Salt = "salt1", PasswordHash = hash } }
        };
        // A member is refused with the admin-only error even though its credentials are correct
        // for itself.
        Assert.Equal("仅系统管理员可修改共享配置", (await LoggedInCloud.Post(member, "/api/config/share", Body("sc", "pw1"))).GetProperty("Error").GetString());
        Assert.False(Ok(await LoggedInCloud.Post(cloud.Http, "/api/config/share", Body("admin", "bad"))));

        // This endpoint reports success under a lowercase ok field.
        Assert.True((await LoggedInCloud.Post(cloud.Http, "/api/config/share", Body("admin", "admin123"))).GetProperty("ok").GetBoolean());
        var cfg = await LoggedInCloud.Get(member, "/api/config/share");
        Assert.Equal("团队盘", cfg.GetProperty("DiskConfigs")[0].GetProperty("Name").GetString());
        // Once the disk has a password hash, /api/files gives 403 with no pwd or a wrong one and
        // 200 with the right one.
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync("/api/files")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync("/api/files?pwd=bad")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await member.GetAsync("/api/files?pwd=disk-pw")).StatusCode);
        // The stored hash, not the plain password, must appear in config.json.
        Assert.Contains(hash, File.ReadAllText(Path.Combine(cloud.Server.DataRoot, "config.json")));
    }

    [Fact]
    public async Task Test_path_creates_and_writes_a_folder_and_browse_lists_host_folders()
    {
        // The folder lies under the data root and does not exist yet. That lets the test see
        // test-path create it.
        var dir = Path.Combine(cloud.Server.DataRoot, "tp", "x");
        var ok = await LoggedInCloud.Post(cloud.Http, "/api/config/test-path", new { Path = dir });
        Assert.True(ok.GetProperty("PathOk").GetBoolean());
        Assert.True(Directory.Exists(dir));
        // A path under /proc/none is expected to fail, so PathOk must be false.
        Assert.False((await LoggedInCloud.Post(cloud.Http, "/api/config/test-path", new { Path = "/proc/none/x" })).GetProperty("PathOk").GetBoolean());

        // Browsing tp must list the folder just created as its first directory and report the data
        // root as Parent.
        var browse = await LoggedInCloud.Get(cloud.Http, "/api/browse?path=" + Uri.EscapeDataString(Path.Combine(cloud.Server.DataRoot, "tp")));
        Assert.Equal(dir, browse.GetProperty("Directories")[0].GetString());
        Assert.Equal(cloud.Server.DataRoot, browse.GetProperty("Parent").GetString());
        // A relative path is rejected with the invalid-absolute-path error.
        Assert.Equal("不是有效的绝对路径", (await LoggedInCloud.Get(cloud.Http, "/api/browse?path=tp")).GetProperty("Error").GetString());
        // With no path at all, browse still has to list at least one directory.
        Assert.True((await LoggedInCloud.Get(cloud.Http, "/api/browse")).GetProperty("Directories").GetArrayLength() > 0);
    }
}
