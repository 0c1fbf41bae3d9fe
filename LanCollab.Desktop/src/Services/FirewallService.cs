/*
 * Opens inbound Windows firewall ports through netsh by deleting and recreating two named rules,
 * one TCP and one UDP, on each EnsureRule call.
 */
using System;
using System.Diagnostics;

namespace LanCollab.Desktop.Services;

/// <summary>
/// Windows 防火墙入站放行规则（netsh）：主机 HTTP 8080、账号服务 8123、
/// 局域网 P2P（UDP 19550 / TCP 19550-19569）与局域网发现（UDP Discovery.UdpPort）。
/// 需要管理员权限；失败时静默（规则保持原样）。非 Windows 上不做任何事。
/// </summary>
public static class FirewallService
{
    /// <summary>
    /// A new array is built on each access. The TCP range 19550-19569 covers every port
    /// LanNetworkService.Start tries for its listener.
    /// </summary>
    private static (string Name, string Protocol, string Ports)[] Rules => new[]
    {
        ("NORVALOR-TCP", "TCP", "8080,8123,19550-19569"),
        ("NORVALOR-UDP", "UDP", $"19550,{NORVALOR.Shared.Discovery.UdpPort}"),
    };

    public static void EnsureRule()
    {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var (name, protocol, ports) in Rules)
        {
            // 先删后加：端口表变化时规则随之更新，重复调用也只留一条
            Netsh("delete", "rule", $"name={name}");
            Netsh("add", "rule", $"name={name}", "dir=in", "action=allow", $"protocol={protocol}", $"localport={ports}", "profile=any");
        }
    }

    /// <summary>
    /// ArgumentList passes each argument separately, so no manual quoting is needed. The call waits
    /// up to 10 seconds, and any failure, including netsh not starting, is ignored.
    /// </summary>
    private static void Netsh(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh.exe") { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("advfirewall");
            psi.ArgumentList.Add("firewall");
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p?.WaitForExit(10_000);
        }
        catch { }
    }
}
