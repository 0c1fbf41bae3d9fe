using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NORVALOR.Host.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NORVALOR.Shared;

namespace NORVALOR.Host.Server
{
    /// <summary>局域网服务器：HTTP 静态资源 + Web API</summary>
    public partial class AppServer
    {
#if false // 旧版停止流程（_web/_cancel/_running 已不存在），由 AppServer.Meeting.cs 的 StopAsync 取代
        /// <summary>异步停止服务：先停 WebSocket 同步，再优雅停止 Kestrel（等当前请求处理完/超时），避免客户端收到突然断开而报“已断开”。</summary>
        public async Task StopAsync()
        {
            // Stopping the notice sync is wrapped on its own so that a failure there still lets
            // Kestrel stop.
            try
            {
                StopNoticeWsSync();
            }
            catch
            {
            }
            // The field is cleared before awaiting, so a second call while the stop is in progress
            // finds null and does not stop the same host twice.
            var web = _web;
            _web = null;
            if (web != null)
            {
                try
                {
                    await web.StopAsync();
                }
                catch { }
            }
            // Cancellation and the running flag come last, after Kestrel has finished draining
            // requests.
            _cancel?.Cancel();
            _running = false;
        }

#endif

        /// <summary>同步停止（兼容旧调用）。优先走 <see cref="StopAsync"/>。</summary>
        public void Stop()
        {
            // This blocks on the async stop. Calling it on a thread whose context the awaited work
            // needs to resume on can deadlock.
            StopAsync().GetAwaiter().GetResult();
        }
        private static bool IsLocalhost(IPAddress? ip)
        {
            // A missing remote address is treated as local.
            if (ip == null) return true;
            return ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback);
        }

        private static string Json<T>(T? obj) => JsonSerializer.Serialize(obj, new JsonSerializerOptions { PropertyNamingPolicy = null });

