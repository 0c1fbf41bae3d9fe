using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LanCollab.Desktop.Services;
using NORVALOR.Host.Server;
using NORVALOR.Host.Services;

namespace NORVALOR.Tests;

/// <summary>Host ↔ cloud: a NORVALOR.Cloud process and the host's AppServer in this process, joined by CloudSyncService.</summary>
[Collection("engine")]
public class CloudSyncTests
{
    [Fact]
    public async Task Writes_on_the_cloud_reach_the_host_and_host_accounts_reach_the_cloud()
    {
        using var cloud = new CloudServer(prepare: d => CloudServer.SeedAdmin(d));
        var host = new AppServer();
        host.Start(new List<string> { Path.Combine(InProcess.DataRoot, "host-share") }, CloudServer.FreePort());
        try
        {
            // The sync key is made on the first /api/cloud request; a wrong key is refused.
            using (var anon = new HttpClient())
            {
                anon.DefaultRequestHeaders.Add("X-Sync-Key", "wrong");
                Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync(cloud.BaseUrl + "/api/cloud/outbox")).StatusCode);
            }
            ConfigService.Current.CloudServer = cloud.BaseUrl;
            ConfigService.Current.CloudSyncKey = File.ReadAllText(Path.Combine(cloud.DataRoot, "sync.key")).Trim();

            cloud.Http.DefaultRequestHeaders.Add("X-Auth-Token", await cloud.LoginAsync());
            await cloud.Http.PostAsJsonAsync(cloud.BaseUrl + "/api/chat/message", new { Id = "cm-1", ConversationId = "conv-x", Sender = "张三", Text = "云端来信", Time = "09:00" });
            await cloud.Http.PostAsJsonAsync(cloud.BaseUrl + "/api/auth/register", new { OperatorAccount = "admin", OperatorPassword = "admin123", Account = "cloud-user", Password = "pw-1", Name = "云端用户" });
            await cloud.Http.PostAsJsonAsync(cloud.BaseUrl + "/api/attendance/checkin", new { Account = "cloud-user", Name = "云端用户", Type = "上班" });
            AuthService.Instance.Register("主机用户", "host-user", "pw-2", "成员");

            var applied = await CloudSyncService.SyncOnceAsync(host, _ => { });

            Assert.True(applied >= 3);
            Assert.Contains(AppDataService.Instance.ChatMessages, m => m.Id == "cm-1" && m.Text == "云端来信");
            Assert.True(AuthService.Instance.VerifyOnlyWithDetail("cloud-user", "pw-1").Ok);
            Assert.Contains(host.GetAttendanceRecords(), r => r.Account == "cloud-user");
            using var keyed = new HttpClient();
            keyed.DefaultRequestHeaders.Add("X-Sync-Key", ConfigService.Current.CloudSyncKey);
            var outbox = JsonDocument.Parse(await keyed.GetStringAsync(cloud.BaseUrl + "/api/cloud/outbox")).RootElement;
            Assert.Empty(outbox.GetProperty("Items").EnumerateArray());
            await cloud.LoginAsync("host-user", "pw-2");
        }
        finally { await host.StopAsync(); }
    }
}
