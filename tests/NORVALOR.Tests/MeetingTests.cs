extern alias client;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using client::LanCollab.Desktop.Models;
using client::LanCollab.Desktop.Services;
using client::LanCollab.Desktop.Services.ScreenCapture;

namespace NORVALOR.Tests;

/// <summary>
/// The meeting room's parts that run here: LanNetworkService's packets between two instances on
/// 127.0.0.1, MeetingSignalRelay on a real NORVALOR.Cloud's /ws/meeting, and the BGRA → NV12
/// step in front of the H.264 encoder. Capture, encode and decode are Windows-only.
/// </summary>
[Collection("client")] // NorvalorApiClient and LanNetworkService are the client's singletons
public class MeetingTests
{
    /// <summary>
    /// Gives an instance the device id and name that Start() gives. Start() is not called: it also
    /// broadcasts "hello" on the LAN every 5 s, and the tests stay on 127.0.0.1.
    /// </summary>
    private static LanNetworkService Device(LanNetworkService? svc, string id, string name)
    {
        svc ??= (LanNetworkService)Activator.CreateInstance(typeof(LanNetworkService), nonPublic: true)!;
        typeof(LanNetworkService).GetProperty(nameof(LanNetworkService.DeviceId))!.SetValue(svc, id);
        typeof(LanNetworkService).GetProperty(nameof(LanNetworkService.DisplayName))!.SetValue(svc, name);
        return svc;
    }

    [Fact]
    public async Task Meeting_chat_and_a_binary_screen_frame_reach_the_other_instance()
    {
        var a = Device(LanNetworkService.Instance, "dev-a", "主持人");
        var b = Device(null, "dev-b", "成员");
        // b's listener on 127.0.0.1; each connection goes to b's own reader, as Start()'s accept loop does
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var read = typeof(LanNetworkService).GetMethod("HandleClientAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
                read.Invoke(b, [await listener.AcceptTcpClientAsync(cts.Token), cts.Token]);
        });
        var chat = new TaskCompletionSource<(LanDevice, MeetingChatData)>();
        var frame = new TaskCompletionSource<ScreenFrameData>();
        b.MeetingChatReceived += (d, c) => chat.TrySetResult((d, c));
        b.ScreenFrameReceived += (_, f) => frame.TrySetResult(f);
        var toB = new LanDevice { Id = "dev-b", Ip = "127.0.0.1", TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port, IsOnline = true };

        try
        {
            a.SendMeetingChat(toB, new MeetingChatData { MeetingId = "m1", Sender = "主持人", Text = "大家好", Time = "10:00:00" });
            var (from, got) = await chat.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("dev-a", "主持人", "m1", "大家好"), (from.Id, from.Name, got.MeetingId, got.Text));
            // b now lists a, with the address the packet came from
            Assert.Equal("127.0.0.1", b.Devices.Single(d => d.Id == "dev-a").Ip);