        private void MigrateLegacyAccounts()
        {
            // The flag is set before the work starts, so migration is tried at most once per
            // server instance, even if it throws.
            if (_accountsMigrated) return;
            _accountsMigrated = true;
            try
            {
                var store = LanCollab.Desktop.Services.AuthService.Instance;
                int n = 0;
                foreach (var entry in HostDb.Data.Accounts)
                {
                    // Accounts already in the store are skipped, so running this again does not
                    // create duplicates.
                    if (store.AccountExists(entry.Account)) continue;
                    var role = entry.Role == "admin" ? "管理员" : "成员";
                    var (hash, salt) = LanCollab.Desktop.Services.AuthService.HashPasswordStrong(entry.Password);
                    store.ImportUser(entry.Account, entry.Name, role, hash, salt);
                    n++;
                }
                // The legacy list is cleared only when at least one account was imported. A list
                // whose entries all already exist is kept as it is.
                if (n > 0)
                {
                    HostDb.Data.Accounts.Clear();
                    HostDb.Save();
                    Log?.Invoke($"已迁移旧版账号 {n} 个到协同账号库（SQLite）");
                }
            }
            catch (Exception ex) { Log?.Invoke("旧版账号迁移失败: " + ex.Message); }
        }
        /// <summary>主机本机固定磁盘（浏览根列表用）。</summary>
        private static List<string> GetHostDriveRoots()
        {
            try
            {
                return DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => d.RootDirectory.FullName)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// 浏览主机本机文件目录（物理地址共享路径选择器用）。
        /// path 为空：返回本机固定驱动器根目录列表；否则返回该路径下的子目录列表及上级目录。
        /// </summary>
        private static IResult BrowseHostPath(string? path)
        {
            try
            {
                var p = (path ?? "").Trim();
                if (string.IsNullOrEmpty(p))
                {
                    // An empty path means the top level, where the drive roots stand in for
                    // subfolders. Drives that are not ready are left out.
                    return Results.Json(new HostBrowseResponse { Ok = true, CurrentPath = "", Directories = GetHostDriveRoots() });
                }
                if (!Path.IsPathRooted(p))
                    return Results.Json(new HostBrowseResponse { Ok = false, Error = "不是有效的绝对路径" });
                if (!Directory.Exists(p))
                    return Results.Json(new HostBrowseResponse { Ok = false, Error = "路径不存在" });

                var dirs = Directory.GetDirectories(p)
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .Take(1000)
                    .ToList();
                // Trailing separators are trimmed so that the parent is computed for the folder
                // itself. For a drive root such as "C:\" the trimmed "C:" has no parent, so null
                // is returned and the client goes back to the drive list.
                var trail = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var parent = string.IsNullOrEmpty(trail) ? null : Path.GetDirectoryName(trail);
                return Results.Json(new HostBrowseResponse
                {
                    Ok = true,
                    CurrentPath = p,
                    Exists = true,
                    Parent = string.IsNullOrEmpty(parent) ? null : parent,
                    Directories = dirs
                });
            }
            catch (Exception ex)
            {
                return Results.Json(new HostBrowseResponse { Ok = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// 补卡申请审批通过时，由主机自动把「对应时间的上下班打卡」写入共享考勤库（中央考勤机代为打卡）。
        /// 申请单 Makeup 字段格式：类型|HH:mm（类型为 上班/下班）。仅处理「已通过」的补卡单，写入前按
        /// 账号+日期+时刻+类型去重，避免重复提交或重复同步。
        /// </summary>
        private void ApplyMakeupAttendance(LanCollab.Desktop.Models.VoucherItem v)
        {
            if (v == null) return;
            // 必须是补卡且已通过；拒绝/撤销等状态一律忽略
            if (!string.Equals(v.Category, "Makeup", StringComparison.OrdinalIgnoreCase)) return;
            if (!string.Equals(v.State, "已通过", StringComparison.Ordinal)) return;
            if (string.IsNullOrWhiteSpace(v.Applicant)) return;

            // 解析补卡时刻：格式 "类型|HH:mm"；未提供时刻则退回默认上班/下班时刻
            var mkParts = (v.Makeup ?? "").Split('|');
            var kind = mkParts.Length > 0 ? (mkParts[0] ?? "").Trim() : "";
            var timeText = mkParts.Length > 1 ? (mkParts[1] ?? "").Trim() : "";
            if (kind != "上班" && kind != "下班") return;
            var dateText = (v.StartDate ?? "").Trim();
            // The date is only validated here; the raw text is reused for the record's Time, so it
            // must be exactly yyyy-MM-dd.
            if (!DateTime.TryParseExact(dateText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _)) return;
            if (timeText.Length == 0)
            {
                var ss = LanCollab.Desktop.Services.SettingsService.Instance;
                // A TimeSpan custom format needs the colon escaped; "hh" here means hours of the
                // span, not a 12-hour clock.
                timeText = (kind == "上班" ? ss.WorkStartTime : ss.WorkEndTime).ToString("hh\\:mm");
            }
            else if (!TimeSpan.TryParseExact(timeText, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                return;
            }

            // 申请人显示名 → 账号；无法匹配时则不强行写卡
            var account = NoticeService.AccountOfName(LanCollab.Desktop.Services.AppDataService.Instance, v.Applicant);
            // Without a matching account no record is written. The voucher stays approved and only
            // a log line is left.
            if (string.IsNullOrWhiteSpace(account))
            {
                Log?.Invoke($"补卡申请 {v.Id}：申请人「{v.Applicant}」未匹配到账号，已通过但未自动写卡");
                return;
            }

            lock (_attendanceLock)
            {
                // 去重兜底：同账号、同日期、同时刻、同类型已有补卡写卡则跳过
                if (_attendance.Any(x => x.Account == account && x.Type == kind
                    && x.Time.StartsWith(dateText + " " + timeText + ":")))
                    return;
                var rec = new AttendanceRecord
                {
                    Id = "mk_" + v.Id,
                    Account = account,
                    Name = v.Applicant,
                    Time = dateText + " " + timeText + ":00",
                    Type = kind,
                    Remark = "补卡（审批通过自动写入）",
                    Address = "审批补卡"
                };
                _attendance.Add(rec);
                SaveAttendance();
                RecordCloudWrite("checkin", "attendance",
                    System.Text.Json.JsonSerializer.Serialize(rec));
                Log?.Invoke($"补卡审批自动写卡成功：{account} {rec.Time} {kind}（单据 {v.Id}）");
            }
        }

        /// <summary>在 UI 线程执行：没有 WPF Application 时直接同步执行，否则经 Dispatcher 调度。</summary>
        private static void OnUi(Action action)
        {
            if (OperatingSystem.IsWindows() && OnUiWpf(action)) return;
            // With no WPF Application, the action runs directly on the calling thread, one at a
            // time, as the dispatcher would have run it.
            lock (_onUiLock) action();
        }

        private static readonly object _onUiLock = new();

        /// <summary>WPF 类型只在此方法中出现，Linux 服务端不会编译到它。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnUiWpf(Action action)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return false;
            app.Dispatcher.Invoke(action);
            return true;
        }

        private static async Task<string> ReadBodyAsync(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static async Task<T?> ReadJsonAsync<T>(HttpContext ctx) where T : class
        {
            var body = await ReadBodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(body)) return null;
            // Null comes back for an empty or whitespace body. Property names match regardless of
            // case.
            return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// 导出诊断包：打包日志文件、主机配置、运行信息为 zip，方便问题排查
        /// </summary>
        public string ExportDiagnosticPackage()
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var outDir = Path.Combine(AppContext.BaseDirectory, "diagnostics");
                Directory.CreateDirectory(outDir);
                var zipPath = Path.Combine(outDir, $"NORVALOR_Diagnostic_{timestamp}.zip");

                // Entries that fail to copy, such as locked log files, are skipped, so a partial
                // package is still produced. Any other failure returns an empty string instead of
                // a path.
                using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);

                // 1. 打包日志文件
                var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
                if (Directory.Exists(logDir))
                {
                    foreach (var f in Directory.GetFiles(logDir))
                    {
                        try
                        {
                            zip.CreateEntryFromFile(f, $"logs/{Path.GetFileName(f)}");
                        }
                        catch
                        {
                        }
                    }
                }

                // 2. 打包主机配置
                var configPath = Path.Combine(AppContext.BaseDirectory, "host_config.json");
                if (File.Exists(configPath))
                {
                    try
                    {
                        zip.CreateEntryFromFile(configPath, "host_config.json");
                    }
                    catch
                    {
                    }
                }

                // 3. 写入运行信息 txt
                var info = new System.Text.StringBuilder();
                info.AppendLine("===== NORVALOR 诊断信息 =====");
                info.AppendLine($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                info.AppendLine($"主机名：{Environment.MachineName}");
                info.AppendLine($"操作系统：{Environment.OSVersion}");
                info.AppendLine($"版本：0.2.0");
                info.AppendLine($"HTTP 端口：{this.Port}");
                info.AppendLine($"共享目录：{string.Join("; ", this.ShareRoots)}");
                info.AppendLine($"在线设备数：{GetOnlineDevices().Count}");
                info.AppendLine();
                info.AppendLine("===== 在线设备 =====");
                var devices = GetOnlineDevices();
                foreach (var d in devices)
                {
                    info.AppendLine($"{d.LastSeen:yyyy-MM-dd HH:mm:ss}  {d.Device}  {d.User}  v{d.Version}  {d.Ip}");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("info.txt").Open(), Encoding.UTF8))
                {
                    writer.Write(info.ToString());
                }

                Log?.Invoke($"诊断包已导出：{zipPath}");
                return zipPath;
            }
            catch (Exception ex)
            {
                Log?.Invoke($"诊断包导出失败：{ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 获取所有打卡记录（主机视角，用于考勤回退时还原状态）
        /// </summary>
        public List<AttendanceRecord> GetAttendanceRecords()
        {
            lock (_attendanceLock)
            {
                // A copy is returned so that callers can enumerate it outside the lock.
                return _attendance.ToList();
            }
        }

        /// <summary>材料模板目录：指定根下 Materials，未配主数据库时走主数据缺省路径。</summary>
        public static string MaterialTemplatesDir()
        {
            var env = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
            if (!string.IsNullOrWhiteSpace(env)) return Path.Combine(env, "Materials");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanCollab", "Materials");
        }

        /// <summary>
        /// 头像统一目录：指定根下 avatars，未配主数据库则固定 AppData\LanCollab\avatars。
        /// 内置 + 自定义头像均在此目录，消除此前自定义头像只落主机本地、客户端无法显示的缺陷。
        /// </summary>
        internal static string AvatarDir()
        {
            var env = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
            return !string.IsNullOrWhiteSpace(env)
                ? Path.Combine(env, "avatars")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanCollab", "avatars");
        }

        /// <summary>
        /// 解析头像文件实际存放路径。统一目录(avatars)取文件；若不存在则回退项目资源目录(AssetsDir)。
        /// 兼容旧数据（avatars 仅含 custom_*，builtin_*.png 只在 AssetsDir）；
        /// 此次将 builtin 一并收拢到 avatars。
        /// </summary>
        internal static string? AvatarFilePath(string file)
        {
            // Only the file name is used, so a path in the request cannot reach outside the avatar
            // folder or the assets folder.
            var name = Path.GetFileName(file);
            if (string.IsNullOrWhiteSpace(name)) return null;
            var avatarDir = AvatarDir();
            var p = Path.Combine(avatarDir, name);
            if (File.Exists(p)) return p;
            var asset = Path.Combine(AppContext.BaseDirectory ?? "", "Assets", "Avatars", name);
            if (!File.Exists(asset)) return null;
            // 兼容：首访时将内置头像并入 avatars 统一目录，今后从统一目录返回
            try
            {
                Directory.CreateDirectory(avatarDir);
                File.Copy(asset, p, overwrite: true);
                return p;
            }
            catch { return asset; }
        }

        /// <summary>
        /// 故障自愈：同一账号一次仅允许一张自定义头像。
        /// 上传新文件名前清理同账号旧的自定义头像文件，避免文件名孤立导致客户端永远取不到图片。
        /// </summary>
        private static void CleanupCustomAvatars(string account, string keepFile)
        {
            var dir = AvatarDir();
            if (!Directory.Exists(dir)) return;
            var prefix = $"custom_{account}_";
            // Every "custom_<account>_*" file except keepFile is deleted, leaving one custom
            // avatar per account. Failed deletes are ignored.
            foreach (var f in Directory.GetFiles(dir, prefix + "*"))
            {
                if (!string.Equals(Path.GetFileName(f), keepFile, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }

        /// <summary>读取各材料下的模板文件清单（每个文件需有同名 .json 配置）。</summary>
        public static List<LanCollab.Desktop.Models.MaterialTemplate> GetMaterialTemplates()
        {
            var dir = MaterialTemplatesDir();
            var list = new List<LanCollab.Desktop.Models.MaterialTemplate>();
            try
            {
                if (!Directory.Exists(dir)) return list;
                foreach (var f in Directory.GetFiles(dir, "*.json"))
                {
                    try
                    {
                        var m = JsonSerializer.Deserialize<LanCollab.Desktop.Models.MaterialTemplate>(File.ReadAllText(f));
                        if (m != null)
                        {
                            // When a template has an empty Title, its Name is shown instead. Files
                            // that fail to parse are skipped.
                            if (string.IsNullOrWhiteSpace(m.Title)) m.Title = m.Name;
                            list.Add(m);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// 添加打卡记录（用于云端同步回写）
        /// </summary>
        public void AddAttendanceRecord(AttendanceRecord rec)
        {
            if (rec == null || string.IsNullOrWhiteSpace(rec.Account)) return;
            lock (_attendanceLock)
            {
                // An id already present is not added again, but the file is saved in either case.
                if (!_attendance.Any(x => x.Id == rec.Id)) _attendance.Add(rec);
                SaveAttendance();
            }
            Log?.Invoke($"云端考勤导入  {rec.Account} {rec.Type} {rec.Time}");
        }

        /// <summary>获取考勤规则设置（用于云端同步「考勤规则」）</summary>
        public object GetAttendanceSettingsForSync()
        {
            var s = LanCollab.Desktop.Services.SettingsService.Instance;
            return new
            {
                workStart = s.WorkStartTime.ToString("hh\\:mm"),
                workEnd = s.WorkEndTime.ToString("hh\\:mm"),
                otStart = s.OvertimeStartTime.ToString("hh\\:mm"),
                countWeekendOvertime = s.CountWeekendOvertime
            };
        }

        /// <summary>获取共享存储配置（立基地址+磁盘+其他数据目录，用于云端同步）</summary>
        public object GetShareConfigForSync()
        {
            var s = LanCollab.Desktop.Services.SettingsService.Instance;
            return new
            {
                shareRoots = ShareRoots.Select(Path.GetFullPath).ToList(),
                diskConfigs = s.DiskConfigs,
                chatStore = s.ChatStorePath ?? "",
                approvalStore = s.ApprovalStorePath ?? "",
                otherPath = s.OtherDataPath ?? ""
            };
        }

        private IResult ListFiles(string? path)
        {
            var rel = (path ?? "").Replace('\\', '/').TrimStart('/');
            // 根节点：多盘共享时列出各盘根（用相对盘索引的虚拟路径 "0/" "1/"，避免物理路径泄漏）
            if (string.IsNullOrEmpty(rel) && ShareRoots.Count > 1)
            {
                var roots = new List<FileItemDto>();
                for (int r = 0; r < ShareRoots.Count; r++)
                {
                    var rp = ShareRoots[r];
                    var di = new DirectoryInfo(rp);
                    roots.Add(new FileItemDto(GetRootDisplayName(rp), $"{r}/", true, 0, di.LastWriteTime));
                }
                return Results.Json(roots);
            }
            var dir = ResolvePath(rel);
            if (!Directory.Exists(dir)) return Results.NotFound("目录不存在");
            var list = new List<FileItemDto>();
            foreach (var d in Directory.GetDirectories(dir))
            {
                var di = new DirectoryInfo(d);
                list.Add(new FileItemDto(di.Name, Rel(d), true, 0, di.LastWriteTime));
            }
            foreach (var f in Directory.GetFiles(dir))
            {
                var fi = new FileInfo(f);
                list.Add(new FileItemDto(fi.Name, Rel(f), false, fi.Length, fi.LastWriteTime));
            }
            return Results.Json(list);
        }

        private IResult Download(string path)
        {
            var full = ResolvePath(path);
            if (!File.Exists(full)) return Results.NotFound("文件不存在");
            return Results.File(File.OpenRead(full), "application/octet-stream", Path.GetFileName(full), enableRangeProcessing: true);
        }

        private async Task<IResult> Upload(HttpContext ctx, string path, string name)
        {
            var dir = ResolvePath(path);
            if (!Directory.Exists(dir)) return Results.NotFound("目录不存在");
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("缺少文件名");
            // 文件名取 Path.GetFileName 防止路径穿越（例如 ../../x）
            var target = Path.Combine(dir, Path.GetFileName(name));
            // The temp name is the target name plus ".uploading", so it lands in the same folder
            // and the move to the target stays within one volume.
            var tmp = target + ".uploading";
            await using (var fs = File.Create(tmp))
                await ctx.Request.Body.CopyToAsync(fs);
            // The upload is first written in full to a ".uploading" file and then moved over the
            // target, so an existing file of that name is replaced only after the whole body has
            // arrived, and readers never see a half-written target.
            File.Move(tmp, target, overwrite: true);
            BroadcastSyncAsync(SyncJson("file-changed"));
            return Results.Ok(new { size = new FileInfo(target).Length });
        }

        private IResult Mkdir(string path, string name)
        {
            var dir = ResolvePath(path);
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("缺少目录名");
            // 与客户端 client 模式保持一致：支持多级目录名（child/sub 或 child\sub）；
            // 剥除空格 .. 防穿越；Directory.CreateDirectory 递归创建中间级。
            var parts = name.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s) && s != "." && s != "..")
                .Select(s => s.Replace('/', Path.DirectorySeparatorChar)).ToArray();
            if (parts.Length == 0) return Results.BadRequest("目录名非法");
            Directory.CreateDirectory(Path.Combine(dir, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
            BroadcastSyncAsync(SyncJson("file-changed"));
            return Results.Ok();
        }

        private IResult Delete(string path)
        {
            var full = ResolvePath(path);
            if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound("目标不存在");
            // 改为移入对应盘根下的回收站（<盘根>/.recycle），
            // 目标路径须保持不变，否则回收站子路径会变化导致恢复失效。
            var (ri, rp) = SplitPath(path);
            var shareRoot = Path.GetFullPath(ShareRoots[ri]);
            var recycle = Path.Combine(shareRoot, ".recycle");
            // When the path has no part inside its root, only the last name of the full path is
            // used, so the item sits directly under ".recycle".
            var rel = string.IsNullOrWhiteSpace(rp)
                ? Path.GetFileName(full.TrimEnd('\\', '/'))
                : rp.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.Combine(recycle, rel);
            // On a name clash a millisecond stamp goes before the extension, e.g. "a.txt" becomes
            // "a_20240101120000123.txt", so an earlier recycled item is never overwritten.
            if (File.Exists(target) || Directory.Exists(target))
            {
                // 同名冲突时时间戳后缀，避免覆盖
                var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var par = Path.GetDirectoryName(target) ?? recycle;
                var ext = Path.GetExtension(target);
                var namePart = Path.GetFileNameWithoutExtension(target);
                target = Path.Combine(par, namePart + "_" + stamp + ext);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? recycle);
            if (Directory.Exists(full)) Directory.Move(full, target);
            else File.Move(full, target);
            BroadcastSyncAsync(SyncJson("file-changed"));
            return Results.Ok();
        }
        private IResult Rename(string path, string name)
        {
            var full = ResolvePath(path);
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest("缺少新名称");
            var parent = Path.GetDirectoryName(full);
            if (parent == null) return Results.BadRequest("非法路径");
            // 仅取文件名段，防止重命名跨出父目录
            var target = Path.Combine(parent, Path.GetFileName(name.Trim()));
            // Renaming to the same full path, compared ignoring case, is treated as a no-op
            // success, so no move is attempted on top of the item itself.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(full), StringComparison.OrdinalIgnoreCase))
                return Results.Ok();
            if (Directory.Exists(full)) { Directory.Move(full, target); BroadcastSyncAsync(SyncJson("file-changed")); return Results.Ok(); }
            if (File.Exists(full)) { File.Move(full, target); BroadcastSyncAsync(SyncJson("file-changed")); return Results.Ok(); }
            return Results.NotFound("目标不存在");
        }

        private IResult ZipStream(string path)
        {
            var full = ResolvePath(path);
            // A file is sent as a plain download; only folders are streamed as a zip.
            if (File.Exists(full)) return Download(path);
            if (!Directory.Exists(full)) return Results.NotFound("目标不存在");
            return new StreamingZipResult(full);
        }

        private IResult ListRecycle(string path)
        {
            var dir = ResolvePath(path);
            if (!Directory.Exists(dir)) return Results.Json(new List<FileItemDto>());
            var list = new List<FileItemDto>();
            foreach (var item in Directory.EnumerateFileSystemEntries(dir))
            {
                var isDir = Directory.Exists(item);
                var di = new DirectoryInfo(item);
                long size = 0;
                if (isDir)
                {
                    // Folder size is the sum of every file beneath it. If enumeration fails, the
                    // size is reported as 0 and the entry is still listed.
                    try { size = Directory.EnumerateFiles(item, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
                    catch { }
                }
                else { size = new FileInfo(item).Length; }
                var rel = Path.GetRelativePath(dir, item).Replace('\\', '/');
                list.Add(new FileItemDto(di.Name, rel, isDir, size, di.LastWriteTime));
            }
            // Folders are listed first, then entries by name.
            return Results.Json(list.OrderByDescending(i => i.IsDir).ThenBy(i => i.Name));
        }

        private IResult RestoreRecycle(string path)
        {
            var (ri, rp) = SplitPath(path);
            var shareRoot = Path.GetFullPath(ShareRoots[ri]);
            var recycleRoot = Path.Combine(shareRoot, ".recycle");
            var relInRecycle = rp.Replace('/', Path.DirectorySeparatorChar);
            // The path inside the root must start with ".recycle", and after normalising it must
            // still lie strictly under the recycle folder. Together these checks stop ".."
            // segments from restoring, or pointing at, anything outside the bin.
            if (!relInRecycle.StartsWith(".recycle", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest("非法回收站路径");
            var full = Path.GetFullPath(Path.Combine(shareRoot, relInRecycle));
            // The trailing separator makes the recycle folder itself fail this check, and it also
            // stops a sibling such as ".recycle2" from passing a plain prefix test.
            if (!full.StartsWith(recycleRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest("非法回收站路径");
            if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound("回收站条目不存在");

            // The restore target is the recycled path with the ".recycle" segment removed, e.g.
            // ".recycle/docs/a.txt" goes back to "docs/a.txt" under the same root.
            var targetRel = Path.GetRelativePath(recycleRoot, full);
            var target = Path.Combine(shareRoot, targetRel);
            // Parent folders are recreated first, because the original folders may have been
            // deleted since.
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? shareRoot);
            // If something now occupies the original name, the restored item gets the same
            // timestamp suffix as in Delete rather than overwriting it.
            if (File.Exists(target) || Directory.Exists(target))
            {
                var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var par = Path.GetDirectoryName(target) ?? shareRoot;
                var ext = Path.GetExtension(target);
                var namePart = Path.GetFileNameWithoutExtension(target);
                target = Path.Combine(par, namePart + "_" + stamp + ext);
            }
            if (Directory.Exists(full)) Directory.Move(full, target);
            else File.Move(full, target);
            BroadcastSyncAsync(SyncJson("file-changed"));
            return Results.Ok();
        }

        private IResult EmptyRecycle(string path)
        {
            var dir = ResolvePath(path);
            if (!Directory.Exists(dir)) return Results.Ok();
            foreach (var item in Directory.EnumerateFileSystemEntries(dir))
            {
                // Everything inside the given folder is deleted permanently, including subfolders;
                // the folder itself is kept. A missing folder counts as already empty.
                if (Directory.Exists(item)) Directory.Delete(item, recursive: true);
                else File.Delete(item);
            }
            BroadcastSyncAsync(SyncJson("file-changed"));
            return Results.Ok();
        }

}
}
