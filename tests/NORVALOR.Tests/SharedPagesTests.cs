/*
 * Drives the Shared library's HostClient and WhiteboardClient against a fresh server in each test.
 * The first test walks through health, mkdir, upload, list, download and delete with HostClient
 * and a login token. The second connects three whiteboard clients, two in one room and one in
 * another, and checks that a draw reaches only the other member of the sender's room.
 */
using System.Net.WebSockets;
using System.Text.Json;
using NORVALOR.Shared;
using NORVALOR.Shared.Services;

namespace NORVALOR.Tests;

/// <summary>The calls NORVALOR.Shared's FileSharePage and WhiteboardPage make, against a real NORVALOR.Cloud.</summary>
public class SharedPagesTests
{
    [Fact]
    public async Task HostClient_lists_uploads_downloads_makes_folders_and_deletes()
    {
        using var cloud = new CloudServer(prepare: d => CloudServer.SeedAdmin(d));
        // HostClient is pointed at the server's base URL and given the admin token before any
        // call.
        var host = new HostClient { FullBase = cloud.BaseUrl };
        host.SetAuthToken(await cloud.LoginAsync());
        Assert.Equal("ok", (await host.HealthAsync()).Status);

        Assert.True((await host.MkdirAsync("", "docs")).ok);
        // The data root serves as a scratch folder for both the local file to upload and the
        // downloaded copy.
        var local = Path.Combine(cloud.DataRoot, "note.txt");
        File.WriteAllText(local, "共享内容");
        var up = await host.UploadAsync("docs", local);
        Assert.True(up.ok, up.msg);
        // The listing's RelPath, not the bare name, is what download and delete take.
        var item = Assert.Single(await host.ListFilesAsync("docs"));
        Assert.Equal("note.txt", item.Name);

        var saved = Path.Combine(cloud.DataRoot, "back.txt");
        Assert.True((await host.DownloadAsync(item.RelPath, saved)).ok);
        Assert.Equal("共享内容", File.ReadAllText(saved));

        Assert.True((await host.DeleteAsync(item.RelPath)).ok);
        Assert.Empty(await host.ListFilesAsync("docs"));
    }

    [Fact]
    public async Task Whiteboard_needs_a_token_and_a_draw_reaches_the_other_clients_of_the_room_only()
    {
        using var cloud = new CloudServer(prepare: d => CloudServer.SeedAdmin(d));
        var token = await cloud.LoginAsync();
        // A client without an AuthToken fails to connect.
        await Assert.ThrowsAsync<WebSocketException>(() => new WhiteboardClient { Host = "127.0.0.1", Port = cloud.Port, Room = "r1" }.ConnectAsync());
        var a = new WhiteboardClient { Host = "127.0.0.1", Port = cloud.Port, Room = "r1", DeviceId = "A", AuthToken = token };
        var b = new WhiteboardClient { Host = "127.0.0.1", Port = cloud.Port, Room = "r1", DeviceId = "B", AuthToken = token };
        var other = new WhiteboardClient { Host = "127.0.0.1", Port = cloud.Port, Room = "r2", DeviceId = "C", AuthToken = token };
        // Completed by b's handler on the first draw; TrySetResult ignores any later one.
        var got = new TaskCompletionSource<WsMessage>();
        var strays = new List<string>();
        b.OnMessage += m => { if (m.Type == "wb-draw") got.TrySetResult(m); };
        // Handlers may run on socket threads, so strays is locked. Any entry means a message went
        // where it should not.
        a.OnMessage += m => { if (m.Type == "wb-draw") lock (strays) strays.Add("A"); };
        other.OnMessage += m => { lock (strays) strays.Add("C:" + m.Type); };
        await a.ConnectAsync();
        await b.ConnectAsync();
        await other.ConnectAsync();
        // The shape travels as serialized JSON in Data; b later sees From set to A's device id.
        await a.SendAsync(new WsMessage { Type = "wb-draw", Data = JsonSerializer.Serialize(new WbShape { Id = "s1", Kind = "rect", W = 10, H = 5 }) });

        var msg = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("A", msg.From);
        Assert.Equal("s1", msg.GetData<WbShape>()!.Id);
        // Half a second gives any stray delivery time to arrive before the empty check.
        await Task.Delay(500);
        Assert.Empty(strays); // neither the sender nor another room gets it
        await a.DisconnectAsync();
        await b.DisconnectAsync();
        await other.DisconnectAsync();
    }
}
