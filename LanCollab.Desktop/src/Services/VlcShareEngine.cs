/*
 * Keeps one LibVLC instance for the process, created on first use of LibVlc under a lock, and
 * appends its error and warning messages to a log file. WarmUp starts that creation on a
 * background thread ahead of time, and Shutdown disposes the instance so the next LibVlc access
 * builds a new one.
 */
using System;
using System.IO;
using System.Threading;

using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace LanCollab.Desktop.Services;

/// <summary>
/// LibVLC 共享实例（进程内唯一），并将 LibVLC 的错误与警告写入诊断日志。
/// </summary>
public static class VlcShareEngine
{
    private static readonly object _lock = new();
    private static LibVLC? _libvlc;

    /// <summary>全局唯一 LibVLC 实例（首次访问时创建）。</summary>
    public static LibVLC LibVlc
    {
        get
        {
            lock (_lock)
            {
                if (_libvlc == null)
                {
                    // Loads the native LibVLC libraries, which must happen before the first LibVLC
                    // is constructed.
                    Core.Initialize();
                    _libvlc = new LibVLC(
                        "--no-audio",
                        "--no-video-title-show",
                        "--verbose=1",
                        // 低延迟参数：网络缓存 100ms
                        "--network-caching=100",
                        "--live-caching=100",
                        "--clock-jitter=0",
                        "--clock-synchro=0");
                    // Subscribed once per instance, at creation.
                    _libvlc.Log += OnVlcLog;
                }
                return _libvlc;
            }
        }
    }

    // ---------------------------------------------------------------- 预热
    private static int _warming;

    /// <summary>
    /// 主动预热（公开入口）。在后台创建 LibVLC 实例，可缩短首次投屏的准备时间。
    /// 实例已存在或预热已发起时直接返回。
    /// </summary>
    public static void WarmUp()
    {
        if (_libvlc != null) return;
        // Only the first call schedules a task; _warming is never reset, so after a failed warm-up
        // or Shutdown the instance is created on the next LibVlc access instead.
        if (Interlocked.Exchange(ref _warming, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                // A failure here leaves _libvlc null, so the next LibVlc access tries again.
                _ = LibVlc;
            }
            catch
            {
                /* ignore */
            }
        });
    }

    // ------------------------------------------------------------- 日志
    // 诊断日志 logs/vlc-yyyy-MM-dd.txt（仅记录错误与警告）。
    private static readonly object _logLock = new();
    private static string? _logPath;

    private static void OnVlcLog(object? sender, LogEventArgs e)
    {
        if (e.Level != LogLevel.Error && e.Level != LogLevel.Warning)
            return;
        try
        {
            lock (_logLock)
            {
                // The path is fixed on the first logged message, so its date stays for the rest of
                // the process; write failures are swallowed.
                _logPath ??= Path.Combine(AppContext.BaseDirectory, "logs",
                    $"vlc-{DateTime.Now:yyyy-MM-dd}.txt");
                File.AppendAllText(_logPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] [{e.Level}] {e.Message}{Environment.NewLine}");
            }
        }
        catch { /* 日志失败不影响主流程 */ }
    }

    /// <summary>退出时释放（可选）。</summary>
    public static void Shutdown()
    {
        lock (_lock)
        {
            _libvlc?.Dispose();
            _libvlc = null;
        }
    }
}
