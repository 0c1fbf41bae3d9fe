/*
 * Starts the desktop client. When launched only to apply an update, it does that and stops.
 * Otherwise it installs global exception logging, switches data access to remote mode, pre-creates
 * a hidden main window and shows it only after a login dialog succeeds. A named mutex makes one
 * process the primary instance. A later launch from a custom-scheme link writes its share code to
 * a temp file and sets a named event, which a background thread in the primary instance waits on
 * before passing the code to the main window on the UI thread. After login, update timers, license
 * checks and chat notifications all report to that same main window, and on exit the cross-process
 * handles are released and logs are flushed.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Views;
using NORVALOR.Shared.Controls;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;

namespace LanCollab.Desktop
{
    public partial class App : Application
    {
        // 深链请求文件：第二个实例（浏览器拉起的进程）把短码写到这里，
        // 已运行实例通过具名事件被唤醒后读取并拉取文件——跨进程传参走文件比命名管道更稳。
        private static readonly string DeepLinkFile = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "norvalor_deeplink_request.txt");
        /// <summary>
        /// Assigned by AcquireSingleInstance with initial ownership requested, so the process that
        /// creates it owns it until OnExit releases it.
        /// </summary>
        private System.Threading.Mutex? _instanceMutex;
        /// <summary>
        /// Created only in the primary instance by StartDeepLinkListener. The listener loop keeps
        /// waiting only while this is non-null, and OnExit disposes it.
        /// </summary>
        private System.Threading.EventWaitHandle? _deepLinkSignal;

        /// <summary>
        /// The step order carries meaning: the update-apply argument is checked first, the instance
        /// check runs before login so a second instance never shows a login dialog, and event
        /// subscriptions come after login so notifications reach a logged-in main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // 自动更新：由托管进程以此参数调起「替换并重启」二进制
            if (Array.IndexOf(e.Args, "--apply-update") >= 0)
            {
                // None of the window, login or listener setup runs on this path, and returning
                // here also skips base.OnStartup.
                NORVALOR.Shared.Updates.AppUpdater.PerformApply(e.Args);
                return;
            }
            // 启动后台轮询更新（约 30 秒后开始）
            var appDir = AppContext.BaseDirectory;
            // The task is discarded, so its exceptions surface only through the
            // UnobservedTaskException handler below. The site base is passed as a lambda so it is
            // read when the check actually runs, not at startup.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30));
                await NORVALOR.Shared.Updates.AppUpdater.RunBackgroundCheck(
                    "client",
                    () => PcLicenseService.Instance.SiteBase,
                    "0.2.0",
                    appDir,
                    false,
                    SettingsService.Instance.InstallHour);
            });
            // 全局异常处理
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // This handler only logs; unlike the dispatcher handler it has no way to mark the
            // exception handled.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // 后台 fire-and-forget 任务里没被观察的异常，统一记日志防闪崩
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // Logging is itself guarded so that a failure while writing the log does not
                // escape the handler.
                try { LogError(args.Exception); } catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex, null); }
                args.SetObserved();
            };

            // ★ Client-Server 架构：客户端不直接访问本地数据库，强制走远程API
            DatabaseService.DisableLocalDb = true;
            // Both remote-mode flags are set before Initialize is called.
            AppDataService.Instance.UseRemoteStore = true;
            AppDataService.Instance.Initialize();

            // 加载设置
            SettingsService.Instance.Load();

            // 检查防火墙规则
            try { FirewallService.EnsureRule(); Log("防火墙规则检查完成"); }
            catch (Exception fwEx) { LogError(fwEx); Log("防火墙规则检查异常: " + fwEx.Message); }

            // ★ 主窗口关闭时才退出，等登录成功再手动显示主窗口
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            Log("创建主窗口...");
            // ★ 预创建主窗口但不显示——先登录，再打开主控台（只创建一次，复用同一实例）
            var main = new MainWindow();
            // Because the hidden main window is the MainWindow, closing the login dialog alone
            // does not end the app, so each exit path below calls AllowExit and Shutdown
            // explicitly.
            MainWindow = main; // ★ 显式指定 MainWindow，与 ShutdownMode=OnMainWindowClose 配合
            Log("主窗口已创建（隐藏）");

            // ★ 记下启动参数里的分享码（可能是浏览器刚拉起本程序时携带的短码）
            string? startupCode = null;
            // If registration, parsing or the mutex check throws, the error is logged and startup
            // continues down the primary-instance path. In that case the listener may not have
            // been started.
            try
            {
                // 确保已把 norvalor:// 协议注册到指向当前 exe（覆盖可能的旧路径注册）
                EnsureDeepLinkProtocol();

                // The code is parsed before the instance check so that a second instance can
                // forward it. The primary instance holds it until login succeeds.
                startupCode = ExtractCodeFromArgs(e.Args);

                // 是第二个实例：别登录，把分享码转给已运行实例后退出
                if (!AcquireSingleInstance())
                {
                    // Only a non-empty code is forwarded; a second launch without a code simply
                    // exits.
                    ForwardToRunningInstance(startupCode);
                    main.AllowExit();
                    Shutdown();
                    return;
                }

                // Started only after this process has won the mutex, so only one process creates
                // and waits on the named event.
                StartDeepLinkListener();
                Log("norvalor:// 深链协议已注册，单实例监听就绪");
            }
            catch (Exception ex) { LogError(ex); }

            // 登录流程
            bool silent = Array.IndexOf(e.Args, "--auto-update-silent") >= 0;
            // A true result means the update routine has taken over, so startup stops before the
            // login dialog is shown.
            if (NORVALOR.Shared.Updates.AppUpdater.ApplyPendingAtStartup(appDir,
                    "NORVALOR.Client.exe", SettingsService.Instance.InstallHour, silent))
            {
                return; // 已接管：替换重启，本进程退出
            }

            try
            {
                // A failure to register the scheduled task is swallowed so that it never blocks
                // login.
                NORVALOR.Shared.Updates.AppUpdater.EnsureScheduledTask(
                    SettingsService.Instance.InstallHour, "client",
                    Path.Combine(AppContext.BaseDirectory, "NORVALOR.Client.exe"));
            }
            catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex, null); }
            var loginWin = new LoginWindow();
            // ShowDialog returns true only when the dialog sets DialogResult to true. A false or a
            // null result, for example from closing the window, ends the app below.
            bool? loginResult = loginWin.ShowDialog();
            if (loginResult != true)
            {
                // 未登录成功，退出程序
                Log("登录被取消/关闭，应用退出");
                main.AllowExit();
                Shutdown();
                return;
            }

            Log("登录成功，显示主窗口");
            // 复用同一个 main 窗口，刷新用户角色信息后显示
            main.OnLoginCompleted();
            Log("已刷新登录用户与角色权限");

            // ★ 登录成功后再处理首启参数里的分享码
            if (!string.IsNullOrWhiteSpace(startupCode))
            {
                // Handled only after OnLoginCompleted, so a link that launched the app is acted on
                // only once the user is logged in. The variable is then cleared.
                main.HandleShareCode(startupCode);
                startupCode = null;
            }

            // ★ 心跳状态变化时记入诊断日志（掉线 / 恢复）
            Services.NorvalorApiClient.Instance.HealthChanged += () =>
            {
                try
                {
                    // HealthChanged carries no arguments, so the current state is read from
                    // IsHealthy each time the event fires.
                    bool ok = Services.NorvalorApiClient.Instance.IsHealthy;
                    Services.ClientDiagnostics.Log(
                        ok ? "INFO" : "WARN",
                        ok ? "[心跳恢复] 已重新连接主机" : "[心跳中断] 无法连接主机，将自动重试");
                }
                catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
            };

            main.Show();

            // ★ 定时（每 10 分钟）轮询：到安装时段才真正安装
            var tmr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            // The tick runs on the UI thread every 10 minutes and reads InstallHour afresh each
            // time, so a changed setting applies without a restart.
            tmr.Tick += (_, _) => NORVALOR.Shared.Updates.AppUpdater.TryScheduledInstall(
                appDir, "NORVALOR.Client.exe", SettingsService.Instance.InstallHour);
            tmr.Start();

            // ★ PC 端授权运行期心检：遇到授权失效时弹出设置窗口的授权页
            PcLicenseService.Instance.LicenseInvalid += (reason) =>
            {
                try
                {
                    // DialogOpen prevents re-entry. Another invalid-license event that arrives
                    // while the settings dialog is open is ignored, and the finally clears the
                    // flag even if the dialog throws.
                    if (PcLicenseService.Instance.DialogOpen) return;
                    PcLicenseService.Instance.DialogOpen = true;
                    try
                    {
                        Log("PC 端授权校验失败：" + reason);
                        var parent = main;
                        var dlg = new Views.SettingsWindow("License") { Owner = parent };
                        dlg.ShowDialog();
                        // The main window stays open even if the license is still locked after the
                        // dialog closes.
                        if (PcLicenseService.Instance.Locked) Log("运行期授权仍无效，保留主窗口（用户可在设置中重新授权）");
                    }
                    finally { PcLicenseService.Instance.DialogOpen = false; }
                }
                catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
            };
            // The handler is attached before periodic checking starts.
            PcLicenseService.Instance.StartPeriodic();
            // ★ 订阅全局联系人通知：任何界面的联系人收到新消息都会触发这里弹Toast
            LanNetworkService.Instance.ChatReceived += OnGlobalChatReceived;

            // ★ 订阅轮询获取的新消息（跨设备通知）
            AppDataService.Instance.NewRemoteMessage += OnRemoteNewMessage;

            base.OnStartup(e);
        }
        
        protected override void OnExit(ExitEventArgs e)
        {
            // ★ 退出前释放单实例监听与进程互斥锁
            try { _deepLinkSignal?.Dispose(); _deepLinkSignal = null; } catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
            // Each release is wrapped separately so that a failure in one step does not skip the
            // later ones, including the log flush.
            try { _instanceMutex?.ReleaseMutex(); _instanceMutex = null; } catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }

            // ★ 退出前把积攒的客户端日志补传到服务器
            try { LanCollab.Desktop.Services.LogAutoUploader.FlushOnExit(); } catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
            base.OnExit(e);
        }

        /// <summary>
        /// ★ 把 norvalor:// 协议注册到实际 exe 路径。
        /// 每次启动都覆盖为当前路径的命令，修复注册指向旧路径的问题。
        /// </summary>
        private void EnsureDeepLinkProtocol()
        {
            try
            {
                // Registration uses the path of the running executable, so moving the install
                // folder rewrites the command on the next start. A null or blank path skips
                // registration.
                var exe = Environment.ProcessPath; // 当前真正运行的 exe（自身即客户端）
                if (string.IsNullOrWhiteSpace(exe)) return;
                // The key is written under the current user's Classes key. The empty "URL
                // Protocol" value marks the key as a URL scheme, and the command passes the whole
                // link as %1, quoted so that paths containing spaces survive.
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\norvalor");
                k.SetValue("", "URL:NORVALOR Share Deep Link");
                k.SetValue("URL Protocol", "");
                using var cmd = k.CreateSubKey(@"shell\open\command");
                cmd.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            catch (Exception ex) { try { LogError(ex); } catch { } }
        }

        /// <summary>
        /// ★ 从启动参数里抓出 norvalor:// 后的短码（浏览器拉起时即时拿到）。
        /// </summary>
        private string? ExtractCodeFromArgs(string[] args)
        {
            if (args == null) return null;
            // Returns the first argument that, once trimmed, starts with the scheme prefix
            // (compared case-insensitively) and parses. Null arrays, null items and unparseable
            // links yield nothing; for example, with args "--x" and a valid link, only the second
            // argument is parsed.
            foreach (var raw in args)
            {
                var t = (raw ?? "").Trim();
                if (!t.StartsWith("norvalor://", StringComparison.OrdinalIgnoreCase)) continue;
                if (FileShareService.TryParseShortShareCode(t, out var c)) return c;
            }
            return null;
        }

        /// <summary>
        /// ★ 单实例判定：已有运行实例就返回 false（本进程转交后退出），否则独占并返回 true。
        /// </summary>
        private bool AcquireSingleInstance()
        {
            try
            {
                // The Local\ prefix scopes the mutex to the current session. createdNew is true
                // only for the process that created it, which also owns it because initiallyOwned
                // is true.
                _instanceMutex = new System.Threading.Mutex(true, @"Local\NORVALOR_Client_SingleInstance", out var createdNew);
                return createdNew;
            }
            catch { return true; } // 互斥失败时宁可放行为主实例，避免误杀
        }

        /// <summary>
        /// ★ 把短码转交给已运行实例（为空则不转交）：写入请求文件并触发具名事件唤醒。
        /// </summary>
        private void ForwardToRunningInstance(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            // The file is written before the event is set so that the primary instance finds the
            // code when it wakes. A write failure is swallowed, and the signalling loop below
            // still runs.
            try { File.WriteAllText(DeepLinkFile, code); }
            catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
            // 事件句柄可能还没被主实例创建好，这里给它一点重试窗口避免竞态（最多约 1 秒）。
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // OpenExisting throws until the primary instance has created the event. Each
                    // failure sleeps 100 ms, and after 10 tries the loop gives up silently.
                    using var ev = System.Threading.EventWaitHandle.OpenExisting(@"Local\NORVALOR_DeepLink_Signal");
                    ev.Set();
                    break;
                }
                catch { System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// ★ 主实例侧：后台监听具名事件，被转交短码后把它投递到 UI 线程处理。
        /// </summary>
        private void StartDeepLinkListener()
        {
            // With auto-reset, each Set releases one WaitOne and then resets. If the event cannot
            // be created, no listener thread is started.
            try { _deepLinkSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, @"Local\NORVALOR_DeepLink_Signal"); }
            catch { return; }
            var th = new System.Threading.Thread(() =>
            {
                try
                {
                    // Each wake reads whatever code the file currently holds. The file is
                    // overwritten on every forward, and repeated Sets before a wait collapse into
                    // one, so rapid forwards yield only the latest code.
                    while (_deepLinkSignal != null && _deepLinkSignal.WaitOne())
                    {
                        string code;
                        try { code = File.ReadAllText(DeepLinkFile).Trim(); }
                        catch { code = ""; }
                        // An empty file or a failed read skips this wake and returns to waiting.
                        if (code.Length == 0) continue;
                        try
                        {
                            // The background thread must not touch WPF windows, so the work is
                            // queued to the UI thread, and the main window is looked up when the
                            // queued action runs.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (Application.Current?.MainWindow is MainWindow main) main.HandleShareCode(code);
                            }));
                        }
                        catch (Exception ex) { LanCollab.Desktop.Services.ClientDiagnostics.Swallow(ex); }
                    }
                }
                catch { }
            })
            { IsBackground = true };
            th.Start();
        }
        
        private void OnGlobalChatReceived(LanDevice device, ChatData data)
        {
            // The device name is used when the message has no sender. If both are blank, no
            // notification is shown.
            var senderName = !string.IsNullOrWhiteSpace(data.Sender)
                ? data.Sender
                : device?.Name;
            
            if (string.IsNullOrWhiteSpace(senderName)) return;
            
            // An empty text falls back to an image placeholder when image data is present, and to
            // a generic placeholder otherwise.
            var msg = string.IsNullOrWhiteSpace(data.Text)
                ? (string.IsNullOrWhiteSpace(data.ImageBase64) ? "[消息]" : "[图片]")
                : data.Text;
            
            // The text is cut at 80 chars plus "...", so a 100-char message shows 83 chars. The
            // same rule applies in OnRemoteNewMessage.
            var preview = msg.Length > 80 ? msg[..80] + "..." : msg;
            
            // ★ 关键弹出：即使主窗口在隐藏/托盘模式也能收到
            if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                mainWindow.NotifyNewMessage(senderName, preview);
            }
        }

        /// <summary>
        /// ★ 处理轮询获取的远程新消息通知（跨设备）
        /// </summary>
        private void OnRemoteNewMessage(ChatMessage msg)
        {
            // Returns without notifying unless the current MainWindow is this app's MainWindow
            // type.
            if (Current?.MainWindow is not MainWindow mainWindow) return;
            
            // Text takes precedence, then image, then file name, then a generic placeholder. For
            // example, an empty text with no image and FileName "a.txt" gives the file placeholder
            // followed by "a.txt".
            var preview = string.IsNullOrWhiteSpace(msg.Text)
                ? string.IsNullOrWhiteSpace(msg.ImageBase64)
                    ? string.IsNullOrWhiteSpace(msg.FileName) ? "[消息]" : $"[文件] {msg.FileName}"
                    : "[图片]"
                : msg.Text;
            
            var shortPreview = preview.Length > 80 ? preview[..80] + "..." : preview;
            
            // Unlike the LAN path, the sender is passed on without a blank check.
            mainWindow.NotifyNewMessage(msg.Sender, shortPreview);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogError(e.Exception);
            AppMessageBox.Show($"程序发生未处理的异常：{e.Exception.Message}\n\n详情已写入 logs/error-*.txt", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box. The
            // non-dispatcher handler, CurrentDomain_UnhandledException, can only log.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex) LogError(ex);
        }

        /// <summary>
        /// Prefers a logs folder under the settings data folder. If reading that setting throws, it
        /// falls back to a logs folder beside the executable.
        /// </summary>
        private static string GetLogDir()
        {
            try
            {
                return Path.Combine(SettingsService.Instance.AppDataFolder, "logs");
            }
            catch
            {
                return Path.Combine(AppContext.BaseDirectory, "logs");
            }
        }

        /// <summary>
        /// Writes the full exception text, with a divider, to a daily error file, then a shorter
        /// entry to the in-memory diagnostics log. Each part is guarded separately so that one
        /// failing does not block the other.
        /// </summary>
        private void LogError(Exception ex)
        {
            try
            {
                var dir = GetLogDir();
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, $"error-{DateTime.Now:yyyy-MM-dd}.txt");
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\r\n{new string('-', 80)}\r\n");
            }
            catch (Exception ex2) { Services.ClientDiagnostics.Swallow(ex2); }
            // ★ 同步记进环形内存日志，方便从设置→诊断看到异常类型
            try
            {
                // The message is capped at 500 characters, so a 1200-character message is logged
                // as its first 500.
                var top = ex.Message.Length > 500 ? ex.Message.Substring(0, 500) : ex.Message;
                Services.ClientDiagnostics.Log("ERROR", "[异常] " + ex.GetType().Name + ": " + top);
            }
            catch (Exception ex2) { Services.ClientDiagnostics.Swallow(ex2); }
        }

        /// <summary>
        /// Appends to a daily startup file. Each entry carries only the time because the file name
        /// already holds the date, and write failures are swallowed.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                var dir = GetLogDir();
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, $"startup-{DateTime.Now:yyyy-MM-dd}.txt");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
            }
            catch (Exception ex) { Services.ClientDiagnostics.Swallow(ex); }
        }
    }
}
