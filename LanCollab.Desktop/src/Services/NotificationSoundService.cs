/*
 * Plays one of two embedded WAV resources as a notification sound when the sound setting is on.
 * Each request runs on the thread pool and tries a one-slot semaphore without waiting, so a sound
 * that arrives while another is playing is skipped rather than queued.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LanCollab.Desktop.Services
{
    /// <summary>
    /// 通知提示音：在线程池同步播放（PlaySync），不阻塞 UI；互斥门确保同一时刻只播一次。
    /// </summary>
    public static class NotificationSoundService
    {
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        private const string MsgSoundUri = "pack://application:,,,/Resources/Sounds/msg_notify.wav";
        private const string SysSoundUri = "pack://application:,,,/Resources/Sounds/sys_notify.wav";

        /// <summary>播放收到消息的提示音（受 SettingsService.NotificationSoundEnabled 控制）。</summary>
        public static void Play(string type = null)
        {
            // The setting is checked on the caller's thread at the moment of the request.
            if (!SettingsService.Instance.NotificationSoundEnabled) return;
            PlayUri(MsgSoundUri);
        }

        /// <summary>播放系统通知提示音（同样受 SettingsService.NotificationSoundEnabled 控制）。</summary>
        public static void PlaySystem()
        {
            if (!SettingsService.Instance.NotificationSoundEnabled) return;
            PlayUri(SysSoundUri);
        }

        private static void PlayUri(string packUri)
        {
            _ = Task.Run(async () =>
            {
                // WaitAsync(0) returns false at once when the slot is taken.
                if (!await _gate.WaitAsync(0)) return;   // 已在播就跳过
                try
                {
                    // A missing resource either throws or yields no stream, and both cases end the
                    // attempt silently.
                    var res = Application.GetResourceStream(new Uri(packUri));
                    if (res?.Stream is not Stream s) return;
                    using (s)
                    using (var player = new SoundPlayer(s))
                        player.PlaySync();
                }
                catch { /* 音效缺失或静音设备——静默 */ }
                finally { _gate.Release(); }
            });
        }
    }
}
