/*
 * Messages for a screen-share exchange in a meeting: a request naming the meeting and sender, and
 * a reply saying whether it was approved and why. Either may carry an RTSP address, left empty
 * when absent.
 */
namespace LanCollab.Desktop.Models
{
    public class ShareRequestData
    {
        public string MeetingId { get; set; } = "";
        public string Sender { get; set; } = "";
        public string SenderAccount { get; set; } = "";
        public string Time { get; set; } = "";
        // 可选：携带投屏源的 RTSP 地址。
        public string RtspUrl { get; set; } = "";
    }

    public class ShareResultData
    {
        public bool Approved { get; set; }
        public string MeetingId { get; set; } = "";
        public string Sender { get; set; } = "";
        public string Reason { get; set; } = "";
        // 可选：同意投屏后携带投屏方的 RTSP 地址。
        public string RtspUrl { get; set; } = "";
    }
}
