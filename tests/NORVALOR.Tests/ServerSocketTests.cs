using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace NORVALOR.Tests;

public sealed class SocketCloud : IAsyncLifetime
{
    public CloudServer Cloud { get; } = new(prepare: d => CloudServer.SeedAdmin(d));
    public string Token { get; private set; } = "";

    public async Task InitializeAsync() => Token = await Cloud.LoginAsync();
    public Task DisposeAsync() { Cloud.Dispose(); return Task.CompletedTask; }
}

/// <summary>The three WebSockets: data sync push, whiteboard rooms, meeting signalling.</summary>
public class ServerSocketTests(SocketCloud sc) : IClassFixture<SocketCloud>
{
    private async Task<ClientWebSocket> ConnectAsync(string pathAndQuery)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{sc.Cloud.Port}{pathAndQuery}"), CancellationToken.None);
        return ws;
    }

    private static Task SendAsync(WebSocket ws, object msg)
        => ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg)), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonElement> ReceiveAsync(WebSocket ws, int timeoutMs = 10000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var mem = new MemoryStream();
        var buf = new byte[64 * 1024];
        WebSocketReceiveResult r;
        do { r = await ws.ReceiveAsync(buf, cts.Token); mem.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
        return JsonDocument.Parse(mem.ToArray()).RootElement.Clone();
    }

    private static async Task<JsonElement> ReceiveUntilAsync(WebSocket ws, Func<JsonElement, bool> match)
    {
        while (true) { var m = await ReceiveAsync(ws); if (match(m)) return m; }
    }

    [Fact]
    public async Task Sync_socket_needs_a_token_and_gets_table_changes_and_file_changed()
    {
        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync("/ws/sync"));
        using var ws = await ConnectAsync("/ws/sync?token=" + sc.Token);
        await SendAsync(ws, new { type = "ping" }); // the pong shows the socket is registered
        await ReceiveUntilAsync(ws, m => m.Str("type") == "pong");

        await ServerApi.PostAsync(sc.Cloud, sc.Token, "/api/voucher/save", new { Id = "v-ws", Title = "推送", State = "待审核" });
        var table = await ReceiveUntilAsync(ws, m => m.Str("table") == "vouchers");
        Assert.Equal("table", table.Str("type"));
        Assert.Contains(table.GetProperty("data").EnumerateArray(), v => v.Str("Id") == "v-ws");

        var mkdir = await ServerApi.SendAsync(sc.Cloud, HttpMethod.Post, "/api/files/mkdir?path=/&name=ws-dir", sc.Token);
        Assert.Equal(200, mkdir.Status);
        await ReceiveUntilAsync(ws, m => m.Str("type") == "file-changed");
    }

    [Fact]
    public async Task Whiteboard_relays_a_message_to_the_other_sockets_of_its_room_only()
    {
        using var a = await ConnectAsync("/ws/whiteboard?room=r1");
        using var b = await ConnectAsync("/ws/whiteboard?room=r1");
        using var other = await ConnectAsync("/ws/whiteboard?room=r2");
        await Task.Delay(300);

        await SendAsync(a, new { Type = "draw", Room = "r1", From = "a", Data = "{\"Kind\":\"line\"}" });
        var got = await ReceiveAsync(b);
        Assert.Equal(("draw", "a"), (got.Str("Type"), got.Str("From")));
        await SendAsync(b, new { Type = "clear", Room = "r1", From = "b" });
        Assert.Equal("clear", (await ReceiveAsync(a)).Str("Type")); // a never got its own "draw" back
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ReceiveAsync(other, 500));
    }

    [Fact]
    public async Task Meeting_socket_sends_the_roster_announces_joins_and_leaves_and_relays_signals()
    {
        var q = $"/ws/meeting?token={sc.Token}&meetingId=m1&deviceId=";
        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync("/ws/meeting?meetingId=m1&deviceId=x"));
        using var a = await ConnectAsync(q + "dev-a");
        Assert.Empty((await ReceiveAsync(a)).GetProperty("peerIds").EnumerateArray());

        using var b = await ConnectAsync(q + "dev-b");
        var roster = await ReceiveAsync(b);
        Assert.Equal(("roster", "dev-a"), (roster.Str("type"), roster.GetProperty("peerIds")[0].GetString()));
        var join = await ReceiveAsync(a);
        Assert.Equal(("peer-join", "dev-b"), (join.Str("type"), join.Str("id")));

        await SendAsync(a, new { type = "signal", to = "dev-b", data = new { sdp = "offer-1" } });
        // b may also hear a's own late peer-join, since a's join broadcast can reach b after b joined.
        var signal = await ReceiveUntilAsync(b, m => m.Str("type") == "signal");
        Assert.Equal(("signal", "dev-a", "m1", "offer-1"),
            (signal.Str("type"), signal.Str("from"), signal.Str("meetingId"), signal.GetProperty("data").Str("sdp")));

        await b.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        var leave = await ReceiveAsync(a);
        Assert.Equal(("peer-leave", "dev-b"), (leave.Str("type"), leave.Str("id")));
    }
}
