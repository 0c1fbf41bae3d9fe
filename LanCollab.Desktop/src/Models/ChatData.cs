/*
 * One chat message: text, a Base64 image with a Base64 thumbnail, a Base64 voice clip with its
 * duration, and a file name and relative path, plus sender name, account and time text. Every
 * string defaults to "" rather than null.
 */
namespace LanCollab.Desktop.Models
{
    public class ChatData
    {
        public string Text { get; set; } = "";
        public string Time { get; set; } = "";
        public string ImageBase64 { get; set; } = "";
        public string ImageThumbBase64 { get; set; } = "";
        public string Sender { get; set; } = "";
        public string SenderAccount { get; set; } = "";
        public string FileName { get; set; } = "";
        public string FileRelPath { get; set; } = "";
        public string VoiceBase64 { get; set; } = "";
        public double VoiceDuration { get; set; }
        // 目标会话ID（发送消息时的当前会话，如 "g0"/"u1001"）
        public string TargetConversationId { get; set; } = "";
    }
}
