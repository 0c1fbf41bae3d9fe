/*
 * Plain data classes for conversation list entries, chat messages and group conversations. A
 * message's kind is not stored but derived from which payload fields are non-empty: image, file
 * and voice each test their own fields, and IsText holds only when none of the three do.
 * ShowSender and DisplaySender are marked JsonIgnore, so they are left out of JSON output and can
 * be set freely for display.
 */
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models;

public class Conversation
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string LastMsg { get; set; } = "";
    public string Time { get; set; } = "";
    public string Unread { get; set; } = "";
    public string AvatarColor { get; set; } = "#2F6BFF";
    public bool Pinned { get; set; }
}
public class ChatMessage
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string ConversationId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string Text { get; set; } = "";
    public string Time { get; set; } = "";
    public bool IsMine { get; set; }
    public string AvatarColor { get; set; } = "#2F6BFF";
    public string AvatarText { get; set; } = "";

    // Image support
    public string ImageBase64 { get; set; } = "";
    public string ImageThumbBase64 { get; set; } = "";
    /// <summary>
    /// A message with only a thumbnail and no full image still counts as an image.
    /// </summary>
    public bool IsImage => !string.IsNullOrEmpty(ImageBase64) || !string.IsNullOrEmpty(ImageThumbBase64);

    // File support
    public string FileName { get; set; } = "";
    public string FileSize { get; set; } = "";
    public string FileRelPath { get; set; } = "";   // 文件相对路径
    /// <summary>
    /// File detection looks at FileName alone, so a set FileSize or FileRelPath with an empty name
    /// is not a file.
    /// </summary>
    public bool IsFile => !string.IsNullOrEmpty(FileName);

    // Voice support
    public string VoiceBase64 { get; set; } = "";
    public double VoiceDuration { get; set; }
    public bool IsVoice => !string.IsNullOrEmpty(VoiceBase64);

    /// <summary>
    /// The kind flags are not exclusive, since a message can pass several of them at once; this is
    /// the fallback when none apply.
    /// </summary>
    public bool IsText => !IsImage && !IsFile && !IsVoice;

    // Recall support
    public bool IsRecalled { get; set; }

    // Quote support
    public string QuoteSender { get; set; } = "";
    public string QuoteText { get; set; } = "";
    public string QuoteFileName { get; set; } = "";
    public bool QuoteIsImage { get; set; }
    public bool QuoteIsFile { get; set; }

    // The quote display text (with prefix based on type)
    public string QuoteDisplay
    {
        get
        {
            // The image flag is checked first, so it wins if both quote flags are set; QuoteText
            // is shown only when neither is set.
            if (QuoteIsImage) return "[图片]";
            if (QuoteIsFile) return "[文件] " + QuoteFileName;
            // The null-coalesce covers a null assigned after construction.
            return QuoteText ?? "";
        }
    }

    // Whether to show the sender name
    [JsonIgnore] public bool ShowSender { get; set; }

    [JsonIgnore] public string DisplaySender { get; set; } = "";
}
public class GroupConversation
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string MemberIds { get; set; } = "";
    public string CreatorId { get; set; } = "";
    public string AvatarColor { get; set; } = "#8B5CF6";
    public string CreatedAt { get; set; } = "";

    public string AvatarText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Name)) return "群";
            // Takes the first character of the trimmed name, so "  Sales" gives "S"; a blank name
            // falls back to the fixed label above.
            return Name.Trim().Substring(0, 1);
        }
    }

    public string MemberCountText
    {
        get
        {
            // Empty entries are dropped, so "a,,b," counts 2 and gives "2 人".
            int count = string.IsNullOrEmpty(MemberIds) ? 0 : MemberIds.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Length;
            return $"{count} 人";
        }
    }
}
