/*
 * Describes a device seen on the LAN, with its address, online flag and last-seen time. It derives
 * display text from these: a status label, an "ip:port" address, a one-character avatar, and a
 * palette color chosen from the name or Id.
 */
using System;
using System.Linq;
using System.Text;

namespace LanCollab.Desktop.Models
{
    public class LanDevice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Account { get; set; } = "";
        public string Ip { get; set; } = "";
        public int TcpPort { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsOnline { get; set; }

        public string Status => IsOnline ? "在线" : "离线";
        public string Address => $"{Ip}:{TcpPort}";

        // 头像文本：取姓名首个字符；避免分隔 surrogate pair（会导致“无效的 Unicode 代码点”）
        public string AvatarText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Name)) return "?";
                // 用 Rune 按完整码点取第一个字符，不会切开 surrogate pair。
                var s = Name.Trim();
                if (s.Length == 0) return "?";
                var rune = s.EnumerateRunes().FirstOrDefault();
                return rune.Value != 0 ? rune.ToString() : "?";
            }
        }

        // 根据姓名/Id 生成稳定的头像背景色
        public string AvatarColor
        {
            get
            {
                // 优先按姓名着色，没有姓名按 Id
                string basis = string.IsNullOrWhiteSpace(Name) ? Id : Name;
                string[] palette = new[] { "#2F6BFF", "#0AC2A8", "#F59E0B", "#EF4444", "#8B5CF6", "#EC4899", "#14B8A6", "#6366F1", "#84CC16", "#F97316" };
                if (string.IsNullOrWhiteSpace(basis)) return palette[0];
                int hash = 0;
                // This multiply-by-31 hash depends only on the characters, so the same text always
                // maps to the same color. For example, "Ab" gives 65*31+98 = 2113, and 2113 % 10 =
                // 3, which picks "#EF4444".
                foreach (char c in basis) { hash = unchecked(hash * 31 + c); }
                // Clearing the sign bit keeps the palette index non-negative after the multiply
                // overflows.
                hash &= 0x7fffffff;
                return palette[hash % palette.Length];
            }
        }
    }
}
