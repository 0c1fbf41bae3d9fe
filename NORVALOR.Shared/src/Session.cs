/*
 * Holds process-wide static state that any page can reach: one host client, one whiteboard client,
 * a display name, and a connection event that any caller raises through NotifyConnectionChanged.
 */
using NORVALOR.Shared.Services; // WhiteboardClient 在 Services 命名空间

namespace NORVALOR.Shared;

/// <summary>
/// 全局会话：维护与主机的 HTTP 客户端单例，所有页面共享同一实例。
/// </summary>
public static class Session
{
    public static HostClient Host { get; } = new();
    public static WhiteboardClient Whiteboard { get; } = new();
    public static string UserName { get; set; } = "用户";
    // ★ 连接状态变化事件
    public static event Action<bool>? ConnectionChanged;
    /// <summary>
    /// The null-conditional invoke makes this a no-op when nothing has subscribed.
    /// </summary>
    public static void NotifyConnectionChanged(bool connected) =>
        ConnectionChanged?.Invoke(connected);
}
