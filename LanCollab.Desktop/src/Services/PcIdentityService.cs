/*
 * Supplies a machine fingerprint made of three parts: the machine name, a random id kept in a JSON
 * file under the user's Documents folder, and the MAC addresses of active adapters. The id is read
 * or created once when the single instance is built, so every caller in the process sees the same
 * value.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// PC 客户端设备指纹:机器名 + PcId(首次生成后持久化到 data/pc_identity.json)
    /// + MAC 列表(活跃的非回环、非隧道网卡)。
    /// </summary>
    public class PcIdentityService
    {
        public static PcIdentityService Instance { get; } = new PcIdentityService();

        /// <summary>
        /// Resolves to Documents\NORVALOR_Data\data for the current user.
        /// </summary>
        private static readonly string IdentityDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "NORVALOR_Data", "data");
        private static readonly string IdentityPath = Path.Combine(IdentityDir, "pc_identity.json");

        /// <summary>本机唯一标识(首次生成并持久化,重启复用同一份)。</summary>
        public string PcId { get; }

        /// <summary>本机机器名。</summary>
        public string PcName { get; } = Environment.MachineName;

        private PcIdentityService()
        {
            PcId = LoadOrCreatePcId();
        }

        /// <summary>首次生成并持久化 PcId;之后重启读同一份。</summary>
        private static string LoadOrCreatePcId()
        {
            try
            {
                // The saved id is reused only when the file parses and PcId holds a non-blank
                // string. GetString throws on a non-string value, which also leads to a new id.
                if (File.Exists(IdentityPath))
                {
                    var json = File.ReadAllText(IdentityPath);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("PcId", out var el))
                    {
                        var v = el.GetString();
                        if (!string.IsNullOrWhiteSpace(v)) return v!;
                    }
                }
            }
            catch { /* 文件损坏或读失败 → 重新生成 */ }

            // The "N" format gives 32 hex digits without hyphens.
            var fresh = Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(IdentityDir);
                // The anonymous object serializes as {"PcId":"..."}, the same property name read
                // above.
                File.WriteAllText(IdentityPath, JsonSerializer.Serialize(new { PcId = fresh }));
            }
            catch { /* 落盘失败仍以内存 id 继续,本次进程内有效 */ }
            // If the write failed, the next process start creates a different id.
            return fresh;
        }

        /// <summary>活跃非回环物理 MAC(大写,去重,逗号拼接)。</summary>
        public string GetMacs()
        {
            try
            {
                // Adapters with an empty physical address are skipped. ToString gives bare hex
                // digits such as 001A2B3C4D5E, and duplicates are removed after upper-casing. Any
                // exception yields "".
                var raw = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                              && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                              && n.OperationalStatus == OperationalStatus.Up
                              && !string.IsNullOrEmpty(n.GetPhysicalAddress().ToString()))
                    .Select(n => n.GetPhysicalAddress().ToString().ToUpperInvariant())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                return string.Join(",", raw);
            }
            catch { return ""; }
        }

        /// <summary>生成一个随机绑定令牌。</summary>
        public string NewBindToken() => Guid.NewGuid().ToString("N");
    }
}
