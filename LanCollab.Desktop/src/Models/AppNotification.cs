/*
 * Holds one locally stored notification as plain settable fields; every string starts empty and
 * IsRead starts false.
 */
namespace LanCollab.Desktop.Models;

/// <summary>本地通知（Notifications 表）。</summary>
public class AppNotification
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Time { get; set; } = "";
    public string TargetTag { get; set; } = "";
    public bool IsRead { get; set; }
}
