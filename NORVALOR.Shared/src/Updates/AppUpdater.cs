/*
 * Stages and installs self-updates in three steps tied together by updates\pending.json in the app
 * folder. RunBackgroundCheck asks the site for a newer version, downloads and extracts it, and
 * writes that file. ApplyPendingAtStartup or TryScheduledInstall read the file and, in the install
 * hour or on a silent start, launch the staged exe with --apply-update and exit. PerformApply runs
 * in that staged copy: it waits for the old process, copies its own folder over the app folder,
 * deletes the file and restarts the app.
 */
namespace NORVALOR.Shared.Updates;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 自动更新（主机端与 PC 端共用）：
/// 后台向官网查询新版本 → 下载 zip 解压到 {appDir}\updates\{版本}\ 并记下 updates\pending.json；
/// 到安装时段（或计划任务以 --auto-update-silent 拉起时）把新版本目录里的同名 exe 以 --apply-update 启动，
/// 本进程随即退出；该辅助进程等旧进程退出后把新文件覆盖到安装目录，再启动安装目录里的 exe。
/// </summary>
public static class AppUpdater
{
    private const string ApplyFlag = "--apply-update";
    /// <summary>
    /// Downloads use their own client with a fixed ten-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private sealed class PendingUpdate
    {
        public string Version { get; set; } = "";
        public string Dir { get; set; } = "";
    }

    private static string UpdatesDir(string appDir) => Path.Combine(appDir, "updates");
    private static string PendingFile(string appDir) => Path.Combine(UpdatesDir(appDir), "pending.json");

