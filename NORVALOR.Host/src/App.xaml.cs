/*
 * Starts the host application in one of three ways: as an update-apply helper when launched with
 * --apply-update, as a second instance that signals the first one and exits, or as the primary
 * instance. The primary instance loads the config, may apply a pending update, registers the
 * scheduled task, starts a delayed background update check and a ten-minute install timer, and
 * then listens on a named event to bring MainWindow back from the tray. Crash handlers write
 * timestamped logs before WPF creates the main window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace NORVALOR.Host;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held in a field for the whole process so the named mutex stays open and later launches see
    /// firstInstance as false.
    /// </summary>
    private Mutex? _singleMutex;
    private EventWaitHandle? _activateHandle;
    private Thread? _activateThread;

    protected override void OnStartup(StartupEventArgs e)
    {
        // 自动更新辅助进程（以 --apply-update 启动时执行更新应用）
        if (Array.IndexOf(e.Args, "--apply-update") >= 0) { Shared.Updates.AppUpdater.PerformApply(e.Args); return; }

        // 单实例：已运行则通知已有窗口显示后退出
        _singleMutex = new Mutex(true, "Local\\NORVALOR.Host.SingleInstance", out bool firstInstance);
        if (!firstInstance)
        {
            try
            {
                // If the first instance has not created its event yet, OpenExisting throws; the
                // catch swallows it and this launch still exits.
                using var ev = EventWaitHandle.OpenExisting("Local\\NORVALOR.Host.SingleInstanceEvent");
                ev.Set();
            }
            catch { }
            // Shutdown() would still let WPF build the StartupUri MainWindow (and its services) first.
            Environment.Exit(0);
        }

        string appDir = AppContext.BaseDirectory;
        // The saved install hour is needed before MainWindow loads the config.
        Services.ConfigService.Current = Services.ConfigService.Load();
        int installHour = Services.ConfigService.Current.InstallHour;
        bool silentBoot = Array.IndexOf(e.Args, "--auto-update-silent") >= 0;
        // A true result returns before base.OnStartup, so no window, timer or listener is set up.
        if (Shared.Updates.AppUpdater.ApplyPendingAtStartup(appDir, "NORVALOR.Host.exe", installHour, silentBoot)) return;
        // 确保计划任务存在且注册到本次 exe 路径
        Shared.Updates.AppUpdater.EnsureScheduledTask(installHour, "host", Path.Combine(appDir, "NORVALOR.Host.exe"));
        // 启动后延时 15s 在后台检查更新
        Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(15)); await Shared.Updates.AppUpdater.RunBackgroundCheck(
            "host", ()=>Shared.SiteCenter.NormalizeBase(Services.ConfigService.Current.SiteBaseUrl), "0.2.0", appDir, false, installHour); });
        // 运行中兜底：每 10 分钟检查是否到待安装时刻并尝试安装
        var schedTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        // Reads InstallHour from the current config on every tick, so a runtime change takes
        // effect here, unlike the installHour captured at startup.
        schedTimer.Tick += (_, _) => Shared.Updates.AppUpdater.TryScheduledInstall(appDir, "NORVALOR.Host.exe", Services.ConfigService.Current.InstallHour);
        schedTimer.Start();

        try
        {
            // An auto-reset event wakes the listener once for each Set, and each wake shows the
            // window once.
            _activateHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\NORVALOR.Host.SingleInstanceEvent", out _);
            _activateThread = new Thread(() =>
            {
                while (true)
                {
                    // After OnExit disposes the handle, a later WaitOne throws and the loop
                    // breaks. Because the thread is a background thread, it never keeps the
                    // process alive.
                    try { _activateHandle.WaitOne(); }
                    catch { break; }

                    try
                    {
                        // Windows and ShowFromTray belong to the UI thread, so the work is
                        // marshalled there.
                        Dispatcher.Invoke(() =>
                        {
                            foreach (Window window in Windows)
                            {
                                if (window is MainWindow main)
                                {
                                    main.ShowFromTray();
                                    break;
                                }
                            }
                        });
                    }
                    catch { }
                }
            })
            {
                IsBackground = true,
                Name = "HostSingleInstanceListener"
            };
            _activateThread.Start();
        }
        catch { }

        // Marking the exception handled keeps the app running after UI-thread errors, but the
        // AppDomain handler can only log. A non-Exception ExceptionObject is logged as null.
        DispatcherUnhandledException += (_, args) => { WriteCrashLog("DispatcherUnhandledException", args.Exception); args.Handled = true; };
        TaskScheduler.UnobservedTaskException += (_, args) => { WriteCrashLog("UnobservedTaskException", args.Exception); args.SetObserved(); };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrashLog("AppDomainUnhandledException", args.ExceptionObject as Exception);

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { _activateHandle?.Dispose(); } catch { }
        base.OnExit(e);
    }

    private static void WriteCrashLog(string stage, Exception? ex)
    {
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);
            // Names have one-second resolution, so two crashes within the same second write to one
            // file and the second overwrites the first.
            var file = Path.Combine(dir, $"crash-{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(file, $"[{stage}] {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}");
        }
        catch { }
    }
}
