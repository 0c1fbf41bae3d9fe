/*
 * Holds one person record (identity, profile fields, stored password hash and salt, and a
 * permissions JSON string) plus display helpers computed on read. Avatar is either an image file
 * name or short text. HasImageAvatar decides which of the two it is, and AvatarText falls back to
 * the first character of the name. AvatarColor picks a colour from the name, account or Id, so the
 * same key always gets the same colour.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models
{
    public class PersonItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Avatar { get; set; } = "";
        public const int DefaultAvatarCount = 12;

        /// <summary>默认头像文件名（avatar_01.png … 循环）。</summary>
        public static string DefaultAvatarFile(int index)
        {
            // The double modulo keeps negative indexes in range before shifting to 1-based. Index
            // 13 gives 1, then 2 and avatar_02.png; index -1 gives (-1 + 12) % 12 = 11, then 12
            // and avatar_12.png.
            var i = (index % DefaultAvatarCount + DefaultAvatarCount) % DefaultAvatarCount + 1;
            return $"avatar_{i:00}.png";
        }
        public string Name { get; set; } = ""; // 姓名
        public string Account { get; set; } = ""; // 账号
        public string Phone { get; set; } = ""; // 手机号
        public string Department { get; set; } = ""; // 部门
        public string Position { get; set; } = ""; // 职务
        public string Role { get; set; } = ""; // 角色
        public string Permissions { get; set; } = ""; // 权限(JSON)

        [JsonIgnore]
        public bool HasImageAvatar
        {
            get
            {
                var a = Avatar ?? "";
                // A file name needs at least one character before a four-letter extension such as
                // .png, so anything shorter than five characters is treated as text.
                if (a.Length < 5) return false;
                return a.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || a.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || a.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                    || a.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
                    || a.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string AvatarText
        {
            get
            {
                // A non-blank Avatar that is not an image file name is shown exactly as stored, as
                // a text avatar.
                if (!HasImageAvatar && !string.IsNullOrWhiteSpace(Avatar))
                    return Avatar;
                if (string.IsNullOrWhiteSpace(Name)) return "?";
                var t = Name.Trim();
                if (t.Length == 0) return "?";
                // Takes the first Unicode scalar rather than the first char, so a character
                // outside the Basic Multilingual Plane stays whole instead of becoming half a
                // surrogate pair.
                var rune = t.EnumerateRunes().FirstOrDefault();
                // An empty rune sequence yields the default rune, whose value is 0.
                if (rune.Value != 0) return rune.ToString();
                return "?";
            }
        }
        public string PasswordHash { get; set; } = ""; // 密码哈希
        public string Salt { get; set; } = ""; // 盐
        public string Status { get; set; } = ""; // 状态

        [JsonIgnore]
        public PermissionSet PermissionsDetail
        {
            get => PermissionSet.FromPermissions(Permissions);
            // Only the Permissions string is serialized; assigning null stores an empty string.
            set => Permissions = value?.ToJson() ?? "";
        }

        public bool IsOnline { get; set; }
        public string AvatarColor
        {
            get
            {
                // Falls back from Name to Account to Id, so even an unnamed record gets a colour.
                var key = string.IsNullOrWhiteSpace(Name) ? Account : Name;
                if (string.IsNullOrWhiteSpace(key)) key = Id;
                // simple deterministic color based on name
                string[] palette = { "#2F6BFF", "#0AC2A8", "#F59E0B", "#EF4444", "#8B5CF6", "#EC4899", "#14B8A6", "#6366F1", "#84CC16", "#F97316" };
                var hash = 0;
                foreach (var c in key)
                    hash = (hash * 31 + c) & 0x7fffffff;
                return palette[hash % palette.Length];
            }
        }
    }
}