            byte[] h264 = [0, 0, 0, 4, 0x65, 0x88, 0x84, 0x00];
            a.SendScreenFrameBinary(toB, new ScreenFrameData { MeetingId = "m1", Codec = "h264", Width = 640, Height = 360, IsKeyFrame = true, Seq = 7 }, h264);
            var f = await frame.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("m1", "h264", 640, 360, true, 7L), (f.MeetingId, f.Codec, f.Width, f.Height, f.IsKeyFrame, f.Seq));
            Assert.Equal(h264, f.Data);

            // A sender that stops after one chunk sends no file_end. Once the watchdog finds it gone
            // quiet, b closes the half-written file and drops the transfer.
            var inbox = Directory.CreateTempSubdirectory("lan-in-").FullName;
            SettingsService.Instance.SharedDisks = [inbox];
            var half = Path.Combine(inbox, "half.bin");
            await a.SendToAsync(toB, new NetPacket { Type = "file_meta", Data = JsonSerializer.Serialize(new FileMetaData { FileId = "f1", Name = "half.bin", Size = 6, TotalChunks = 2 }) });
            while (!b.Transfers.Any()) await Task.Delay(20);
            await a.SendToAsync(toB, new NetPacket { Type = "file_chunk", Data = JsonSerializer.Serialize(new FileChunkData { FileId = "f1", Index = 0, Base64 = "AAAA" }) });
            while (b.Transfers.Single().DoneBytes == 0) await Task.Delay(20);
            b.Devices.Single(d => d.Id == "dev-a").LastSeen = DateTime.Now.AddMinutes(-1);
            using var watchdogStop = new CancellationTokenSource(500);
            await (Task)typeof(LanNetworkService).GetMethod("WatchdogLoopAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(b, [watchdogStop.Token])!;
            Assert.Empty(b.Transfers);
            using (File.Open(half, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            SettingsService.Instance.SharedDisks = [];
        }
        finally
        {
            cts.Cancel();
            listener.Stop();
        }
    }

    [Fact]
    public async Task Relay_gets_the_roster_and_joins_and_relays_signals_both_ways_on_the_meeting_socket()
    {
        using var cloud = new CloudServer(prepare: d => CloudServer.SeedAdmin(d));
        var token = await cloud.LoginAsync();
        // What login leaves in the client: the host's address and the session token.
        NorvalorApiClient.Instance.Files.Host = "127.0.0.1";
        NorvalorApiClient.Instance.Files.Port = cloud.Port;
        NorvalorApiClient.Instance.SetAuthToken(token);
        Device(LanNetworkService.Instance, "dev-a", "主持人");

        var relay = MeetingSignalRelay.Instance;
        var roster = new TaskCompletionSource<List<string>>();
        var joined = new TaskCompletionSource();
        var left = new TaskCompletionSource<string>();
        var signal = new TaskCompletionSource<(string, ShareSignalData)>();
        relay.RosterReceived += ids => roster.TrySetResult(ids);
        // b's own join may be announced late to the relay too, so only c's is awaited
        relay.PeerJoined += id => { if (id == "dev-c") joined.TrySetResult(); };
        relay.PeerLeft += id => left.TrySetResult(id);
        relay.SignalReceived += (from, s) => signal.TrySetResult((from, s));

        var q = $"ws://127.0.0.1:{cloud.Port}/ws/meeting?token={token}&meetingId=m9&deviceId=";
        await Assert.ThrowsAsync<WebSocketException>(() => new ClientWebSocket().ConnectAsync(
            new Uri($"ws://127.0.0.1:{cloud.Port}/ws/meeting?meetingId=m9&deviceId=x"), CancellationToken.None));
        using var b = new ClientWebSocket();
        await b.ConnectAsync(new Uri(q + "dev-b"), CancellationToken.None);
        relay.Connect("m9");
        try
        {
            Assert.Equal(["dev-b"], await roster.Task.WaitAsync(TimeSpan.FromSeconds(15)));

            relay.SendSignal("dev-b", new ShareSignalData { MeetingId = "m9", Type = "share_request", Sender = "主持人", Payload = "{}" });
            var sent = await ReceiveUntilAsync(b, m => m.Str("type") == "signal");
            Assert.Equal(("dev-a", "m9", "share_request", "主持人"),
                (sent.Str("from"), sent.Str("meetingId"), sent.GetProperty("data").Str("Type"), sent.GetProperty("data").Str("Sender")));

            var reply = new { type = "signal", to = "dev-a", data = new ShareSignalData { MeetingId = "m9", Type = "share_result", Payload = "{\"Approved\":true}" } };
            await b.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
            var (from, got) = await signal.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("dev-b", "share_result", "{\"Approved\":true}"), (from, got.Type, got.Payload));

            using var c = new ClientWebSocket();
            await c.ConnectAsync(new Uri(q + "dev-c"), CancellationToken.None);
            await joined.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await c.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            Assert.Equal("dev-c", await left.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            relay.Disconnect();
        }
    }

    private static async Task<JsonElement> ReceiveUntilAsync(WebSocket ws, Func<JsonElement, bool> match)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buf = new byte[64 * 1024];
        while (true)
        {
            using var mem = new MemoryStream();
            WebSocketReceiveResult r;
            do { r = await ws.ReceiveAsync(buf, cts.Token); mem.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            var m = JsonDocument.Parse(mem.ToArray()).RootElement.Clone();
            if (match(m)) return m;
        }
    }

    [Fact]
    public void BgraToNv12_gives_bt601_limited_luma_per_pixel_and_one_averaged_chroma_pair_per_2x2_block()
    {
        // White, black / red, blue as BGRA rows padded to a 12-byte stride; the padding is never read.
        byte[] bgra =
        [
            255, 255, 255, 255, 0, 0, 0, 255, 9, 9, 9, 9,
            0, 0, 255, 255, 255, 0, 0, 255, 9, 9, 9, 9,
        ];
        // Y = 16 + (66R + 129G + 25B + 128) >> 8; U, V from the block average (R 127, G 63, B 127).
        Assert.Equal(new byte[] { 235, 16, 82, 41, 147, 152 }, ColorConvert.BgraToNv12(bgra, 2, 2, 12));
    }
}