    /// <summary>
    /// 查询并下载新版本（只暂存，不安装）。官网不可达、无新版本或下载失败时什么也不做。
    /// force = 同一版本已暂存时也重新下载。安装时刻由 ApplyPendingAtStartup / TryScheduledInstall 决定。
    /// </summary>
    public static async Task RunBackgroundCheck(string channel, Func<string> siteBase, string currentVersion,
        string appDir, bool force, int installHour)
    {
        try
        {
            // The base is read once, so the download below resolves against the same base as the
            // query.
            var site = siteBase();
            var reply = await Task.Run(() => SiteClient.UpdateCheck(site, channel, currentVersion));
            var data = reply is { Ok: true } ? reply.DataAs<SiteUpdateData>() : null;
            // The check continues only when both versions parse and the remote one is strictly
            // greater; 1.2.10 beats 1.2.9 because the parts compare as numbers.
            if (data == null || string.IsNullOrWhiteSpace(data.Url) || !IsNewer(data.Version, currentVersion)) return;
            // Without force, a version already staged, with the pending file present and its
            // folder existing, is not downloaded again.
            if (!force && ReadPending(appDir)?.Version == data.Version) return;

            Directory.CreateDirectory(UpdatesDir(appDir));
            // The folder is named by the remote version string, e.g. updates\1.3.0, and the zip
            // sits beside it as updates\1.3.0.zip.
            var dir = Path.Combine(UpdatesDir(appDir), data.Version!);
            var zip = dir + ".zip";
            // 相对地址按官网基址解析
            var url = new Uri(new Uri(site.TrimEnd('/') + "/"), data.Url);
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(zip);
                await resp.Content.CopyToAsync(fs);
            }
            // An earlier extraction of the same version is removed first, because
            // ExtractToDirectory throws when a file already exists.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            ZipFile.ExtractToDirectory(zip, dir);
            File.Delete(zip);
            // The pending file is written last, so a failure at any earlier step records nothing
            // new, and the catch below swallows the failure.
            File.WriteAllText(PendingFile(appDir), JsonSerializer.Serialize(new PendingUpdate { Version = data.Version!, Dir = dir }));
        }
        catch { /* 下次启动再查 */ }
    }

    /// <summary>
    /// 启动时：有暂存更新且（计划任务静默拉起 或 正处于安装时段）则交给辅助进程安装，本进程退出。
    /// 返回 false 表示照常启动。
    /// </summary>
    public static bool ApplyPendingAtStartup(string appDir, string exeName, int installHour, bool silent)
    {
        var pending = ReadPending(appDir);
        // With installHour 3, a start at 03:40 local time hands over, while at 04:00 only a silent
        // start does.
        if (pending == null || (!silent && DateTime.Now.Hour != installHour)) return false;
        return HandOver(appDir, exeName, pending);
    }

    /// <summary>运行中定时调用：到安装时段且有暂存更新则交给辅助进程安装，本进程退出。</summary>
    public static bool TryScheduledInstall(string appDir, string exeName, int installHour)
    {
        var pending = ReadPending(appDir);
        if (pending == null || DateTime.Now.Hour != installHour) return false;
        return HandOver(appDir, exeName, pending);
    }

    /// <summary>注册/更新每天 hour:00 以 --auto-update-silent 拉起 exePath 的计划任务（仅 Windows）。</summary>
    public static void EnsureScheduledTask(int hour, string channel, string exePath)
    {
        // On other systems this does nothing, and any failure to run schtasks is ignored.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true };
            // /F replaces an existing task with the same name, so calling again with another hour
            // moves the daily run; each channel has its own task.
            foreach (var a in new[] { "/Create", "/F", "/SC", "DAILY", "/TN", "NORVALOR-AutoUpdate-" + channel,
                         "/ST", $"{hour:D2}:00", "/TR", $"\"{exePath}\" --auto-update-silent" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Waits at most ten seconds for schtasks and does not check its exit code.
            p?.WaitForExit(10_000);
        }
        catch { }
    }

    /// <summary>
    /// 辅助进程（新版本目录里的 exe，参数：--apply-update 安装目录 exe名 旧进程PID）：
    /// 等旧进程退出，把自己所在目录的文件覆盖到安装目录，启动安装目录里的 exe，然后结束本进程。
    /// </summary>
    public static void PerformApply(string[] args)
    {
        var i = Array.IndexOf(args, ApplyFlag);
        // Arg(k) gives the k-th argument after the flag, or empty when it is absent: target
        // folder, exe name, then the old process id.
        string Arg(int k) => i >= 0 && args.Length > i + k ? args[i + k] : "";
        var target = Arg(1);
        var exeName = Arg(2);
        try
        {
            // A missing or unparsable id skips the wait. GetProcessById throws for an exited
            // process, which is caught. After 60 seconds, copying starts anyway.
            if (int.TryParse(Arg(3), out var pid))
                using (var old = Process.GetProcessById(pid)) old.WaitForExit(60_000);
        }
        catch { /* 旧进程已退出 */ }

        if (target.Length > 0 && exeName.Length > 0 && Directory.Exists(target))
        {
            // The source is this helper's own folder, the staged version, and its subfolder layout
            // is kept in the target.
            var source = AppContext.BaseDirectory;
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                CopyWithRetry(file, Path.Combine(target, Path.GetRelativePath(source, file)));
            // 无论成败都清掉 pending.json，避免重启后在同一安装时段反复交接；没装上的由下次检查重新暂存
            try { File.Delete(PendingFile(target)); } catch { }
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(target, exeName))
                    { UseShellExecute = false, WorkingDirectory = target });
            }
            catch { }
        }
        // The helper exits even when the target or exe name is missing.
        Environment.Exit(0);
    }

    private static bool HandOver(string appDir, string exeName, PendingUpdate pending)
    {
        // The staged folder must hold an exe of the same name; if it does not, the pending file is
        // deleted so the handover is not retried.
        var helper = Path.Combine(pending.Dir, exeName);
        if (!File.Exists(helper))
        {
            try { File.Delete(PendingFile(appDir)); } catch { }
            return false;
        }
        try
        {
            var psi = new ProcessStartInfo(helper) { UseShellExecute = false, WorkingDirectory = pending.Dir };
            // The order matches what PerformApply reads: flag, app folder, exe name, then this
            // process's id.
            foreach (var a in new[] { ApplyFlag, appDir, exeName, Environment.ProcessId.ToString() })
                psi.ArgumentList.Add(a);
            Process.Start(psi);
        }
        catch { return false; }
        // Once the helper has started, this process exits here, so true never actually reaches the
        // caller.
        Environment.Exit(0);
        return true;
    }

    private static PendingUpdate? ReadPending(string appDir)
    {
        try
        {
            var f = PendingFile(appDir);
            if (!File.Exists(f)) return null;
            var p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(f));
            // A pending entry whose folder no longer exists counts as none, and unreadable JSON
            // also gives null.
            return p != null && Directory.Exists(p.Dir) ? p : null;
        }
        catch { return null; }
    }

    private static bool IsNewer(string? remote, string current)
        => Version.TryParse(remote, out var r) && Version.TryParse(current, out var c) && r > c;

    private static void CopyWithRetry(string from, string to)
    {
        // Up to five attempts one second apart allow for files still locked by the exiting
        // process; after the fifth failure the file is left unchanged.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(from, to, true);
                return;
            }
            catch { Thread.Sleep(1000); }
        }
    }
}
