/*
 * Passes chat messages through a shared folder. Each recipient has a subfolder named after their
 * sanitized account. Enqueue writes one JSON file per message into the recipient's subfolder. Poll
 * reads each file in the caller's own subfolder, deletes it and raises MailboxMessageReceived.
 * Both calls do nothing when the store path from settings is blank.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services
{
    /// <summary>聊天共享存储：在消息目录下按接收人维护信箱文件夹，发送方把消息投递进去，
    /// 接收方轮询自己的文件夹读取并删除。替代广播/可达性发现的方式，
    /// 多台主机（邮件系统里的多个局域网）之间双向可达。</summary>
    public class ChatMailboxService
    {
        public static ChatMailboxService Instance { get; } = new();

        /// <summary>
        /// Raised once per file that parses, on the thread that called Poll.
        /// </summary>
        public event Action<ChatData>? MailboxMessageReceived;

        private ChatMailboxService() { }

        private static string StorePath => SettingsService.Instance.ChatStorePath;

        public bool IsConfigured => !string.IsNullOrWhiteSpace(StorePath);

        private static string Sanitize(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            char[] chars = s.ToCharArray();
            // Each character that is invalid in a Windows file name becomes "_"; for example "a:b"
            // maps to folder "a_b", the same folder as the account "a_b".
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }

        /// <summary>把消息投递到接收人的共享信箱；返回是否成功写入。</summary>
        public bool Enqueue(ChatData data, string targetAccount)
        {
            if (!IsConfigured || string.IsNullOrWhiteSpace(targetAccount) || data == null) return false;
            try
            {
                string dir = Path.Combine(StorePath, Sanitize(targetAccount));
                Directory.CreateDirectory(dir);
                // The millisecond timestamp comes first so names sort roughly by send time, and
                // the GUID keeps names distinct within the same millisecond.
                string file = Path.Combine(dir,
                    $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json");
                // UTF-8 without a byte order mark.
                File.WriteAllText(file, JsonSerializer.Serialize(data), new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>读取并消费自己信箱里的消息（读完删除）。</summary>
        public void Poll(string myAccount)
        {
            if (!IsConfigured || string.IsNullOrWhiteSpace(myAccount)) return;
            try
            {
                string dir = Path.Combine(StorePath, Sanitize(myAccount));
                if (!Directory.Exists(dir)) return;
                // Only .json files in the caller's own folder are read; other files are left in
                // place.
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    ChatData? data = null;
                    // An unreadable or malformed file gives null data but is still deleted on the
                    // next line, so it is not retried on every poll.
                    try { data = JsonSerializer.Deserialize<ChatData>(File.ReadAllText(file)); } catch { }
                    try { File.Delete(file); } catch { }
                    // The event fires after the delete, so a handler that throws (swallowed by the
                    // outer catch) stops the loop; files not yet reached stay for the next poll.
                    if (data != null) MailboxMessageReceived?.Invoke(data);
                }
            }
            catch
            {
            }
        }
    }
}
