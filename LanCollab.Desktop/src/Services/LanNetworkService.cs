/*
 * Finds peers on the local network by broadcasting UDP "hello" heartbeats and exchanges everything
 * else over short TCP connections framed with a 4-byte length. Start binds a TCP listener and the
 * UDP discovery socket, then runs accept, heartbeat and watchdog loops. Received frames go through
 * DispatchPacket or DispatchBinaryScreenFrame, which refresh the shared Devices list under
 * _devicesLock and raise events on the UI thread when one exists. File transfer is split into
 * meta, chunk and end packets, and per-file receive state lives in _fileReceives under _fileLock.
 * Stop broadcasts "bye", cancels the loops, closes both sockets and marks every device offline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services
{
    /// <summary>局域网设备发现 + 点对点(聊天/文件/会议/白板/投屏)的 UDP+TCP 双通道服务</summary>
    public class LanNetworkService : IDisposable
    {
        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static LanNetworkService Instance { get; } = new();

        /// <summary>
        /// Also the first TCP port Start tries, so listener and discovery share the same number
        /// when 19550 is free.
        /// </summary>
        public const int DiscoveryPort = 19550;   // UDP 广播端口
        public int TcpPort { get; private set; }
        public bool IsRunning { get; private set; }
        private TcpListener? _tcpListener;
        private CancellationTokenSource? _cts;
        private const int HeartbeatSeconds = 5;
        /// <summary>
        /// A device goes offline after more than 16 seconds without contact, just over three
        /// 5-second heartbeats. The watchdog also ticks every 5 seconds, so detection can take
        /// about 21 seconds.
        /// </summary>
        private const int OfflineSeconds = 16;
        /// <summary>
        /// A TCP body whose first byte equals this value is a binary screen frame; JSON bodies
        /// start with "{" instead.
        /// </summary>
        private const byte ScreenFrameMagic = 241;
        /// <summary>
        /// 256 KiB per file chunk. A 1,000,000-byte file needs ceil(1000000 / 262144) = 4 chunks,
        /// the last carrying 213,568 bytes.
        /// </summary>
        private const int ChunkSize = 262144;

        /// <summary>
        /// 缓存的本机 IP 集合：枚举网卡较慢且这段时间内几乎不变，所以 TTL 缓存。
        /// 用于在"收到自己广播"或"启动时扫到自己 IP"的情况下把它过滤掉。
        /// </summary>
        private static volatile HashSet<IPAddress>? _cachedLocalIps;
        /// <summary>
        /// Timestamp of the last enumeration in UTC ticks; compared against the TTL on every call.
        /// </summary>
        private static long _localIpsCachedAt;   // UTC Ticks
        private const long LocalIpsCacheTtlTicks = TimeSpan.TicksPerSecond * 60; // 60 秒 TTL
        private static readonly object _localIpsLock = new();

        // 单次枚举网卡；由 GetLocalIps 按 60s TTL 缓存。
        private static HashSet<IPAddress> EnumerateLocalIps()
        {
            // Collects the IPv4 unicast addresses of interfaces that are up; an exception returns
            // whatever was gathered so far, possibly an empty set.
            var set = new HashSet<IPAddress>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            set.Add(ip.Address);
                    }
                }
            }
            catch { }
            return set;
        }

        public static IReadOnlyCollection<IPAddress> GetLocalIps()
        {
            // The timestamp is taken once, so both the lock-free check and the locked re-check use
            // the same "now".
            var now = DateTime.UtcNow.Ticks;
            var cached = _cachedLocalIps;
            // Fast path without the lock while the cache is under 60 seconds old.
            if (cached != null && (now - _localIpsCachedAt) < LocalIpsCacheTtlTicks)
                return cached;
            lock (_localIpsLock)
            {
                // Re-checked inside the lock so that only one of several threads arriving together
                // re-enumerates the interfaces.
                if (_cachedLocalIps == null || (now - _localIpsCachedAt) >= LocalIpsCacheTtlTicks)
                {
                    _cachedLocalIps = EnumerateLocalIps();
                    _localIpsCachedAt = now;
                }
                return _cachedLocalIps;
            }
        }

        public static bool IsLocalIp(IPAddress? ip)
        {
            // A null address counts as local, so callers treat an unknown address like their own
            // and skip it.
            if (ip == null) return true;
            if (IPAddress.IsLoopback(ip)) return true;
            // An enumeration failure is reported as "not local".
            try { return GetLocalIps().Contains(ip); } catch { return false; }
        }

        public bool IsLocalDevice(LanDevice? d)
        {
            // A device with no IP, or one that fails to parse, is never reported as local.
            if (d == null || string.IsNullOrWhiteSpace(d.Ip)) return false;
            try { return IsLocalIp(IPAddress.Parse(d.Ip.Trim())); } catch { return false; }
        }

        // ---------------- 事件 ----------------
        public event Action<LanDevice>? DeviceOnline;
        /// <summary>
        /// Like DeviceOnline, raised through RaiseOnUi, only when a device's state changes.
        /// </summary>
        public event Action<LanDevice>? DeviceOffline;
        public event Action<LanDevice, ChatData>? ChatReceived;
        public event Action<LanDevice, MeetingInviteData>? MeetingInviteReceived;
        public event Action<LanDevice, MeetingInviteData>? MeetingAccepted;
        public event Action<LanDevice, MeetingInviteData>? MeetingRejected;
        /// <summary>主持人结束会议广播接收到回调</summary>
        public event Action<LanDevice, string>? MeetingEnded;
        /// <summary>主持人已开始推流的提醒（Data = MeetingInviteData JSON）</summary>
        public event Action<LanDevice, MeetingInviteData>? MeetingStarted;
        /// <summary>会议内聊天消息</summary>
        public event Action<LanDevice, MeetingChatData>? MeetingChatReceived;
        /// <summary>
        /// Raised for both JSON and binary screen frames; binary frames arrive with Data filled and
        /// Base64Jpeg empty.
        /// </summary>
        public event Action<LanDevice, ScreenFrameData>? ScreenFrameReceived;
        public event Action<LanDevice, ShareRequestData>? ShareRequestReceived;
        public event Action<LanDevice, ShareResultData>? ShareResultReceived;
        public event Action<LanDevice, ShareStateData>? ShareStateReceived;
        public event Action<LanDevice, ShareSignalData>? ShareSignalReceived;
        public event Action<LanDevice, WhiteboardData>? WhiteboardReceived;
        /// <summary>接收完成的文件 (sender, fileName, savedPath)</summary>
        public event Action<LanDevice, string, string>? FileReceived;

        // 设备列表
        public ObservableCollection<LanDevice> Devices { get; } = new();
        /// <summary>
        /// Transfer items are added and removed through RaiseOnUi, so on the UI thread when a WPF
        /// application is running.
        /// </summary>
        public ObservableCollection<TransferTask> Transfers { get; } = new();
        /// <summary>
        /// Guards Devices and the IsOnline and LastSeen fields of its entries. Devices are never
        /// removed, only marked offline.
        /// </summary>
        private readonly object _devicesLock = new();

        /// <summary>
        /// Receive state keyed by the sender's FileId, alive from file_meta until completion or
        /// until the sender goes away.
        /// </summary>
        private readonly Dictionary<string, FileReceiveState> _fileReceives = new();
        private readonly object _fileLock = new();

        /// <summary>
        /// Replaced in Start and Stop because a closed UdpClient cannot be reused.
        /// </summary>
        private UdpClient _udp = new UdpClient();

        public string DeviceId { get; private set; } = "";
        public string DisplayName { get; private set; } = "";
        public string Account { get; private set; } = "";

        /// <summary>
        /// Private; use Instance.
        /// </summary>
        private LanNetworkService() { }

        // ---------------- Start / Stop ----------------
        public void Start(string displayName, string account)
        {
            // A second Start while running is ignored, keeping the current identity and ports.
            if (IsRunning) return;
            try { _udp.Close(); } catch { }
            _udp = new UdpClient();

            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Environment.MachineName : displayName;
            Account = account;
            // A new DeviceId on every Start, so after a restart peers see a different Id and keep
            // the old entry as a separate, offline device.
            DeviceId = Guid.NewGuid().ToString("N");
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // TCP 监听
            int startPort = DiscoveryPort;
            // Tries 20 consecutive ports, 19550 to 19569, and keeps the first one that binds. The
            // chosen port is announced in each hello so peers know where to connect.
            for (int tryPort = startPort; tryPort < startPort + 20; tryPort++)
            {
                try
                {
                    _tcpListener = new TcpListener(IPAddress.Any, tryPort);
                    _tcpListener.Start();
                    TcpPort = tryPort;
                    break;
                }
                catch { _tcpListener = null; }
            }
            if (_tcpListener == null) throw new InvalidOperationException("无法绑定 TCP 监听端口");

            // UDP 广播接收 —— 异步模式；复用地址以便多个实例共享 DiscoveryPort
            // 同时使用 EnableBroadcast + SetSocketOption 确保广播能收发
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // ReuseAddress must be set before Bind. A bind failure is ignored and startup
            // continues.
            try { _udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort)); } catch { }
            _udp.EnableBroadcast = true;
            // Starts the receive chain; OnUdpDatagram re-arms itself after each datagram.
            _udp.BeginReceive(OnUdpDatagram, null);

            IsRunning = true;
            // The three loops share one token, so Stop's Cancel ends all of them.
            Task.Run(() => AcceptLoopAsync(ct), ct);
            Task.Run(() => HeartbeatLoopAsync(ct), ct);
            Task.Run(() => WatchdogLoopAsync(ct), ct);
        }

        public void Stop()
        {
            if (!IsRunning) return;
            // "bye" is sent before the socket is closed so peers can mark this device offline at
            // once instead of waiting for the timeout.
            SendBroadcast("bye");
            _cts?.Cancel();
            // Closing the socket makes the pending EndReceive throw, and the fresh unbound
            // UdpClient ends the receive chain in OnUdpDatagram.
            try { _udp.Close(); } catch { }
            _udp = new UdpClient();
            try { _tcpListener?.Stop(); _tcpListener = null; } catch { }
            IsRunning = false;
            lock (_devicesLock)
            {
                // Devices are marked offline without raising DeviceOffline.
                foreach (var d in Devices.ToList()) d.IsOnline = false;
            }
        }

        public void Dispose() => Stop();

        // ---------------- 设备发现 ----------------
        private void OnUdpDatagram(IAsyncResult? ar)
        {
            try
            {
                // Filled in by EndReceive with the sender's address, which becomes the device's IP
                // for hello packets.
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var data = _udp.EndReceive(ar, ref remote);
                if (data.Length > 0)
                {
                    var json = Encoding.UTF8.GetString(data);
                    var pkt = JsonSerializer.Deserialize<NetPacket>(json);
                    // Non-JSON or malformed datagrams throw and are dropped by the catch; the
                    // finally still re-arms the receive.
                    if (pkt != null && remote != null) HandleUdpPacket(pkt, remote);
                }
            }
            catch { }
            finally
            {
                // 套接字仍处于绑定状态时继续异步接收
                bool bound = false;
                // IsBound can throw on a disposed socket, which is treated as unbound, and the
                // chain stops there.
                try { bound = _udp.Client.IsBound; } catch { }
                if (bound)
                    try { _udp.BeginReceive(OnUdpDatagram, null); } catch { }
            }
        }

        private void HandleUdpPacket(NetPacket pkt, IPEndPoint remote)
        {
            // This device's own broadcasts come back on the same port and are ignored by Id.
            if (pkt.FromId == DeviceId) return;
            // _devicesLock 保护 Devices 集合，因此对 Devices 的读/写/增/删都放在 lock 内部，
            // 避免与 WatchdogLoopAsync、Stop 并发时触发 InvalidOperationException。
            if (pkt.Type == "hello")
            {
                // A hello carries the sender's TCP port as text; a missing or non-positive port
                // discards the packet.
                if (!int.TryParse(pkt.Data, out var port) || port <= 0) return;
                var dev = new LanDevice
                {
                    Id = pkt.FromId, Name = pkt.FromName, Account = pkt.FromAccount,
                    Ip = remote.Address.ToString(), TcpPort = port, LastSeen = DateTime.Now, IsOnline = true
                };
                lock (_devicesLock)
                {
                    var exist = Devices.FirstOrDefault(d => d.Id == dev.Id);
                    if (exist != null)
                    {
                        // Address, port and name are refreshed on every hello, so a peer that
                        // changed IP or restarted its listener is found again.
                        exist.Ip = dev.Ip; exist.TcpPort = dev.TcpPort;
                        exist.Name = dev.Name; exist.Account = dev.Account;
                        exist.LastSeen = DateTime.Now;
                        // DeviceOnline fires only on an offline-to-online transition, not on every
                        // heartbeat.
                        if (!exist.IsOnline) RaiseOnline(exist);
                        exist.IsOnline = true;
                    }
                    else
                    {
                        Devices.Add(dev);
                        RaiseOnline(dev);
                    }
                }
            }
            else if (pkt.Type == "bye")
            {
                lock (_devicesLock)
                {
                    var exist = Devices.FirstOrDefault(d => d.Id == pkt.FromId);
                    // DeviceOffline fires only if the device was online, so repeated byes raise it
                    // once.
                    if (exist != null && exist.IsOnline) { exist.IsOnline = false; RaiseOffline(exist); }
                }
                // Called outside _devicesLock because HandleFileEnd takes _fileLock before
                // _devicesLock; holding both in the other order here would invert that sequence.
                ReleaseFileReceives(pkt.FromId);
            }
        }

        private void SendBroadcast(string type, string data = "{}")
        {
            try
            {
                var pkt = new NetPacket { Type = type, FromId = DeviceId, FromName = DisplayName, FromAccount = Account, Data = data };
                var json = JsonSerializer.Serialize(pkt);
                var bytes = Encoding.UTF8.GetBytes(json);
                // Sent to the limited broadcast address on DiscoveryPort; send errors, such as no
                // network, are ignored.
                _udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
            }
            catch { }
        }

        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The first hello goes out immediately after Start, then one every
                // HeartbeatSeconds.
                SendBroadcast("hello", TcpPort.ToString());
                // Cancellation interrupts the delay, and the exception ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), ct); } catch { break; }
            }
        }

        private async Task WatchdogLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // 先在 lock 内收集超时设备，再逐个标记离线；不从 Devices 中移除
                List<LanDevice> stale;
                lock (_devicesLock)
                {
                    // Stale devices are collected under the lock, then marked one by one, each
                    // under its own short lock.
                    stale = Devices.Where(d => d.IsOnline && (DateTime.Now - d.LastSeen).TotalSeconds > OfflineSeconds).ToList();
                }
                foreach (var d in stale)
                {
                    lock (_devicesLock) { d.IsOnline = false; RaiseOffline(d); }
                    // Outside _devicesLock for the same lock-order reason as in the bye handler.
                    ReleaseFileReceives(d.Id);
                }
                try { await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), ct); } catch { break; }
            }
        }

        private void RaiseOnline(LanDevice d) => RaiseOnUi(() => DeviceOnline?.Invoke(d));
        private void RaiseOffline(LanDevice d) => RaiseOnUi(() => DeviceOffline?.Invoke(d));

        // ---------------- TCP 接收 ----------------
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _tcpListener != null)
            {
                TcpClient client;
                // Stop cancels the token and stops the listener, so the accept throws and the loop
                // exits.
                try { client = await _tcpListener.AcceptTcpClientAsync(ct); }
                catch { break; }
                // Each connection gets its own task, so a slow sender does not block other peers.
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var header = new byte[4];
                    // Several frames may arrive on one connection, although the senders in this
                    // class write one frame per connection.
                    while (!ct.IsCancellationRequested)
                    {
                        // The header is the body length written by BitConverter in this machine's
                        // byte order, as SendToAsync and SendBodyAsync produce it.
                        if (!await ReadExactlyAsync(stream, header, ct)) break;
                        var len = BitConverter.ToInt32(header, 0);
                        // Lengths outside 1 byte to 64 MiB close the connection without reading
                        // further.
                        if (len <= 0 || len > 64 * 1024 * 1024) break; // 64MB 上限
                        var body = new byte[len];
                        if (!await ReadExactlyAsync(stream, body, ct)) break;
                        if (body.Length > 5 && body[0] == ScreenFrameMagic)
                        {
                            // 二进制屏幕帧：[magic][4 字节元数据长度][元数据 JSON][原始 JPEG 字节]
                            DispatchBinaryScreenFrame(body);
                            continue;
                        }
                        var json = Encoding.UTF8.GetString(body);
                        var pkt = JsonSerializer.Deserialize<NetPacket>(json);
                        // 附带远端 IP，供 DispatchPacket 补全设备地址
                        var remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
                        // Any exception, including malformed JSON, ends this connection silently
                        // through the outer catch.
                        if (pkt != null) DispatchPacket(pkt, remoteIp);
                    }
                }
            }
            catch { }
        }

        private static async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
                // Returns false when the peer closes the stream before the buffer is full, which
                // ends the connection.
                if (n <= 0) return false;
                total += n;
            }
            return true;
        }

        private void DispatchPacket(NetPacket pkt, IPAddress? remoteIp = null)
        {
            // A packet carrying this device's own Id is ignored.
            if (pkt.FromId == DeviceId) return;

            LanDevice? p = null;
            lock (_devicesLock)
            {
                p = Devices.FirstOrDefault(d => d.Id == pkt.FromId);
                if (p == null)
                {
                    // An unknown sender is added as online without raising DeviceOnline; its IP
                    // comes from the TCP connection and its port from FromPort.
                    p = new LanDevice { Id = pkt.FromId, Name = pkt.FromName, Account = pkt.FromAccount, Ip = remoteIp?.ToString() ?? "", TcpPort = pkt.FromPort, LastSeen = DateTime.Now, IsOnline = true };
                    Devices.Add(p);
                }
                else
                {
                    // Existing address and port are only filled when missing; hello packets are
                    // what overwrite them.
                    if (remoteIp != null && string.IsNullOrEmpty(p.Ip)) p.Ip = remoteIp.ToString();
                    if (pkt.FromPort > 0 && p.TcpPort <= 0) p.TcpPort = pkt.FromPort;
                }
                // Any TCP packet refreshes LastSeen, which also keeps the watchdog from timing the
                // device out.
                p.LastSeen = DateTime.Now;
            }
            try
            {
                // Unknown packet types fall through and are ignored. Deserialization errors are
                // swallowed by the catch below.
                switch (pkt.Type)
                {
                case "chat":
                    var chat = JsonSerializer.Deserialize<ChatData>(pkt.Data);
                    if (chat != null) RaiseOnUi(() => ChatReceived?.Invoke(p, chat));
                    break;
                case "file_meta":
                    // File packets are handled synchronously on the connection task, not through
                    // RaiseOnUi.
                    HandleFileMeta(pkt);
                    break;
                case "file_chunk":
                    HandleFileChunk(pkt);
                    break;
                case "file_end":
                    HandleFileEnd(pkt);
                    break;
                case "meeting_invite":
                    var inv = JsonSerializer.Deserialize<MeetingInviteData>(pkt.Data);
                    if (inv != null) RaiseOnUi(() => MeetingInviteReceived?.Invoke(p, inv));
                    break;
                case "meeting_accept":
                    var acc = JsonSerializer.Deserialize<MeetingInviteData>(pkt.Data);
                    if (acc != null) RaiseOnUi(() => MeetingAccepted?.Invoke(p, acc));
                    break;
                case "meeting_reject":
                    var rej = JsonSerializer.Deserialize<MeetingInviteData>(pkt.Data);
                    if (rej != null) RaiseOnUi(() => MeetingRejected?.Invoke(p, rej));
                    break;
                case "meeting_end":
                    var endData = JsonSerializer.Deserialize<MeetingInviteData>(pkt.Data);
                    // Only the meeting Id is passed to MeetingEnded.
                    if (endData != null) RaiseOnUi(() => MeetingEnded?.Invoke(p, endData.MeetingId));
                    break;
                case "meeting_start":
                    var startReq = JsonSerializer.Deserialize<MeetingInviteData>(pkt.Data);
                    if (startReq != null) RaiseOnUi(() => MeetingStarted?.Invoke(p, startReq));
                    break;
                case "meeting_chat":
                    var mchat = JsonSerializer.Deserialize<MeetingChatData>(pkt.Data);
                    if (mchat != null) RaiseOnUi(() => MeetingChatReceived?.Invoke(p, mchat));
                    break;
                case "screen_frame":
                    var frame = JsonSerializer.Deserialize<ScreenFrameData>(pkt.Data);
                    if (frame != null) RaiseOnUi(() => ScreenFrameReceived?.Invoke(p, frame));
                    break;
                case "share_request":
                    var sr = JsonSerializer.Deserialize<ShareRequestData>(pkt.Data);
                    if (sr != null) RaiseOnUi(() => ShareRequestReceived?.Invoke(p, sr));
                    break;
                case "share_result":
                    var sres = JsonSerializer.Deserialize<ShareResultData>(pkt.Data);
                    if (sres != null) RaiseOnUi(() => ShareResultReceived?.Invoke(p, sres));
                    break;
                case "share_state":
                    var sstate = JsonSerializer.Deserialize<ShareStateData>(pkt.Data);
                    if (sstate != null) RaiseOnUi(() => ShareStateReceived?.Invoke(p, sstate));
                    break;
                case "share_signal":
                    var ssig = JsonSerializer.Deserialize<ShareSignalData>(pkt.Data);
                    if (ssig != null) RaiseOnUi(() => ShareSignalReceived?.Invoke(p, ssig));
                    break;
                case "whiteboard":
                    var wb = JsonSerializer.Deserialize<WhiteboardData>(pkt.Data);
                    if (wb != null) RaiseOnUi(() => WhiteboardReceived?.Invoke(p, wb));
                    break;
                }
            }
            catch { }
        }

        private void RaiseOnUi(Action act)
        {
            // Runs the action inline on non-Windows systems, when no WPF Application exists, or
            // when already on the UI thread; otherwise it is queued asynchronously.
            if (!OperatingSystem.IsWindows() || !PostToUi(act)) act();
        }

        /// <summary>有 WPF Application 且不在 UI 线程时投递到 UI 线程；WPF 类型只在此方法中，非 Windows 上不编译它（按无 Application 处理）。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool PostToUi(Action act)
        {
            var app = Application.Current;
            if (app == null || app.Dispatcher.CheckAccess()) return false;
            app.Dispatcher.BeginInvoke(act);
            return true;
        }

        // ---------------- 发送器 ----------------
        public async Task<bool> SendToAsync(LanDevice? device, NetPacket pkt, CancellationToken ct = default)
        {
            // A device without an address or a positive port cannot be reached, so the call
            // returns false without connecting.
            if (device == null || string.IsNullOrEmpty(device.Ip) || device.TcpPort <= 0) return false;
            // Sender identity is stamped onto the caller's packet object, overwriting whatever it
            // held.
            pkt.FromId = DeviceId; pkt.FromName = DisplayName; pkt.FromAccount = Account;
            pkt.FromPort = TcpPort; pkt.ToId = device.Id;   // 附带本机 TCP 端口，便于对方回连
            try
            {
                using var client = new TcpClient();
                // Connecting is limited to 250 ms and each write to 2 seconds. A timeout throws
                // from WaitAsync and, like any other failure, returns false.
                await client.ConnectAsync(device.Ip, device.TcpPort, ct).AsTask().WaitAsync(TimeSpan.FromMilliseconds(250), ct);
                var json = JsonSerializer.Serialize(pkt);
                var body = Encoding.UTF8.GetBytes(json);
                // The 4-byte length prefix read back by HandleClientAsync.
                var header = BitConverter.GetBytes(body.Length);
                await client.GetStream().WriteAsync(header.AsMemory(), ct).AsTask().WaitAsync(TimeSpan.FromSeconds(2), ct);
                await client.GetStream().WriteAsync(body.AsMemory(), ct).AsTask().WaitAsync(TimeSpan.FromSeconds(2), ct);
                return true;
            }
            catch { return false; }
        }

        private async Task<bool> SendBodyAsync(LanDevice? device, byte[] body, CancellationToken ct = default)
        {
            // Sends a body that already contains its own identity, such as a binary screen frame,
            // using the same framing and timeouts as SendToAsync.
            if (device == null || string.IsNullOrEmpty(device.Ip) || device.TcpPort <= 0) return false;
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(device.Ip, device.TcpPort, ct).AsTask().WaitAsync(TimeSpan.FromMilliseconds(250), ct);
                var header = BitConverter.GetBytes(body.Length);
                var stream = client.GetStream();
                await stream.WriteAsync(header.AsMemory(), ct).AsTask().WaitAsync(TimeSpan.FromSeconds(2), ct);
                await stream.WriteAsync(body.AsMemory(), ct).AsTask().WaitAsync(TimeSpan.FromSeconds(2), ct);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fire-and-forget; the success result is discarded.
        /// </summary>
        public void SendTo(LanDevice? device, NetPacket pkt) { _ = SendToAsync(device, pkt); }

        public void SendChat(LanDevice? device, string text)
        {
            // The timestamp uses a fixed "yyyy-MM-dd HH:mm:ss" local-time format.
            SendChat(device, new ChatData { Text = text, Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        public void SendChat(LanDevice? device, ChatData data)
        {
            // A caller-supplied Time is kept; only an empty one is filled with the current local
            // time.
            if (string.IsNullOrEmpty(data.Time)) data.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SendTo(device, new NetPacket { Type = "chat", Data = JsonSerializer.Serialize(data) });
        }

        // ---------------- 文件传输 ----------------
        public async Task SendFileAsync(LanDevice? device, string path, string targetDir = "")
        {
            // A missing file is skipped with no transfer entry.
            if (!File.Exists(path)) return;
            var fileId = Guid.NewGuid().ToString("N");
            var info = new FileInfo(path);
            // An empty file gives 0 chunks, so only meta and end are sent, and the receiver
            // completes at once because 0 >= 0.
            int totalChunks = (int)Math.Ceiling(info.Length / (double)ChunkSize);
            var meta = new FileMetaData { FileId = fileId, Name = info.Name, Size = info.Length, TotalChunks = totalChunks, TargetDir = targetDir, Sender = DisplayName, SenderAccount = Account };
            // device must be non-null because its Name is read here, before SendToAsync checks it.
            var task = new TransferTask { FileId = fileId, Name = info.Name, TotalBytes = info.Length, IsSend = true, Peer = device!.Name, StartedAt = DateTime.Now };
            RaiseOnUi(() => Transfers.Add(task));

            // The meta send result is not checked; if it fails, the receiver has no state and
            // ignores the chunks.
            await SendToAsync(device, new NetPacket { Type = "file_meta", Data = JsonSerializer.Serialize(meta) });
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[ChunkSize];
            int idx = 0;
            while (idx < totalChunks)
            {
                var read = await fs.ReadAsync(buffer, 0, ChunkSize);
                if (read <= 0) break;
                var chunk = new FileChunkData { FileId = fileId, Index = idx, Base64 = Convert.ToBase64String(buffer, 0, read) };
                var ok = await SendToAsync(device, new NetPacket { Type = "file_chunk", Data = JsonSerializer.Serialize(chunk) });
                // A failed chunk aborts the transfer and removes its entry; no end packet is sent.
                if (!ok) { RaiseOnUi(() => Transfers.Remove(task)); return; }
                idx++;
                // Progress counts whole chunks, so after two chunks DoneBytes is 524,288.
                task.DoneBytes = (long)idx * ChunkSize;
                RaiseOnUi(() => { });
            }
            await SendToAsync(device, new NetPacket { Type = "file_end", Data = JsonSerializer.Serialize(new FileEndData { FileId = fileId, Name = info.Name, Size = info.Length }) });
            // Progress is set to the full size, and the entry is removed about 3 seconds later.
            RaiseOnUi(() => { task.DoneBytes = task.TotalBytes; _ = Task.Delay(3000).ContinueWith(_ => Transfers.Remove(task)); });
        }

        public void SendFile(LanDevice? device, string path, string targetDir = "")
        {
            // Fire-and-forget wrapper; exceptions from the async method are not observed.
            _ = SendFileAsync(device, path, targetDir);
        }

        private void HandleFileMeta(NetPacket pkt)
        {
            var meta = JsonSerializer.Deserialize<FileMetaData>(pkt.Data);
            if (meta == null) return;
            lock (_fileLock)
            {
                // Received files always land under SharedRoot, which is created if absent.
                var root = SettingsService.Instance.SharedRoot;
                try
                {
                    Directory.CreateDirectory(root);
                    var rootFull = Path.GetFullPath(root);
                    var dir = meta.TargetDir;
                    // '/' becomes '\\' and leading separators are trimmed, so TargetDir is treated
                    // as relative to the root. A value such as "..\\x" resolves outside the root
                    // and the meta is dropped.
                    var target = string.IsNullOrWhiteSpace(dir) ? rootFull : Path.GetFullPath(Path.Combine(rootFull, dir.Replace('/', '\\').TrimStart('\\')));
                    if (!IsInsideFolder(rootFull, target)) return;
                    Directory.CreateDirectory(target);
                    // The file name is checked the same way against the target folder.
                    // FileMode.Create truncates an existing file with that name.
                    var path = Path.GetFullPath(Path.Combine(target, meta.Name));
                    if (!IsInsideFolder(target, path)) return;
                    var state = new FileReceiveState { Meta = meta, FromId = pkt.FromId, Stream = new FileStream(path, FileMode.Create, FileAccess.Write) };
                    // A repeated FileId replaces the earlier state without closing its stream.
                    _fileReceives[meta.FileId] = state;
                    var task = new TransferTask { FileId = meta.FileId, Name = meta.Name, TotalBytes = meta.Size, IsSend = false, Peer = pkt.FromName, StartedAt = DateTime.Now };
                    RaiseOnUi(() => Transfers.Add(task));
                }
                catch { }
            }
        }

        /// <summary>
        /// Case-insensitive prefix test with a trailing separator, so "C:\\Share" accepts
        /// "C:\\Share\\a.txt" but not "C:\\Shared\\a.txt". A path equal to the folder counts as
        /// inside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var baseDir = Path.TrimEndingDirectorySeparator(folder);
            if (string.Equals(path, baseDir, StringComparison.OrdinalIgnoreCase)) return true;
            if (!Path.EndsInDirectorySeparator(baseDir)) baseDir += Path.DirectorySeparatorChar;
            return path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void HandleFileChunk(NetPacket pkt)
        {
            var chunk = JsonSerializer.Deserialize<FileChunkData>(pkt.Data);
            if (chunk == null) return;
            lock (_fileLock)
            {
                // Chunks for unknown or already-finished FileIds are dropped.
                if (!_fileReceives.TryGetValue(chunk.FileId, out var state)) return;
                try
                {
                    var bytes = Convert.FromBase64String(chunk.Base64);
                    // Each chunk is written at its own offset, Index * ChunkSize, so out-of-order
                    // chunks still land in the right place; chunk 3 starts at byte 786,432.
                    state.Stream.Position = (long)chunk.Index * ChunkSize;
                    state.Stream.Write(bytes, 0, bytes.Length);
                    state.ExpectedChunk = chunk.Index + 1;
                    state.ReceivedChunks++;
                    var task = Transfers.FirstOrDefault(t => t.FileId == chunk.FileId);
                    // Progress is the current file length, which is the furthest offset written so
                    // far.
                    var done = state.Stream.Length;
                    if (task != null) RaiseOnUi(() => { task.DoneBytes = done; });
                    // If file_end arrived before the last chunk, the stored packet is replayed
                    // once the chunk count is reached. The lock is re-entrant, so the nested call
                    // can take _fileLock again.
                    if (state.EndPacket != null && state.ReceivedChunks >= state.Meta.TotalChunks) HandleFileEnd(state.EndPacket);
                }
                catch { }
            }
        }

        private void HandleFileEnd(NetPacket pkt)
        {
            var end = JsonSerializer.Deserialize<FileEndData>(pkt.Data);
            if (end == null) return;
            lock (_fileLock)
            {
                if (!_fileReceives.TryGetValue(end.FileId, out var state)) return;
                // An early end packet is parked in the state; HandleFileChunk finishes the file
                // later.
                if (state.ReceivedChunks < state.Meta.TotalChunks) { state.EndPacket = pkt; return; }
                string savedPath = state.Stream.Name;
                try { state.Stream.Dispose(); } catch { }
                // The stream is closed and the state removed before any event is raised, so later
                // duplicates of this FileId are ignored.
                _fileReceives.Remove(end.FileId);

                LanDevice? p = null;
                // _devicesLock is taken inside _fileLock, which is why other paths call
                // ReleaseFileReceives only outside _devicesLock.
                lock (_devicesLock) { p = Devices.FirstOrDefault(d => d.Id == pkt.FromId); }
                // FileReceived fires only when the sender is in Devices; the file is saved either
                // way.
                if (p != null) RaiseOnUi(() => FileReceived?.Invoke(p, end.Name, savedPath));

                var task = Transfers.FirstOrDefault(t => t.FileId == end.FileId);
                if (task != null) RaiseOnUi(() => _ = Task.Delay(3000).ContinueWith(_ => Transfers.Remove(task)));
            }
        }

        /// <summary>发送方退出或离线后不会再发 file_end：关闭其未收完的文件并移除传输项。</summary>
        private void ReleaseFileReceives(string fromId)
        {
            lock (_fileLock)
            {
                // ToList snapshots the matches so entries can be removed while iterating.
                // Partially written files stay on disk; only their streams are closed.
                foreach (var (fileId, state) in _fileReceives.Where(r => r.Value.FromId == fromId).ToList())
                {
                    try { state.Stream.Dispose(); } catch { }
                    _fileReceives.Remove(fileId);
                    var task = Transfers.FirstOrDefault(t => t.FileId == fileId);
                    if (task != null) RaiseOnUi(() => Transfers.Remove(task));
                }
            }
        }

        // ---------------- 视频会议信令 ----------------
        public void SendMeetingInvite(LanDevice device, MeetingInviteData invite)
            => SendTo(device, new NetPacket { Type = "meeting_invite", Data = JsonSerializer.Serialize(invite) });

        public void SendMeetingAccept(LanDevice device, MeetingInviteData invite)
            => SendTo(device, new NetPacket { Type = "meeting_accept", Data = JsonSerializer.Serialize(invite) });

        public void SendMeetingReject(LanDevice device, MeetingInviteData invite)
            => SendTo(device, new NetPacket { Type = "meeting_reject", Data = JsonSerializer.Serialize(invite) });

        /// <summary>
        /// The end signal reuses MeetingInviteData with only MeetingId set.
        /// </summary>
        public void SendMeetingEnd(LanDevice device, string meetingId)
            => SendTo(device, new NetPacket { Type = "meeting_end", Data = JsonSerializer.Serialize(new MeetingInviteData { MeetingId = meetingId }) });

        /// <summary>主持人广播开始推流时调用，被邀请者收到后可立刻把自己加入推流。</summary>
        public void SendMeetingStart(LanDevice device, MeetingInviteData invite)
        {
            SendTo(device, new NetPacket { Type = "meeting_start", Data = JsonSerializer.Serialize(invite) });
        }
        
        public void SendMeetingChat(LanDevice device, MeetingChatData chat)
            => SendTo(device, new NetPacket { Type = "meeting_chat", Data = JsonSerializer.Serialize(chat) });

        /// <summary>
        /// JSON variant; the image travels inside the packet, unlike SendScreenFrameBinary.
        /// </summary>
        public void SendScreenFrame(LanDevice device, ScreenFrameData frame)
            => SendTo(device, new NetPacket { Type = "screen_frame", Data = JsonSerializer.Serialize(frame) });

        /// <summary>
        /// 发送带真实 JPEG 字节的二进制屏幕帧（省去 Base64 膨胀 + JSON 序列化）。
        /// 线路格式：[magic][4 字节元数据长度][元数据 JSON][jpeg 字节]
        /// </summary>
        public void SendScreenFrameBinary(LanDevice device, ScreenFrameData frame, byte[] payload)
        {
            // device is checked for null here, so a null device returns early instead of throwing.
            if (device == null || payload == null || payload.Length == 0) return;
            var meta = new BinaryScreenFrameMeta
            {
                FromId = DeviceId,
                FromName = DisplayName,
                FromAccount = Account,
                Frame = frame
            };
            try
            {
                var metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta);
                // With 120 bytes of metadata and a 50,000-byte JPEG, the body is 1 + 4 + 120 +
                // 50,000 = 50,125 bytes, still subject to the receiver's 64 MiB limit.
                var body = new byte[1 + 4 + metaBytes.Length + payload.Length];
                body[0] = ScreenFrameMagic;
                // The metadata length is written in this machine's byte order at offsets 1 to 4,
                // where DispatchBinaryScreenFrame reads it back.
                BitConverter.TryWriteBytes(body.AsSpan(1, 4), metaBytes.Length);
                Buffer.BlockCopy(metaBytes, 0, body, 5, metaBytes.Length);
                Buffer.BlockCopy(payload, 0, body, 5 + metaBytes.Length, payload.Length);
                // Fire-and-forget; a failed send simply drops this frame.
                _ = SendBodyAsync(device, body);
            }
            catch { }
        }

        private void DispatchBinaryScreenFrame(byte[] body)
        {
            try
            {
                var metaLen = BitConverter.ToInt32(body, 1);
                // The metadata length must fit inside the body after the 5-byte prefix, otherwise
                // the frame is dropped.
                if (metaLen <= 0 || metaLen > body.Length - 5) return;
                var metaJson = Encoding.UTF8.GetString(body, 5, metaLen);
                var meta = JsonSerializer.Deserialize<BinaryScreenFrameMeta>(metaJson);
                // The sender's own frames and frames without an Id are ignored.
                if (meta == null || string.IsNullOrEmpty(meta.FromId) || meta.FromId == DeviceId) return;
                var payload = new byte[body.Length - 5 - metaLen];
                Buffer.BlockCopy(body, 5 + metaLen, payload, 0, payload.Length);

                LanDevice? p = null;
                lock (_devicesLock)
                {
                    p = Devices.FirstOrDefault(d => d.Id == meta.FromId);
                    if (p == null)
                    {
                        // An unknown sender is added with no address and port 0, so replies to it
                        // fail until its hello fills them in.
                        p = new LanDevice
                        {
                            Id = meta.FromId,
                            Name = meta.FromName,
                            Account = meta.FromAccount,
                            Ip = "",
                            TcpPort = 0,
                            LastSeen = DateTime.Now,
                            IsOnline = true
                        };
                        Devices.Add(p);
                    }
                    p.LastSeen = DateTime.Now;
                }

                var frame = meta.Frame;
                frame.Data = payload;
                // The JPEG bytes go in Data and Base64Jpeg is cleared, so handlers can tell binary
                // frames apart.
                frame.Base64Jpeg = "";
                RaiseOnUi(() => ScreenFrameReceived?.Invoke(p, frame));
            }
            catch { }
        }

        // ---------------- 共享申请与应答 ----------------
        public void SendShareRequest(LanDevice device, ShareRequestData data)
            => SendTo(device, new NetPacket { Type = "share_request", Data = JsonSerializer.Serialize(data) });

        public void SendShareResult(LanDevice device, ShareResultData data)
            => SendTo(device, new NetPacket { Type = "share_result", Data = JsonSerializer.Serialize(data) });
        
        public void SendShareState(LanDevice device, ShareStateData data)
            => SendTo(device, new NetPacket { Type = "share_state", Data = JsonSerializer.Serialize(data) });

        public void SendShareSignal(LanDevice device, ShareSignalData data)
            => SendTo(device, new NetPacket { Type = "share_signal", Data = JsonSerializer.Serialize(data) });

        // ---------------- 白板与标注同步 ----------------
        public void SendWhiteboard(LanDevice device, WhiteboardData data)
            => SendTo(device, new NetPacket { Type = "whiteboard", Data = JsonSerializer.Serialize(data) });

        /// <summary>
        /// Sender identity for binary frames, which travel without the NetPacket wrapper that
        /// carries it for JSON packets.
        /// </summary>
        private sealed class BinaryScreenFrameMeta
        {
            public string FromId { get; set; } = "";
            public string FromName { get; set; } = "";
            public string FromAccount { get; set; } = "";
            public ScreenFrameData Frame { get; set; } = new ScreenFrameData();
        }

        /// <summary>
        /// Per-file receive progress; EndPacket holds a file_end that arrived before all chunks
        /// did.
        /// </summary>
        private class FileReceiveState
        {
            public FileStream Stream { get; set; } = null!;
            public int ExpectedChunk { get; set; }
            public int ReceivedChunks { get; set; }
            public NetPacket? EndPacket { get; set; }
            public FileMetaData Meta { get; set; } = new FileMetaData();
            public string FromId { get; set; } = "";
        }
    }
}
