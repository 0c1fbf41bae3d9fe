using System.Net.Http.Json;
using System.Text.Json;

namespace NORVALOR.Tests;

/// <summary>NORVALOR.Cloud from its own start: health, the first admin, login, data that outlives a restart.</summary>
public class CloudStartTests
{
    [Fact]
    public async Task First_admin_logs_in_registers_an_account_and_a_table_survives_a_restart()
    {
        using var cloud = new CloudServer(prepare: d => CloudServer.SeedAdmin(d));
        var health = JsonDocument.Parse(await cloud.Http.GetStringAsync(cloud.BaseUrl + "/api/health")).RootElement;
        Assert.Equal("ok", health.GetProperty("Status").GetString());

        var token = await cloud.LoginAsync();
        cloud.Http.DefaultRequestHeaders.Add("X-Auth-Token", token);
        var reg = await cloud.Http.PostAsJsonAsync(cloud.BaseUrl + "/api/auth/register", new
        {
            OperatorAccount = "admin", OperatorPassword = "admin123", Account = "zs", Password = "zs-pass", Name = "张三", Role = "成员"
        });
        Assert.True(JsonDocument.Parse(await reg.Content.ReadAsStringAsync()).RootElement.GetProperty("Ok").GetBoolean());
        await cloud.LoginAsync("zs", "zs-pass");

        var people = new[] { new { Id = "p1", Name = "张三", Account = "zs" } };
        var post = await cloud.Http.PostAsJsonAsync(cloud.BaseUrl + "/api/data/people", people);
        Assert.True(post.IsSuccessStatusCode, await post.Content.ReadAsStringAsync());

        Assert.True(cloud.Stop(), "SIGTERM must stop the server: " + cloud.Output);
        Assert.Contains("服务已停止", cloud.Output);
        cloud.Start();
        var back = JsonDocument.Parse(await cloud.Http.GetStringAsync(cloud.BaseUrl + "/api/data/people")).RootElement;
        Assert.Contains(back.EnumerateArray(), p => p.GetProperty("Id").GetString() == "p1");
        Assert.True(File.Exists(Path.Combine(cloud.DataRoot, "data", "lancollab.db")));
    }
}
