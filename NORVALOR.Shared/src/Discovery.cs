/*
 * Finds hosts on the local network over UDP. A host calls StartResponder, which binds UdpPort and
 * answers each datagram matching the probe text with a JSON DiscoveredHost giving its name and
 * HTTP port. A client calls ScanAsync, which sends the probe to ScanTarget and collects JSON
 * replies until the timeout, filling Ip from each sender's address. Both sides must use the same
 * UdpPort value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NORVALOR.Shared
{
    /// <summary>扫描到的主机：地址、HTTP 端口与主机名。</summary>
    public class DiscoveredHost
    {
        public string Ip { get; set; } = "";
        public int Port { get; set; }
        public string HostName { get; set; } = "";
    }

    /// <summary>
    /// 局域网主机发现（UDP）：客户端广播探测串，主机端应答自己的主机名与 HTTP 端口。
    /// </summary>
    public static class Discovery
    {
        /// <summary>
        /// Incoming datagrams must decode as UTF-8 to exactly this text to get an answer.
        /// </summary>
        private const string Probe = "NORVALOR_DISCOVER";

        /// <summary>发现用的 UDP 端口。</summary>
        public static int UdpPort { get; set; } = 19580;

        /// <summary>扫描发送的目标地址，默认局域网广播。</summary>
        public static IPAddress ScanTarget { get; set; } = IPAddress.Broadcast;

        /// <summary>启动应答端；端口被占用时返回 null（服务照常运行，只是不能被扫描到）。</summary>
        public static UdpClient? StartResponder(string hostName, int port)
        {
            UdpClient udp;
            // Binding fails with SocketException when the port is already in use, and the method
            // then returns null.
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Any, UdpPort)); }
            catch (SocketException) { return null; }
            // The reply is serialized once and reused for every probe. Ip stays empty because the
            // scanner fills it from the sender address.
            var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new DiscoveredHost { Port = port, HostName = hostName }));
            _ = Task.Run(async () =>
            {
                // The loop ends only when the returned client is disposed, surfacing as
                // ObjectDisposedException. Socket errors are ignored and receiving continues, so
                // the caller stops the responder by disposing it.
                while (true)
                {
                    try
                    {
                        var r = await udp.ReceiveAsync();
                        if (Encoding.UTF8.GetString(r.Buffer) == Probe)
                            await udp.SendAsync(reply, reply.Length, r.RemoteEndPoint);
                    }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { }
                }
            });
            return udp;
        }

        /// <summary>广播探测并在 timeoutMs 内收集应答（按地址与端口去重）。</summary>
        public static async Task<IEnumerable<DiscoveredHost>> ScanAsync(int timeoutMs)
        {
            var found = new List<DiscoveredHost>();
            // Port 0 binds an ephemeral local port, and responders send their replies back to that
            // port.
            using var udp = new UdpClient(0) { EnableBroadcast = true };
            var probe = Encoding.UTF8.GetBytes(Probe);
            try { await udp.SendAsync(probe, probe.Length, new IPEndPoint(ScanTarget, UdpPort)); }
            catch (SocketException) { return found; }
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) break;
                var recv = udp.ReceiveAsync();
                // Each pass races a new receive against the remaining time. For example, with
                // timeoutMs 2000 and a reply at 500 ms, the next wait is about 1500 ms. When the
                // delay wins, the pending receive is abandoned and ends when the client is
                // disposed on return.
                if (await Task.WhenAny(recv, Task.Delay(left)) != recv) break;
                try
                {
                    var r = recv.Result;
                    var host = JsonSerializer.Deserialize<DiscoveredHost>(r.Buffer);
                    // Datagrams that are not valid JSON throw and are swallowed; ones with no
                    // positive Port are skipped.
                    if (host == null || host.Port <= 0) continue;
                    host.Ip = r.RemoteEndPoint.Address.ToString();
                    // Deduplicates on Ip and Port, so a host answering twice counts once, but one
                    // address with two ports is listed twice.
                    if (!found.Any(h => h.Ip == host.Ip && h.Port == host.Port)) found.Add(host);
                }
                catch (Exception) { }
            }
            return found;
        }

        /// <summary>本机已启用网卡的 IPv4 地址（不含回环）。</summary>
        public static IEnumerable<string> GetLocalIPv4()
            => NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToList();
    }
}
