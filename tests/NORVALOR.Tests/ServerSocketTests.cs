/*
 * Opens raw WebSocket connections to the sync endpoint of a running server, sends JSON frames and
 * reads whole messages back, skipping any that do not match what a step waits for. SocketCloud
 * logs in the seeded admin once. The test then triggers a voucher save and a mkdir over HTTP to
 * see the pushes they cause on the socket.
 */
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

/// <summary>The data sync socket. The whiteboard and meeting sockets are tested through their clients
/// (SharedPagesTests, MeetingTests).</summary>
public class ServerSocketTests(SocketCloud sc) : IClassFixture<SocketCloud>
{
    private async Task<ClientWebSocket> ConnectAsync(string pathAndQuery)
    {
        var ws = new ClientWebSocket();
        // Connects on the loopback address with the fixture's port; the path and query, including
        // any token, are passed through.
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
        // A message may arrive in several frames, so the pieces are appended until EndOfMessage.
        // The token cancels the wait after timeoutMs, which is 10 seconds by default.
        do { r = await ws.ReceiveAsync(buf, cts.Token); mem.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
        return JsonDocument.Parse(mem.ToArray()).RootElement.Clone();
    }

    private static async Task<JsonElement> ReceiveUntilAsync(WebSocket ws, Func<JsonElement, bool> match)
    {
        // Discards non-matching messages. There is no overall limit, but each receive fails on its
        // own timeout, which ends the loop.
        while (true) { var m = await ReceiveAsync(ws); if (match(m)) return m; }
    }

    [Fact]
    public async Task Sync_socket_needs_a_token_and_gets_table_changes_and_file_changed()
    {
        // Without a token the handshake is refused, which ClientWebSocket surfaces as a
        // WebSocketException.
        await Assert.ThrowsAsync<WebSocketException>(() => ConnectAsync("/ws/sync"));
        using var ws = await ConnectAsync("/ws/sync?token=" + sc.Token);
        await SendAsync(ws, new { type = "ping" }); // the pong shows the socket is registered
        await ReceiveUntilAsync(ws, m => m.Str("type") == "pong");

        await ServerApi.PostAsync(sc.Cloud, sc.Token, "/api/voucher/save", new { Id = "v-ws", Title = "推送", State = "待审核" });
        // A saved voucher is pushed as a "table" message that carries the vouchers table in data.
        var table = await ReceiveUntilAsync(ws, m => m.Str("table") == "vouchers");
        Assert.Equal("table", table.Str("type"));
        Assert.Contains(table.GetProperty("data").EnumerateArray(), v => v.Str("Id") == "v-ws");

        // A folder change is broadcast as "file-changed" to the same socket.
        var mkdir = await ServerApi.SendAsync(sc.Cloud, HttpMethod.Post, "/api/files/mkdir?path=/&name=ws-dir", sc.Token);
        Assert.Equal(200, mkdir.Status);
        await ReceiveUntilAsync(ws, m => m.Str("type") == "file-changed");
    }
}
