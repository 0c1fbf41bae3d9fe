/*
 * Builds and starts the host's HTTP server. Start configures a web application and installs one
 * middleware that gates every /api and /ws request on the activation state, a sync signature or a
 * login token. It then maps all routes, starts the listener and starts a LAN discovery responder.
 * Handlers read shared singletons (settings, auth, app data) and touch the app-data collections
 * inside OnUi, copying results into captured locals that the handler serialises once OnUi returns.
 * After most writes a handler pushes a table event to /ws/sync clients with BroadcastSyncAsync and
 * queues a cloud record with RecordCloudWrite, so connected clients re-pull and the cloud copy
 * follows the same change.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http.Features;
using NORVALOR.Host.Services;
using NORVALOR.Shared;

namespace NORVALOR.Host.Server;

/// <summary>
/// 主机端 HTTP 服务。HTTP 线程内不操作 WPF UI；经 OnUi 投递到 WPF 线程。
/// 数据读写优先走 Core 层单例。
/// </summary>
public partial class AppServer
{
    /// <summary>
    /// Runs at most once per instance: a call while IsRunning is true returns immediately. The
    /// caller is blocked until the web host has started, and every route is registered before that
    /// point.
    /// </summary>
    public void Start(List<string> shareRoots, int port)
    {
        if (IsRunning) return;
        // Marks this object as the most recently started server before any other setup step runs.
        LastInstance = this;
        // Share roots and port are stored before the app is built, because the health and login
        // responses read ShareRoots and Port from the first request onward.
        UpdateShareRoots(shareRoots);
        Port = port;
        // Runs before the listener exists, so no login request can be served before this step
        // finishes.
        MigrateLegacyAccounts();

        // Fixes the application name instead of letting the builder derive it from the entry
        // assembly.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = "NORVALOR.Host"
        });
        // Clearing the framework providers means request and server messages are not written by
        // the framework; this file reports through the Log callback only.
        builder.Logging.ClearProviders();
        // Binds all IPv4 interfaces over plain HTTP on the given port, so other machines on the
        // LAN can reach the host as well as localhost.
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        // A null limit removes Kestrel's default cap of about 30 MB for every request on this
        // server, not just file uploads, so large log or table posts are accepted too.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null); // 文件上传不限大小
        // 关停时不强制等待读取中/挂起中的请求（保留 5 秒优雅收尾）
        builder.WebHost.UseSetting("shutdownTimeout", "5");
        // This setting only shapes bodies produced by Results.Json; routes that build their reply
        // with the Json helper and Results.Text follow whatever options that helper uses.
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o =>
            o.SerializerOptions.PropertyNamingPolicy = null); // 保留 PascalCase，兼容 WPF 客户端反序列化

        var app = builder.Build();
        // WebSocket support is registered before the gating middleware and the /ws maps, so
        // upgrade requests are recognised by the time the endpoints run.
        app.UseWebSockets();

        // Gate for every request, run in this order: activation lock for /api and /ws paths; then,
        // for /api only, a sync signature for /api/cloud/ or a login token for everything not
        // whitelisted. /ws paths skip the login check, and paths outside both prefixes, such as
        // /s/{code}, pass straight through to their handlers.
        app.Use(async (ctx, next) =>
        {
            // A null path becomes an empty string, which matches no prefix, so such a request
            // skips all checks and goes to the next handler.
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/ws/", StringComparison.OrdinalIgnoreCase))
            {
                // 软件激活拦截：未激活时除白名单外的业务全部返回锁定提示
                if (!ActivationStore.BusinessOpen && !IsLicenseExemptPath(path))
                {
                    // The lock reply uses status 200 with a JSON body, so a client receives it as
                    // an ordinary response whose content reports the locked state rather than as
                    // an HTTP failure.
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsync(LicenseBlockJson());
                    // Returning without calling next ends the pipeline, so no route handler runs
                    // for a locked request.
                    return;
                }
            }
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                // Cloud paths are judged only by the sync signature: a signed request needs no
                // login token, and a logged-in user without a valid signature is still refused
                // with 401.
                if (path.StartsWith("/api/cloud/", StringComparison.OrdinalIgnoreCase))
                {
                    // 云端同步只接受本写入器通过 X-Sync-Sig 签名的请求（防客户端/伪造 POST 注入）
                    if (!IsSyncAuthorized(ctx))
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.ContentType = "application/json; charset=utf-8";
                        await ctx.Response.WriteAsync("{\"Ok\":false,\"Error\":\"未授权的主机上报请求\"}");
                        return;
                    }
                }
                else if (!IsAuthWhitelisted(path) && !IsAuthedRequest(ctx))
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsync("{\"Ok\":false,\"Error\":\"未授权：登录凭证缺失或已失效，请重新登录\"}");
                    return;
                }
            }
            // Only requests that passed every applicable check reach the route handlers.
            await next();
        });

        // 心跳：返回共享根目录与机器名
        // 携带 device+user 参数时登记/刷新设备心跳（供设备页“在线设备”）。
        app.MapGet("/api/health", (HttpContext ctx) =>
        {
            // Health probe: answers with machine name, share roots, storage paths and licence
            // state.
            var settings = SettingsService.Instance;
            var device = ctx.Request.Query["device"].ToString();
            var user = ctx.Request.Query["user"].ToString();
            var version = ctx.Request.Query["version"].ToString();
            // A heartbeat is recorded only when the caller sends a device or user value, so bare
            // probes do not create device entries.
            if (!string.IsNullOrWhiteSpace(device) || !string.IsNullOrWhiteSpace(user))
            {
                // The remote address is "?" when the connection has no known IP.
                UpdateDeviceHeartbeat(ctx.Connection.RemoteIpAddress?.ToString() ?? "?", device, user, version);
            }
            // The version field is a fixed literal; LicenseLocked is simply the negation of
            // BusinessOpen at the moment of the request.
            return Results.Json(new HealthDto("ok", Environment.MachineName, "0.2.0", ShareRoot, Port, ShareRoots.ToList())
            {
                // 数据存储路径
                ChatStorePath = settings.ChatStorePath,
                ApprovalStorePath = settings.ApprovalStorePath,
                OtherDataPath = settings.OtherDataPath,
                DiskConfigs = settings.DiskConfigs,
                LicenseLocked = !ActivationStore.BusinessOpen,
                LicenseStatus = ActivationStore.StatusHint,
                LicenseAccount = ActivationStore.State.Account
            });
        });


        // 返回客户端需要的云端配置（厂商版客户端从这里获取 CloudServer 和 CloudConnected）
        // 数据根目录存在 hostinfo.json 时，以其中的云端连接信息为准
        app.MapGet("/api/cloudinfo", (HttpContext ctx) =>
        {
            // Cloud settings start from the loaded configuration and may then be overridden key by
            // key from hostinfo.json in the data root.
            var cfg = NORVALOR.Host.Services.ConfigService.Current;
                string cloudUrl = cfg?.CloudServer ?? "";
                bool cloudConnected = cfg?.CloudConnected ?? false;
                string publicHostUrl = cfg?.PublicHostUrl ?? "";
                // When the data-root environment variable is unset or empty, the configuration
                // values are returned unchanged.
                string dataRoot = System.Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
                if (!string.IsNullOrEmpty(dataRoot))
                {
                    try
                    {
                        string hostInfoPath = System.IO.Path.Combine(dataRoot, "hostinfo.json");
                        if (System.IO.File.Exists(hostInfoPath))
                        {
                            // Each key overrides only when present, and a JSON null string keeps
                            // the earlier value. Example: a file holding a cloudUrl string and a
                            // cloudConnected value of "yes" replaces the URL, then GetBoolean
                            // throws, the empty catch swallows it, and CloudConnected keeps the
                            // configuration value.
                            using var hostInfoJson = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(hostInfoPath));
                            if (hostInfoJson.RootElement.TryGetProperty("cloudUrl", out var cloudUrlEl))
                                cloudUrl = cloudUrlEl.GetString() ?? cloudUrl;
                            if (hostInfoJson.RootElement.TryGetProperty("publicHostUrl", out var publicHostEl))
                                publicHostUrl = publicHostEl.GetString() ?? publicHostUrl;
                            if (hostInfoJson.RootElement.TryGetProperty("cloudConnected", out var connEl))
                                cloudConnected = connEl.GetBoolean();
                        }
                    }
                    catch { }
                }
                // Keys are PascalCase here; LocalTime is the host's local clock formatted as
                // yyyy-MM-dd HH:mm:ss, and licence fields fall back to empty strings when unset.
                return Results.Json(new
                {
                    Ok = true,
                    CloudServer = cloudUrl,
                    CloudConnected = cloudConnected,
                    PublicHostUrl = publicHostUrl,
                    LocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    LicenseAccount = ActivationStore.State.Account ?? "",
                    LicenseLocked = !ActivationStore.BusinessOpen,
                    LicenseCompany = ActivationStore.State.Company ?? "",
                    SiteBaseUrl = NORVALOR.Shared.SiteCenter.NormalizeBase(cfg?.SiteBaseUrl),
                    HostExpiresAt = ActivationStore.State.HostExpiresAt ?? ""
                });
        });

        // Client log intake: the body may be a JSON log object or plain text, and the route
        // answers 200 in every case, including failures.
        app.MapPost("/api/clientlog", async (HttpContext ctx) =>
        {
            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(body))
                    return Results.Ok();
                // Defaults used when the body is not a JSON object: the whole raw body becomes the
                // message at level INFO with no device or user.
                string deviceId = "", user = "", level = "INFO", message = body;
                try
                {
                    var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // Invalid JSON throws and is swallowed, leaving the raw-text defaults. A JSON
                    // object without a Message field is logged with an empty message, and a
                    // literal null body deserialises to null, so the raw text "null" is logged.
                    var dto = JsonSerializer.Deserialize<ClientLogDto>(body, opt);
                    if (dto != null)
                    {
                        deviceId = dto.Device ?? "";
                        user = dto.User ?? "";
                        level = string.IsNullOrWhiteSpace(dto.Level) ? "INFO" : dto.Level;
                        message = dto.Message ?? "";
                    }
                }
                catch { }
                var remote = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
                var tag = string.IsNullOrWhiteSpace(deviceId) ? remote : deviceId + "(" + remote + ")";
                AppendClientLog(tag, user, level, message);
                // The full message goes to the client log store, while the UI log line gets the
                // message passed through Truncate with a limit of 200.
                Log?.Invoke($"客户端日志 [{level}] {tag}：{Truncate(message, 200)}");
                return Results.Ok();
            }
            catch (Exception ex)
            {
                Log?.Invoke("客户端日志接收失败：" + ex.Message);
                return Results.Ok();
            }
        });

        // 本机设置共享根目录（仅限本机调用）
        app.MapPost("/api/admin/share-root", (HttpContext ctx, string path) =>
        {
            // Two gates apply: the middleware's login check for /api paths, then this loopback
            // check on the connection address. The path comes from the query string.
            if (!IsLocalhost(ctx.Connection.RemoteIpAddress)) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest("路径不能为空");
            UpdateShareRoot(path);
            return Results.Json(new ShareRootDto(ShareRoot));
        });

        // 分享文件访问记录（客户端→主机，写入主机日志目录）
        app.MapPost("/api/sharelog", async (HttpContext ctx) =>
        {
            // Share access log: writes one file per local day in the logs directory, prefixing
            // every non-blank line with a millisecond timestamp and the client address.
            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var dir = LogsDir();
                    Directory.CreateDirectory(dir);
                    var file = Path.Combine(dir, $"share-{DateTime.Now:yyyy-MM-dd}.txt");
                    var remote = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
                    // 记录可能含换行（如多行 message），把每一行都带上时间戳与客户端 IP
                    var sb = new StringBuilder();
                    // CRLF is collapsed to LF before splitting, so Windows line ends do not leave
                    // blank entries. Example: "a\r\n\r\nb" yields the lines a, empty and b, and
                    // only a and b are written.
                    foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("] [")
                              .Append(remote).Append("] ").Append(line.TrimEnd('\r')).Append("\r\n");
                    }
                    // AppendAllText creates the day file on first use and appends afterwards.
                    File.AppendAllText(file, sb.ToString());
                }
                // Errors are swallowed and the client always gets 200, so logging never disturbs
                // the caller.
                return Results.Ok();
            }
            catch { return Results.Ok(); }
        });

        // 数据同步日志（客户端→主机，写入主机日志目录）
        app.MapPost("/api/datasynclog", async (HttpContext ctx) =>
        {
            // Data-sync log: same line handling as the share log, written to a separate datasync-
            // file per day.
            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var dir = LogsDir();
                    Directory.CreateDirectory(dir);
                    var file = Path.Combine(dir, $"datasync-{DateTime.Now:yyyy-MM-dd}.txt");
                    var remote = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
                    var sb = new StringBuilder();
                    foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("] [")
                              .Append(remote).Append("] ").Append(line.TrimEnd('\r')).Append("\r\n");
                    }
                    File.AppendAllText(file, sb.ToString());
                }
                return Results.Ok();
            }
            catch { return Results.Ok(); }
        });

        // 客户端日志收集：接收日志文件内容（整份覆盖或按 offset 续传追加）
        app.MapPost("/api/logupload", async (HttpContext ctx) =>
        {
            // Log file upload: the client sends a file name, optional device and an offset, and
            // the host either rewrites the file or appends to it, then returns the new size.
            try
            {
                using var reader = new StreamReader(ctx.Request.Body);
                var body = await reader.ReadToEndAsync();
                if (string.IsNullOrWhiteSpace(body)) return Results.Ok();
                // A body that is not valid JSON throws here and lands in the catch, which records
                // it in logupload-error.txt.
                var req = JsonSerializer.Deserialize<LogUploadRequest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.Filename)) return Results.Ok();

                // 设备目录：用机器名区分客户端
                string deviceName;
                // The device folder is named after the sender's device value, or its IP address
                // when none is given.
                if (!string.IsNullOrWhiteSpace(req.Device))
                    deviceName = req.Device;
                else
                    deviceName = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                // If sanitising leaves nothing usable, uploads from that sender go to the shared
                // "unknown" folder.
                var deviceDir = SanitizeFileName(deviceName);
                if (string.IsNullOrWhiteSpace(deviceDir)) deviceDir = "unknown";

                // 文件名仅保留纯文件名（防目录穿越）
                var safeName = Path.GetFileName(req.Filename);
                // GetFileName drops any directory part, so a name such as "..\\..\\x.log" is
                // stored as x.log; a name that ends in a separator yields an empty string and the
                // request is ignored.
                if (string.IsNullOrWhiteSpace(safeName)) return Results.Ok();

                // 接收目录 = 日志目录 upload\<机器名>\
                var dir = Path.Combine(LogsDir(), "upload", deviceDir);
                Directory.CreateDirectory(dir);
                var fullDir = Path.GetFullPath(dir);
                // Second containment check: the fully resolved target must start with the fully
                // resolved device folder, otherwise the request is dropped with a plain 200.
                var target = Path.GetFullPath(Path.Combine(dir, safeName));
                if (!target.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase))
                    return Results.Ok();

                // offset 语义：
                //  =0 新文件 → 创建覆盖写入
                //  =当前已有大小 → 追加（断点续传）
                long currentLen;
                // One lock covers every log upload, so the length check and the write for a chunk
                // are never interleaved with another chunk's.
                lock (_logUploadLock)
                {
                    long existing = File.Exists(target) ? new FileInfo(target).Length : 0;
                    // Append happens only when offset is positive and equals the current byte
                    // length. Example: a 1000-byte file with offset 1000 is extended; offset 0 or
                    // 800 rewrites it with this chunk alone. Writing without a BOM keeps the byte
                    // length equal to the content length, so the next offset the client sends
                    // still matches.
                    if (req.Offset > 0 && req.Offset == existing)
                        File.AppendAllText(target, req.Content ?? "", new UTF8Encoding(false));
                    else
                        File.WriteAllText(target, req.Content ?? "", new UTF8Encoding(false));
                }
                // The size is read after the lock is released and reported back so the client
                // knows the offset for its next chunk.
                currentLen = File.Exists(target) ? new FileInfo(target).Length : 0;

                // The reply is built by the Json helper and sent as text, using lowercase ok and
                // size keys.
                return Results.Text(Json(new { ok = true, size = currentLen }), "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                // 收集功能绝不“抛到上层”：记到 logupload-error.txt 后一律返回 Ok，不影响客户端心跳/登录
                try
                {
                    // The failure is appended to logupload-error.txt; if even that write fails it
                    // is ignored, and the client still receives 200.
                    var logsDir = LogsDir();
                    Directory.CreateDirectory(logsDir);
                    File.AppendAllText(Path.Combine(logsDir, "logupload-error.txt"),
                        $"[{DateTime.Now:HH:mm:ss.fff}] {ex}\r\n");
                }
                catch { }
                return Results.Ok();
            }
        });

        // 以下文件操作接口经 CheckDiskAccess 校验磁盘级权限；拒绝时返回 403。
        app.MapGet("/api/files", (HttpContext ctx, string? path) =>
        {
            // CheckDiskAccess returns null when the request may touch this path, or a reason
            // string that is sent back as a 403 JSON error.
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? ListFiles(path)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        // Download order: disk access, then share-link rules, then a browser share page, and only
        // then the file stream.
        app.MapGet("/api/files/download", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            if (deny != null)
                return Results.Json(new { error = deny }, statusCode: 403);
            // CheckShareLink returns a ready result to send when it refuses the request, or null
            // to continue.
            var denyShare = CheckShareLink(ctx, path);
            if (denyShare != null) return denyShare;
            // 浏览器直接打开分享链接：返回分享页（等同 /s/{code}）
            if (IsBrowserSharePageRequest(ctx))
                return SharePageResult(ctx, path, "download");
            return Download(path);
        });

        // Upload is awaited because it reads the request body; the disk check still runs before
        // any byte is read.
        app.MapPost("/api/files/upload", async (HttpContext ctx, string path, string name) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            if (deny != null)
                return Results.Json(new { error = deny }, statusCode: 403);
            return await Upload(ctx, path, name);
        });

        // Creates a folder named by the name parameter under the given path once disk access is
        // granted.
        app.MapPost("/api/files/mkdir", (HttpContext ctx, string path, string name) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? Mkdir(path, name)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        // Delete is mapped to HTTP DELETE, unlike the other file operations, which use POST.
        app.MapDelete("/api/files/delete", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? Delete(path)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        app.MapPost("/api/files/rename", (HttpContext ctx, string path, string name) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? Rename(path, name)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        // Folder download as a zip stream, with the same share-link and browser share-page steps
        // as file download.
        app.MapGet("/api/files/zip", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            if (deny != null)
                return Results.Json(new { error = deny }, statusCode: 403);
            var denyShare = CheckShareLink(ctx, path);
            if (denyShare != null) return denyShare;
            // 浏览器直接打开文件夹分享链接：返回分享页（内含“打包下载”按钮）
            if (IsBrowserSharePageRequest(ctx))
                return SharePageResult(ctx, path, "zip");
            return ZipStream(path);
        });

        // Recycle-bin listing, restore and empty are keyed by the path parameter and use the same
        // disk check.
        app.MapGet("/api/files/recycle", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? ListRecycle(path)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        app.MapPost("/api/files/recycle/restore", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? RestoreRecycle(path)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        app.MapPost("/api/files/recycle/empty", (HttpContext ctx, string path) =>
        {
            var deny = CheckDiskAccess(ctx, path);
            return deny == null ? EmptyRecycle(path)
                : Results.Json(new { error = deny }, statusCode: 403);
        });

        // 分享链接：创建短链（核心文件操作，对客户端开放）
        app.MapPost("/api/share/shorten", async (HttpContext ctx) =>
        {
            // Creates a short share code for a file or folder that currently exists on the host.
            try
            {
                var req = await JsonSerializer.DeserializeAsync<ShareShortenRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.Path))
                    return Results.Json(new { ok = false, error = "缺少分享路径" });
                string full;
                // ResolvePath throws for paths it rejects, which are reported as an illegal path
                // rather than as a server error.
                try { full = ResolvePath(req.Path); }
                catch { return Results.Json(new { ok = false, error = "非法路径" }); }
                // The target must exist now as either a file or a folder before a code is issued.
                if (!File.Exists(full) && !Directory.Exists(full))
                    return Results.Json(new { ok = false, error = "分享的文件不存在" });
                // Visibility defaults to "all" (public) when omitted; the expiry in seconds is
                // passed through as sent.
                var code = CreateShareLink(req.Path, req.Visibility ?? "all", req.ExpireSeconds);
                // Success replies use PascalCase Ok and Code while failure replies use lowercase
                // ok and error, so a client of this route has to accept both spellings.
                return Results.Json(new { Ok = true, Code = code });
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 分享短链：浏览器打开返回分享页；dl=1 或非浏览器请求直接返回文件或打包后的 zip。
        // 公开链接(all)任何人可见；公司内部链接(company)需登录。
        app.MapGet("/s/{code}", (HttpContext ctx, string code) =>
        {
            // Short-link entry point outside /api, so the middleware applies only the activation
            // rules and this handler does its own login check for company links.
            var entry = ResolveShareLink(code);
            // Unknown or expired codes always get the HTML error page, whatever kind of client
            // asked.
            if (entry == null)
                return ShareHtml(ShareErrorPage("链接无效", "链接不存在或已过期，请联系分享者重新生成。"));
            // 仅公司内部链接需要登录；公开链接(all)任何人可见
            if (string.Equals(entry.Visibility, "company", StringComparison.OrdinalIgnoreCase) && !IsAuthedRequest(ctx))
            {
                // 未登录：非浏览器请求返回 401，浏览器返回提示页
                if (!IsBrowserSharePageRequest(ctx))
                    return Results.Json(new { error = "未授权：公司内部链接需登录后访问" }, statusCode: 401);
                // Company-only link without login: browsers get an HTML notice, other callers get
                // a 401 JSON reply.
                return ShareHtml(ShareErrorPage("需要登录", "这是公司内部链接，请先登录企点协同后再访问。"));
            }

            // The stored relative path is what the disk check and the download use, not the code.
            var relPath = entry.Path;
            // 应用磁盘级访问控制
            var denyAccess = CheckDiskAccess(ctx, relPath);
            // Disk-level access is checked for the current requester, so a valid link still fails
            // for a user without rights to that disk.
            if (denyAccess != null)
            {
                if (!IsBrowserSharePageRequest(ctx))
                    return Results.Json(new { error = denyAccess }, statusCode: 403);
                return ShareHtml(ShareErrorPage("访问受限", denyAccess));
            }

            // dl=1 强制下载；浏览器打开时返回分享页（含下载按钮）；
            // 内置客户端/直链打开时返回文件或打包后的 zip。
            if (ctx.Request.Query.ContainsKey("dl") || !IsBrowserSharePageRequest(ctx))
            {
                // 文件夹需要先打包为 zip 才能下载；文件直接读取流。
                bool isDir;
                // A path ResolvePath rejects is treated as a file, so Download receives it and
                // produces its own reply.
                try { isDir = Directory.Exists(ResolvePath(relPath)); }
                catch { isDir = false; }
                if (!isDir)
                    return Download(relPath);
                // Folders are streamed as a zip archive built on request.
                return ZipStream(relPath);
            }
            // A browser without the dl flag gets the share page, which carries the code,
            // visibility and expiry.
            return ShareCodePageResult(ctx, code, relPath, entry.Visibility, entry.ExpireAt);
        });

        // 分享链接：根据短码解析出原始路径（含类型 File/Directory，供分享页打包下载判断）
        app.MapGet("/api/share/resolve", (HttpContext ctx, string code) =>
        {
            // Lets the share page learn what a code points to and whether it is a folder, after
            // checking that the target still exists.
            var entry = ResolveShareLink(code);
            if (entry == null)
                return Results.Json(new { ok = false, error = "链接不存在或已过期，请让分享者重新生成。" });
            // 校验源文件/文件夹是否仍存在
            string? full;
            try { full = ResolvePath(entry.Path); }
            catch { full = null; }
            // A path that fails to resolve and a path that no longer exists both give the same
            // deleted-or-moved message.
            if (string.IsNullOrEmpty(full) || (!File.Exists(full) && !Directory.Exists(full)))
                return Results.Json(new { ok = false, error = "分享的文件已被删除或移动。" });
            var isDir = Directory.Exists(full);
            // Trailing separators are trimmed before taking the last segment, so a folder path
            // ending in a backslash still yields its name. A drive root such as "D:\\" trims to
            // "D:", whose file name is empty, so the stored path is shown instead.
            var name = Path.GetFileName(full.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(name)) name = entry.Path;
            return Results.Json(new { Ok = true, Code = entry.Code, Path = entry.Path, Name = name, IsDirectory = isDir, Visibility = entry.Visibility, ExpireAt = entry.ExpireAt });
        });

        // 账号注册 / 登录 / 更改密码（独立接口，不携带 u/p 认证串）
        app.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            try
            {
                // Login route: verifies the password, then returns the profile, a token, the share
                // signing secret, the directory and the disk configuration in one reply.
                var body = await JsonSerializer.DeserializeAsync<NORVALOR.Shared.AuthLoginRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (body == null || string.IsNullOrWhiteSpace(body.Account) || string.IsNullOrWhiteSpace(body.Password))
                {
                    string err1 = Json(new RemoteAuthResponse { Ok = false, Error = "账号或密码为空" });
                    return Results.Text(err1, "application/json; charset=utf-8");
                }

                var auth = AuthService.Instance;
                // VerifyOnlyWithDetail reports success plus an optional error text; nothing else
                // about the account is changed here.
                var verify = auth.VerifyOnlyWithDetail(body.Account, body.Password);
                if (!verify.Ok)
                {
                    // When the auth service gives no error text, the message names the account as
                    // not existing.
                    string err2 = Json(new RemoteAuthResponse { Ok = false, Error = verify.Error ?? "账号“" + body.Account + "”不存在" });
                    return Results.Text(err2, "application/json; charset=utf-8");
                }

                var user = auth.GetUserInfo(body.Account);
                // GetUserInfo can return null for a verified account; the fallback uses the
                // trimmed account as name, the literal member role and empty phone and department.
                var userInfo = user ?? (body.Account.Trim(), "成员", "", "");

                // People and departments are read here without OnUi, unlike the data routes
                // further down.
                var people = AppDataService.Instance.People.ToList();
                var departments = AppDataService.Instance.Departments.ToList();

                // Salt and hash are sent empty, and the token and share signing secret issued here
                // are what later requests and share checks rely on.
                var resp = new RemoteAuthResponse
                {
                    Ok = true,
                    Account = body.Account.Trim(),
                    Name = userInfo.Name,
                    Role = userInfo.Role,
                    Salt = "",   // 确保无 salt/hash 泄露
                    PasswordHash = "",
                    Token = IssueAuthToken(body.Account.Trim()), // 登录 Token（后续请求携带鉴权）
                    ShareSigSecret = ShareSigSecret, // 登录即下发分享签名密钥（客户端逐片校验）
                    People = people.Select(p => new RemotePersonDto
                    {
                        Id = p.Id, Name = p.Name, Account = p.Account,
                        Department = p.Department, Position = p.Position,
                        Role = p.Role, Permissions = p.Permissions,
                        Status = p.IsOnline ? "在线" : "离线"
                    }).ToList(),
                    Departments = departments.Select(d => new RemoteDepartmentDto
                    {
                        Id = d.Id, Name = d.Name, SortOrder = d.SortOrder
                    }).ToList(),
                    // 配置同步（共享磁盘与磁盘配置）
                    SharedDisks = ShareRoots
                        .Select(p => Path.GetFullPath(p)).ToList(),
                    DiskConfigs = SettingsService.Instance.DiskConfigs
                };
                // Logs the trimmed account and display name after a successful login.
                Log?.Invoke($"账号登录成功  {body.Account.Trim()}（{userInfo.Name}）");
                return Results.Text(Json(resp), "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                // Exception details go only to the host log; the client receives a generic
                // server-error message.
                Log?.Invoke("登录 API 异常: " + ex.Message);
                string errResp = Json(new RemoteAuthResponse { Ok = false, Error = "服务器内部错误" });
                return Results.Text(errResp, "application/json; charset=utf-8");
            }
        });

        // 数据同步接口（客户端 → 主机读写磁盘 JSON）
        // 读全量数据（不含账号密码）

        app.MapGet("/api/data/all", () =>
        {
            // Full snapshot of every synced table, built inside one OnUi call.
            try
            {
                var data = new RemoteDataAll();
                // data is serialised right after OnUi returns, so this route relies on OnUi having
                // run the delegate to completion by then.
                OnUi(() =>
                {
                    var ds = AppDataService.Instance;
                    data.Files = ds.Files.ToList();
                    // People come through PeopleSyncView rather than the raw collection, and chat
                    // messages through ChatBroadcastView.
                    data.People = PeopleSyncView();
                    data.Departments = ds.Departments.ToList();
                    data.Positions = ds.Positions.ToList();
                    data.Vouchers = ds.Vouchers.ToList();
                    data.Meetings = ds.Meetings.ToList();
                    data.Projects = ds.Projects.ToList();
                    data.Conversations = ds.Conversations.ToList();
                    data.ChatMessages = ChatBroadcastView(); // 带图片 Base64，WS 分发专用
                    data.GroupChats = ds.GroupChats.ToList();
                });
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                Log?.Invoke("拉取全量数据失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // Single-table read; only chatmessages honours the optional after query value.
        app.MapGet("/api/data/{table}", (HttpContext ctx, string table) =>
        {
            try
            {
                object? rows = null;
                DateTime? afterT = null;
                var afterStr = ctx.Request.Query["after"].ToString();
                // after must match yyyy-MM-dd HH:mm:ss exactly; any other shape is ignored and the
                // full table is returned.
                if (!string.IsNullOrWhiteSpace(afterStr) && DateTime.TryParseExact(afterStr, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
                    afterT = t;
                OnUi(() =>
                {
                    var ds = AppDataService.Instance;
                    // Table names are matched case-insensitively; an unknown name leaves rows
                    // null, which becomes a 400 reply below.
                    switch (table.ToLowerInvariant())
                    {
                        case "files": rows = ds.Files.ToList(); break;
                        case "people": rows = PeopleSyncView(); break;
                        case "departments": rows = ds.Departments.ToList(); break;
                        case "positions": rows = ds.Positions.ToList(); break;
                        case "vouchers": rows = ds.Vouchers.ToList(); break;
                        case "meetings": rows = ds.Meetings.ToList(); break;
                        case "projects": rows = ds.Projects.ToList(); break;
                        case "conversations": rows = ds.Conversations.ToList(); break;
                        case "chatmessages":
                            var all = ChatBroadcastView(); // 带图片 Base64
                            // With after set, only messages whose Time parses and is strictly
                            // later are kept; a message at exactly the same second is excluded,
                            // and messages whose Time does not parse are dropped.
                            rows = afterT.HasValue
                                ? all.Where(m => DateTime.TryParse(m.Time, out var tt) && tt > afterT.Value).ToList()
                                : all;
                            break;
                        case "groupchats": rows = ds.GroupChats.ToList(); break;
                        // contacts has no incremental mode and is always returned whole.
                        case "contacts": rows = ds.Contacts.ToList(); break; // 全量（目录较小，不做增量）
                    }
                });
                if (rows == null) return Results.BadRequest(new { ok = false, error = "未知的数据表：" + table });
                return Results.Json(rows);
            }
            catch (Exception ex)
            {
                Log?.Invoke("拉取数据表失败 " + table + ": " + ex.Message);
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        // Whole-table write from a client: applies the posted JSON, broadcasts the table, then
        // queues cloud records for it.
        app.MapPost("/api/data/{table}", async (HttpContext ctx, string table) =>
        {
            var t0 = DateTime.Now;
            // ReadBodyAsync returns the raw text; an empty or whitespace body is refused before
            // anything is applied.
            var json = await ReadBodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(json)) return Results.BadRequest(new { ok = false, error = "空数据" });
            try
            {
                bool ok = false;
                // ApplyRemoteTable returns false for table names it does not handle, which is
                // reported as an unknown table.
                OnUi(() => { ok = ApplyRemoteTable(table, json); });
                if (!ok) return Results.BadRequest(new { ok = false, error = "未知的数据表：" + table });
                Log?.Invoke("数据表已保存  " + table);
                // The timing covers body read plus apply, measured from when the handler began.
                SyncLog($"POST {table} from {ctx.Connection.RemoteIpAddress} arrive={t0:HH:mm:ss.fff} read={(DateTime.Now - t0).TotalMilliseconds:F0}ms");

                // 广播给所有已连接的 /ws/sync 客户端
                BroadcastSyncAsync(SyncJsonForTable(table));
                // 会话表按行生成单事件（conv_upsert / conv_read），其它表走表级 replace_table。
                if (table.Equals("conversations", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Conversation rows become per-row cloud events instead of one replace.
                        // The lookup runs after ApplyRemoteTable, so it sees the collection as
                        // that call left it: rows whose Id is absent produce conv_upsert with the
                        // raw row, present rows whose Unread is the string "0" produce conv_read,
                        // and all other rows produce nothing.
                        var doc = JsonSerializer.Deserialize<List<JsonElement>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<JsonElement>();
                        var ops = new List<(string op, string payload)>();
                        OnUi(() =>
                        {
                            var ds = AppDataService.Instance;
                            foreach (var row in doc)
                            {
                                // Rows that are not objects, or that lack a string Id, are
                                // skipped.
                                if (row.ValueKind != JsonValueKind.Object) continue;
                                string? cid = null;
                                string? unread = null;
                                if (row.TryGetProperty("Id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                                    cid = idEl.GetString();
                                // Unread counts only when it is a JSON string; a numeric 0 does
                                // not yield a conv_read event.
                                if (row.TryGetProperty("Unread", out var unreadEl) && unreadEl.ValueKind == JsonValueKind.String)
                                    unread = unreadEl.GetString();
                                if (string.IsNullOrWhiteSpace(cid)) continue;
                                if (!ds.Conversations.Any(x => string.Equals(x.Id, cid, StringComparison.OrdinalIgnoreCase)))
                                    ops.Add(("conv_upsert", row.GetRawText()));
                                else if (unread == "0")
                                    ops.Add(("conv_read", JsonSerializer.Serialize(new { conversationId = cid })));
                            }
                        });
                        // Cloud records are queued outside OnUi, in the order the rows arrived.
                        foreach (var m in ops) RecordCloudWrite(m.op, "conversations", m.payload);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged; the table was already saved, so the
                        // client still gets ok.
                        Log?.Invoke("conversations outbox 生成失败: " + ex.Message);
                    }
                }
                else
                    RecordCloudWrite("replace_table", table, json);
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("数据表 " + table + " 保存失败: " + ex.Message);
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        // 单项目精准保存（按 Id 替换/新增）——与其它人修改互不干扰
        app.MapPost("/api/project", async (HttpContext ctx) =>
        {
            // Single project upsert by Id, so one client's save does not overwrite other projects.
            var json = await ReadBodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(json)) return Results.BadRequest(new { ok = false, error = "空数据" });
            try
            {
                // Malformed JSON throws and is answered by the catch with a 400 carrying the
                // parser message.
                var proj = JsonSerializer.Deserialize<ProjectItem>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (proj == null) return Results.BadRequest(new { ok = false, error = "数据解析失败" });
                OnUi(() =>
                {
                    var ds = AppDataService.Instance;
                    // Ids are compared with ordinal equality, so ids that differ only in case are
                    // treated as different projects.
                    var existing = ds.Projects.FirstOrDefault(x => x.Id == proj.Id);
                    if (existing == null)
                    {
                        ds.Projects.Add(proj);
                    }
                    else
                    {
                        // Remove then insert at the same index keeps list order, and collection
                        // observers see a remove followed by an add.
                        var idx = ds.Projects.IndexOf(existing);
                        ds.Projects.RemoveAt(idx);
                        ds.Projects.Insert(idx, proj); // 保持原顺序，原地替换
                    }
                    // Only this project is persisted, not the whole table.
                    ds.SaveProject(proj);
                });
                // Clients are told to re-pull projects, and the saved project is queued for the
                // cloud as project_save.
                BroadcastSyncAsync(SyncJsonForTable("projects"));
                RecordCloudWrite("project_save", "projects", JsonSerializer.Serialize(proj));
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("保存项目失败: " + ex.Message);
                return Results.BadRequest(new { ok = false, error = ex.Message });
            }
        });

        // 精准删除单个项目
        app.MapPost("/api/project/delete", async (HttpContext ctx) =>
        {
            // Deleting an unknown Id changes nothing locally but still broadcasts and queues the
            // delete, and returns ok.
            var body = await ReadJsonAsync<IdOnlyRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Id)) return Results.BadRequest(new { ok = false, error = "缺少项目 ID" });
            OnUi(() =>
            {
                var ds = AppDataService.Instance;
                var existing = ds.Projects.FirstOrDefault(x => x.Id == body.Id);
                if (existing != null)
                {
                    ds.Projects.Remove(existing);
                    ds.DeleteProject(existing);
                }
            });
            BroadcastSyncAsync(SyncJsonForTable("projects"));
            RecordCloudWrite("project_delete", "projects", JsonSerializer.Serialize(new { id = body.Id }));
            return Results.Json(new { ok = true });
        });

        // 单条聊天消息精准保存（按 Id 新增或更新）
        app.MapPost("/api/chat/message", async (HttpContext ctx) =>
        {
            // Chat message upsert: new Ids are added to their conversation, and known Ids are
            // updated in place.
            var msg = await ReadJsonAsync<ChatMessage>(ctx);
            if (msg == null) return Results.BadRequest(new { ok = false, error = "空数据" });
            OnUi(() =>
            {
                var ds = AppDataService.Instance;
                var existing = ds.ChatMessages.FirstOrDefault(x => x.Id == msg.Id);
                if (existing == null)
                {
                    // A message without a conversation id is added under an empty conversation id.
                    ds.AddChatMessage(msg, msg.ConversationId ?? "");
                }
                else
                {
                    ds.UpdateChatMessage(msg);
                }
                // The conversation entry is updated from the message and saved, which is why
                // conversations are broadcast together with chat messages.
                ds.UpsertConversation(msg);
                ds.SaveConversations();
            });
            BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
            BroadcastSyncAsync(SyncJsonForTable("conversations"));
            RecordCloudWrite("chat_msg", "chatmessages", JsonSerializer.Serialize(msg));
            return Results.Json(new { ok = true });
        });

        // 删除单条聊天消息
        app.MapPost("/api/chat/message/delete", async (HttpContext ctx) =>
        {
            // Removes one message by Id from the list and storage, then queues a chat_msg_delete
            // cloud record.
            var body = await ReadJsonAsync<IdOnlyRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Id)) return Results.BadRequest(new { ok = false, error = "缺少消息 ID" });
            OnUi(() =>
            {
                var ds = AppDataService.Instance;
                var existing = ds.ChatMessages.FirstOrDefault(x => x.Id == body.Id);
                if (existing != null)
                {
                    ds.ChatMessages.Remove(existing);
                    ds.DeleteChatMessage(existing);
                }
            });
            RecordCloudWrite("chat_msg_delete", "chatmessages", JsonSerializer.Serialize(new { id = body.Id }));
            return Results.Json(new { ok = true });
        });

        // 按需拉取单条消息图片（Base64）——图片不走广播/增量/全量下发，只在显示占位格时请求一次
        app.MapGet("/api/chat/image/{id}", (string id) =>
        {
            // Image data is served here alone; the login check comes from the middleware, as this
            // handler takes no context.
            ChatMessage? msg = null;
            OnUi(() => { msg = AppDataService.Instance.ChatMessages.FirstOrDefault(x => x.Id == id); });
            // A missing message and a message without image data give the same not-found reply.
            if (msg == null || string.IsNullOrEmpty(msg.ImageBase64))
                return Results.Json(new { ok = false, error = "图片不存在" });
            return Results.Json(new { ok = true, imageBase64 = msg.ImageBase64 });
        });

        // 清空某会话全部消息
        app.MapPost("/api/chat/message/clear", async (HttpContext ctx) =>
        {
            // Clears every message of a conversation through the data service and queues a
            // chat_msg_clear record.
            var body = await ReadJsonAsync<ConversationIdRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.ConversationId)) return Results.BadRequest(new { ok = false, error = "缺少会话 ID" });
            OnUi(() =>
            {
                AppDataService.Instance.DeleteChatMessagesByConversation(body.ConversationId);
            });
            RecordCloudWrite("chat_msg_clear", "chatmessages", JsonSerializer.Serialize(new { conversationId = body.ConversationId }));
            return Results.Json(new { ok = true });
        });
        // 考勤打卡接口（接收客户端签到记录并保存）
        app.MapPost("/api/attendance/checkin", async (HttpContext ctx) =>
        {
            // Check-in: records are built on the host with a fresh 32-character hex Id; the client
            // supplies account, type, place and optional time.
            var body = await ReadJsonAsync<AttendanceCheckinRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Account))
                return Results.BadRequest(new { ok = false, error = "缺少账号" });
            // Time defaults to the host clock in yyyy-MM-dd HH:mm:ss, the shape the overtime
            // report groups on by its first ten characters; Type defaults to the clock-in value.
            var rec = new AttendanceRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Account = body.Account,
                Name = body.Name ?? "",
                Time = body.Time ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Type = body.Type ?? "上班",
                Latitude = body.Latitude,
                Longitude = body.Longitude,
                Address = body.Address ?? "",
                Remark = body.Remark ?? ""
            };
            // Adding and saving happen under the attendance lock, the same lock the query and
            // overtime routes hold while reading.
            lock (_attendanceLock)
            {
                _attendance.Add(rec);
                SaveAttendance();
            }
            RecordCloudWrite("checkin", "attendance", JsonSerializer.Serialize(rec));
            return Results.Json(new { ok = true, record = rec });
        });

        // 考勤记录查询（按账号过滤，空则返回全部）
        app.MapGet("/api/attendance", (string? account) =>
        {
            // Account matching is exact and case-sensitive; a blank account returns every record.
            lock (_attendanceLock)
            {
                var list = string.IsNullOrWhiteSpace(account)
                    ? _attendance
                    : _attendance.Where(x => x.Account == account).ToList();
                return Results.Json(new { ok = true, records = list });
            }
        });
        // 考勤设置接口（客户端 → 主机读写考勤设置）
        app.MapGet("/api/attendance/settings", () =>
        {
            // Times are formatted as hh:mm, for example a TimeSpan of 9 hours gives "09:00".
            try
            {
                var s = SettingsService.Instance;
                return Results.Json(new
                {
                    ok = true,
                    workStartTime = s.WorkStartTime.ToString(@"hh\:mm"),
                    workEndTime = s.WorkEndTime.ToString(@"hh\:mm"),
                    overtimeStartTime = s.OvertimeStartTime.ToString(@"hh\:mm"),
                    countWeekendOvertime = s.CountWeekendOvertime
                });
            }
            catch (Exception ex)
            {
                Log?.Invoke("读取考勤设置失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        app.MapPost("/api/attendance/settings", async (HttpContext ctx) =>
        {
            try
            {
                var req = await ReadJsonAsync<AttendanceSettingsUpdateRequest>(ctx);
                if (req == null) return Results.Json(new { ok = false, error = "参数无效" });
                var s = SettingsService.Instance;
                // Each field changes only when supplied and parseable, so a partial update keeps
                // the others; "18:30" sets 18:30, while an unparseable value leaves the field as
                // it was.
                if (!string.IsNullOrWhiteSpace(req.WorkStartTime) && TimeSpan.TryParse(req.WorkStartTime, out var workStart)) s.WorkStartTime = workStart;
                if (!string.IsNullOrWhiteSpace(req.WorkEndTime) && TimeSpan.TryParse(req.WorkEndTime, out var workEnd)) s.WorkEndTime = workEnd;
                if (!string.IsNullOrWhiteSpace(req.OvertimeStartTime) && TimeSpan.TryParse(req.OvertimeStartTime, out var otStart)) s.OvertimeStartTime = otStart;
                if (req.CountWeekendOvertime.HasValue) s.CountWeekendOvertime = req.CountWeekendOvertime.Value;
                // Settings are saved even when no field changed, and the reply echoes the values
                // now in effect.
                s.Save();
                Log?.Invoke($"考勤设置已更新：上班 {s.WorkStartTime:hh\\:mm} 下班 {s.WorkEndTime:hh\\:mm} 加班起始 {s.OvertimeStartTime:hh\\:mm} 周末计加班={s.CountWeekendOvertime}");
                return Results.Json(new
                {
                    ok = true,
                    workStartTime = s.WorkStartTime.ToString(@"hh\:mm"),
                    workEndTime = s.WorkEndTime.ToString(@"hh\:mm"),
                    overtimeStartTime = s.OvertimeStartTime.ToString(@"hh\:mm"),
                    countWeekendOvertime = s.CountWeekendOvertime
                });
            }
            catch (Exception ex)
            {
                Log?.Invoke("保存考勤设置失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 绑定接口：登记电脑端绑定二维码信息
        app.MapPost("/api/bind/prepare", async (HttpContext ctx) =>
        {
            try
            {
                // Registers the QR binding data a PC shows; PC id, PC name and bind token are all
                // required.
                var req = await JsonSerializer.DeserializeAsync<BindPrepareRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.PcId) || string.IsNullOrWhiteSpace(req.PcName) || string.IsNullOrWhiteSpace(req.BindToken))
                {
                    return Results.Text(Json(new { ok = false, error = "参数不完整" }), "application/json; charset=utf-8");
                }
                PcBindingItem? item = null;
                // PrepareBinding runs inside OnUi; missing MAC text becomes empty and the account
                // is trimmed.
                OnUi(() => { item = PrepareBinding(req.PcId, req.PcName, req.Macs ?? "", req.BindToken, req.Account?.Trim() ?? ""); });
                Log?.Invoke($"绑定二维码已登记  {req.PcName}（{req.PcId}）账号={item?.PcAccount}");
                // bindingId is empty when PrepareBinding produced nothing.
                return Results.Text(Json(new { ok = true, bindingId = item?.Id ?? "" }), "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                Log?.Invoke("绑定登记 API 异常: " + ex.Message);
                return Results.Text(Json(new { ok = false, error = "服务器内部错误" }), "application/json; charset=utf-8");
            }
        });

        app.MapPost("/api/bind/register", async (HttpContext ctx) =>
        {
            try
            {
                // Phone side of binding: links a phone account to a prepared PC using the token
                // from the QR data.
                var req = await JsonSerializer.DeserializeAsync<BindRegisterRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.Account) || string.IsNullOrWhiteSpace(req.PcId) || string.IsNullOrWhiteSpace(req.BindToken))
                {
                    return Results.Text(Json(new { ok = false, error = "参数不完整" }), "application/json; charset=utf-8");
                }
                string? error = null;
                PcBindingItem? item = null;
                OnUi(() =>
                {
                    // RegisterBinding signals rejection with InvalidOperationException, whose
                    // message is returned to the client; other exception types are not caught
                    // here.
                    try { item = RegisterBinding(req.Account.Trim(), req.PcId, req.BindToken, req.PhoneDevice ?? ""); }
                    catch (InvalidOperationException ex) { error = ex.Message; }
                });
                if (error != null) return Results.Text(Json(new { ok = false, error }), "application/json; charset=utf-8");
                Log?.Invoke($"手机绑定电脑成功  {req.Account.Trim()} ↔ {item?.PcName}（{req.PcId}）");
                // 广播绑定变更
                BroadcastSyncAsync(SyncJsonForTable("pcbindings"));
                // The cloud record carries account, PC id, token and phone device so the binding
                // can be replayed elsewhere.
                RecordCloudWrite("bind_register", "pcbindings", JsonSerializer.Serialize(new { account = req.Account.Trim(), pcId = req.PcId, bindToken = req.BindToken, device = req.PhoneDevice ?? "" }));
                return Results.Text(Json(new { ok = true, binding = item }), "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                Log?.Invoke("绑定注册 API 异常: " + ex.Message);
                return Results.Text(Json(new { ok = false, error = "服务器内部错误" }), "application/json; charset=utf-8");
            }
        });

        // 远程关机：手机端向已绑定电脑下发关机指令
        app.MapPost("/api/power/off", async (HttpContext ctx) =>
        {
            try
            {
                // Queues a shutdown for a PC bound to the logged-in phone account.
                var req = await JsonSerializer.DeserializeAsync<PowerControlRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.PcId))
                    return Results.Json(new { ok = false, error = "参数不完整" });
                PcBindingItem? item = null;
                // The operator comes only from the verified login, not from the body; with no
                // login the empty account matches no binding.
                var opAccount = AuthedAccountOf(ctx) ?? "";
                // A binding qualifies only when its PC id matches case-insensitively, its status
                // is "Bound" and its phone account equals the logged-in account.
                OnUi(() => { item = _bindings.FirstOrDefault(b => string.Equals(b.PcId, req.PcId, StringComparison.OrdinalIgnoreCase) && b.Status == "Bound" && !string.IsNullOrWhiteSpace(opAccount) && string.Equals(b.PhoneAccount, opAccount, StringComparison.OrdinalIgnoreCase)); });
                if (item == null) return Results.Json(new { ok = false, error = "未找到该电脑的绑定信息" });
                // 只有电脑在线时才下发指令
                if (!IsDeviceOnline(item.PcName))
                    return Results.Json(new { ok = false, error = "电脑当前离线，无法远程关机" });
                // Commands are keyed by PC name, so a new command replaces any pending one for
                // that PC; the dictionary itself is the lock object.
                lock (_powerCommands)
                {
                    _powerCommands[item.PcName] = new PowerCommandEntry { Command = "shutdown", CreatedAt = DateTime.Now };
                }
                Log?.Invoke($"远程关机指令已下发  {item.PcName}（{item.PcId}）");
                return Results.Json(new { ok = true, error = "" });
            }
            catch (Exception ex)
            {
                Log?.Invoke("远程关机 API 异常: " + ex.Message);
                return Results.Json(new { ok = false, error = "关机指令下发失败" });
            }
        });

        // 电脑端轮询查询指令
        app.MapGet("/api/power/command", (string? pcName) =>
        {
            // PC polling endpoint: answers "shutdown" while an entry exists and an empty command
            // otherwise.
            try
            {
                if (string.IsNullOrWhiteSpace(pcName))
                    return Results.Json(new { ok = false, error = "缺少 pcName" });
                lock (_powerCommands)
                {
                    // The entry is not removed by polling, so every poll keeps returning shutdown
                    // until the PC acknowledges it.
                    if (_powerCommands.TryGetValue(pcName, out var cmd) && cmd.Command == "shutdown")
                    {
                        return Results.Json(new { ok = true, command = "shutdown" });
                    }
                }
                return Results.Json(new { ok = true, command = "" });
            }
            catch (Exception ex)
            {
                Log?.Invoke("远程控制指令查询异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 电脑端上报已执行指令
        app.MapPost("/api/power/command/ack", async (HttpContext ctx) =>
        {
            try
            {
                var req = await JsonSerializer.DeserializeAsync<PowerAckRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.PcName))
                    return Results.Json(new { ok = false, error = "参数不完整" });
                lock (_powerCommands)
                {
                    // Acknowledging removes the pending command; acknowledging a PC with nothing
                    // pending is still ok.
                    _powerCommands.Remove(req.PcName);
                }
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("远程控制指令回执异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 在线设备列表
        app.MapGet("/api/devices/online", () =>
        {
            try
            {
                // The device list comes from the heartbeat data the health route records.
                var list = GetOnlineDevices();
                return Results.Json(new { ok = true, devices = list });
            }
            catch (Exception ex)
            {
                Log?.Invoke("在线设备列表 API 异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // Lists bindings for an account and maps them to DTOs, including the bind token and online
        // flag.
        app.MapGet("/api/bind/list", (string? account) =>
        {
            try
            {
                var items = new List<PcBindingItem>();
                // The lookup runs inside OnUi with the trimmed account, or an empty string when
                // none is given.
                OnUi(() => { items = GetBindingsForAccount(account?.Trim() ?? ""); });

                var listItems = items.Select(b => new BindListItemDto
                {
                    Id = b.Id,
                    PhoneAccount = b.PhoneAccount,
                    PcId = b.PcId,
                    PcName = b.PcName,
                    Macs = b.Macs,
                    BindToken = b.BindToken,
                    PhoneDevice = b.PhoneDevice,
                    Status = b.Status,
                    PreparedAt = b.PreparedAt,
                    BoundAt = b.BoundAt,
                    LastSeenAt = b.LastSeenAt,
                    Online = b.Online
                }).ToList();

                return Results.Json(new { ok = true, bindings = listItems });
            }
            catch (Exception ex)
            {
                Log?.Invoke("绑定列表 API 异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        app.MapPost("/api/bind/unbind", async (HttpContext ctx) =>
        {
            try
            {
                // Removes one binding matching both PC id and phone account, each compared
                // case-insensitively.
                var req = await JsonSerializer.DeserializeAsync<BindUnbindRequest>(ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (req == null || string.IsNullOrWhiteSpace(req.Account) || string.IsNullOrWhiteSpace(req.PcId))
                {
                    return Results.Text(Json(new { ok = false, error = "参数不完整" }), "application/json; charset=utf-8");
                }
                var removed = false;
                string? pcName = null;
                OnUi(() =>
                {
                    // The bindings lock is taken inside the OnUi delegate around the find, remove
                    // and save.
                    lock (_bindingsLock)
                    {
                        // Only the first matching binding is removed.
                        var item = _bindings.FirstOrDefault(x => string.Equals(x.PcId, req.PcId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.PhoneAccount, req.Account.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (item != null)
                        {
                            _bindings.Remove(item);
                            pcName = item.PcName;
                            SaveBindings();
                            removed = true;
                        }
                    }
                });
                if (removed)
                {
                    Log?.Invoke($"解除手机绑定  {req.Account.Trim()} ↔ {pcName}（{req.PcId}）");
                    BroadcastSyncAsync(SyncJsonForTable("pcbindings"));
                    RecordCloudWrite("bind_unbind", "pcbindings", JsonSerializer.Serialize(new { account = req.Account.Trim(), pcId = req.PcId }));
                }
                // ok mirrors whether a binding was removed; broadcasts and cloud records happen
                // only in that case.
                return Results.Text(Json(new { ok = removed, error = removed ? "" : "未找到该绑定关系" }), "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                Log?.Invoke("解绑 API 异常: " + ex.Message);
                return Results.Text(Json(new { ok = false, error = "服务器内部错误" }), "application/json; charset=utf-8");
            }
        });

        // 加班统计（含跨午夜夜间加班，按月/按人查询）
        app.MapGet("/api/attendance/overtime", (string? account, string? month) =>
        {
            // Overtime report: for each day with a clock-in, finds the latest clock-out (including
            // one after midnight) and counts minutes past the overtime start.
            try
            {
                var settings = SettingsService.Instance;
                var overtimeStart = settings.OvertimeStartTime;
                // Times become minutes since midnight, for example 18:30 gives 1110.
                var overtimeMinutes = overtimeStart.Hours * 60 + overtimeStart.Minutes;
                var workStart = settings.WorkStartTime;          // 次日凌晨下班的判定分界
                var workStartMinutes = workStart.Hours * 60 + workStart.Minutes;
                var countWeekend = settings.CountWeekendOvertime;

                // The whole computation runs under the attendance lock, so check-ins cannot change
                // the list while it is grouped and scanned.
                lock (_attendanceLock)
                {
                    var filtered = string.IsNullOrWhiteSpace(account)
                        ? _attendance
                        : _attendance.Where(x => x.Account == account);
                    // 按日期分组取记录
                    var byShiftDay = filtered.Where(x => DateTime.TryParse(x.Time, out _))
                        .GroupBy(x => x.Time.Length >= 10 ? x.Time.Substring(0, 10) : x.Time)
                        .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Time).ToList(), StringComparer.Ordinal);
                    // Days are keyed by the first ten characters of Time, the yyyy-MM-dd part, and
                    // only records whose Time parses are grouped.
                    var details = new List<(string Date, bool Weekend, string WorkEnd, int Minutes)>();
                    // Days are visited in ordinal key order, which is date order for the
                    // yyyy-MM-dd keys.
                    foreach (var day in byShiftDay.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    {
                        var d = day.Key;
                        if (!DateTime.TryParse(d, out var date)) continue;
                        // month is a plain prefix match on the day key, so a yyyy-MM value selects
                        // that month and a blank value keeps every day.
                        if (!string.IsNullOrWhiteSpace(month) && !d.StartsWith(month, StringComparison.Ordinal)) continue;
                        var recs = day.Value;
                        // Days without any clock-in record are ignored, even if they contain
                        // clock-outs.
                        if (!recs.Any(x => x.Type == "上班")) continue;
                        var isWeekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
                        // Weekend days are skipped unless weekend overtime is enabled.
                        if (isWeekend && !countWeekend) continue;

                        // 当日上班打卡最早时间 → 用于当日下班判定
                        var dayStart = recs.Where(x => x.Type == "上班")
                            .Select(x => DateTime.Parse(x.Time)).DefaultIfEmpty(DateTime.MaxValue).Min();
                        // Earliest clock-in of the day in minutes; at least one exists because of
                        // the check above.
                        var dayStartM = dayStart.Hour * 60 + dayStart.Minute;

                        // ① 当日下班 ≥ 上班 → 当日加班基准
                        int? baseMin = null;
                        // Same-day candidate: the latest clock-out at or after the first clock-in,
                        // so a clock-out before clock-in is ignored.
                        foreach (var r in recs)
                        {
                            if (r.Type != "下班") continue;
                            if (!DateTime.TryParse(r.Time, out var offTime)) continue;
                            int offMinutes = offTime.Hour * 60 + offTime.Minute;
                            if (offMinutes >= dayStartM && (baseMin == null || offMinutes > baseMin.Value))
                                baseMin = offMinutes;
                        }

                        // ② 次日工作时间起始前的下班，且其前无上班（跨午夜夜间加班）
                        var nextKey = date.AddDays(1).ToString("yyyy-MM-dd");
                        // Next-day candidate: a clock-out before the work start with no clock-in
                        // before it counts as this day's end plus 1440 minutes. Example: work
                        // start 09:00 (540), next-day clock-out at 01:30 (90) gives 1530. If the
                        // next day has a later clock-in, that clock-out falls before it and is not
                        // counted as that day's own same-day end.
                        if (byShiftDay.TryGetValue(nextKey, out var nextRecs))
                        {
                            foreach (var r in nextRecs)
                            {
                                if (r.Type != "下班") continue;
                                if (!DateTime.TryParse(r.Time, out var offTime)) continue;
                                int offMinutes = offTime.Hour * 60 + offTime.Minute;
                                // Times are compared as strings, which orders correctly for the
                                // fixed yyyy-MM-dd HH:mm:ss shape.
                                bool hasPriorOn = nextRecs.Any(x => x.Type == "上班" && string.CompareOrdinal(x.Time, r.Time) < 0);
                                if (offMinutes < workStartMinutes && !hasPriorOn)
                                {
                                    int candidate = 1440 + offMinutes;
                                    if (baseMin == null || candidate > baseMin.Value)
                                        baseMin = candidate;
                                }
                            }
                        }

                        // Only an end later than the overtime start counts. Example: start 18:30
                        // (1110) and end 20:00 (1200) give 90 minutes; an end of 1530 gives 420
                        // minutes, shown as "01:30" because the end is taken modulo 1440.
                        if (baseMin.HasValue && baseMin.Value > overtimeMinutes)
                        {
                            var otMinutes = baseMin.Value - overtimeMinutes;
                            var bm = baseMin.Value;
                            var workEndText = TimeSpan.FromMinutes(bm % 1440).ToString(@"hh\:mm");
                            details.Add((d, isWeekend, workEndText, otMinutes));
                        }
                    }
                    // Hours are minutes divided by 60, rounded to one decimal, so 90 becomes 1.5;
                    // the totals add up the listed days.
                    return Results.Json(new
                    {
                        ok = true,
                        account = account ?? "",
                        month = month ?? "",
                        overtimeStart = overtimeStart.ToString(@"hh\:mm"),
                        countWeekendOvertime = countWeekend,
                        details = details.Select(d => new { date = d.Date, isWeekend = d.Weekend, workEnd = d.WorkEnd, minutes = d.Minutes, hours = Math.Round(d.Minutes / 60.0, 1) }).ToList(),
                        validDays = details.Count,
                        totalMinutes = details.Sum(d => d.Minutes),
                        totalHours = Math.Round(details.Sum(d => d.Minutes) / 60.0, 1)
                    });
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("加班统计失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 原料规划模板列表
        app.MapGet("/api/templates", () =>
        {
            try
            {
                // Template list for clients, read through GetMaterialTemplates.
                var list = GetMaterialTemplates();
                return Results.Json(new { ok = true, templates = list });
            }
            catch (Exception ex)
            {
                Log?.Invoke("模板列表 API 异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 云端模板同步：写入数据根目录 Materials
        app.MapPost("/api/cloud/templates", async (HttpContext ctx) =>
        {
            // Cloud template push; the middleware admits it only with a valid sync signature.
            // Without a data root nothing is written, and the reply is ok with the emptyCloud
            // flag.
            try
            {
                var json = await ReadBodyAsync(ctx);
                if (string.IsNullOrWhiteSpace(json)) return Results.BadRequest(new { ok = false, error = "空数据" });
                var dataRoot = System.Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(dataRoot)) return Results.Json(new { ok = true, emptyCloud = true });
                // The same lock guards the hostinfo.json write below, so the two cloud writers
                // never run at the same time.
                lock (MaterialTemplatesLock)
                {
                    var materialsDir = System.IO.Path.Combine(dataRoot, "Materials");
                    System.IO.Directory.CreateDirectory(materialsDir);
                    var templates = new System.Collections.Generic.List<LanCollab.Desktop.Models.MaterialTemplate>();
                    using (var doc = System.Text.Json.JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        // The expected body is an object with a templates array. Any other shape
                        // parses no templates, yet the folder is still cleared below, so a body of
                        // {} leaves the folder empty.
                        if (root.TryGetProperty("templates", out var tplElem) && tplElem.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var item in tplElem.EnumerateArray())
                            {
                                try
                                {
                                    // Each item is deserialised on its own with default options
                                    // (case-sensitive names); an item that fails is skipped
                                    // without stopping the rest.
                                    var t = System.Text.Json.JsonSerializer.Deserialize<LanCollab.Desktop.Models.MaterialTemplate>(item.GetRawText());
                                    if (t != null) templates.Add(t);
                                }
                                catch { }
                            }
                        }
                    }
                    // 清除现有 JSON 后逐个写入
                    foreach (var existingFile in System.IO.Directory.GetFiles(materialsDir, "*.json"))
                    {
                        // Existing JSON files are deleted before writing, so templates missing
                        // from the push disappear; files that cannot be deleted stay.
                        try { System.IO.File.Delete(existingFile); } catch { }
                    }
                    foreach (var t in templates)
                    {
                        try
                        {
                            // An item without Id gets a new GUID and is stored as {Id}.json; an
                            // empty Title is copied from Name.
                            if (string.IsNullOrWhiteSpace(t.Id)) t.Id = System.Guid.NewGuid().ToString();
                            if (string.IsNullOrWhiteSpace(t.Title)) t.Title = t.Name;
                            var file = System.IO.Path.Combine(materialsDir, t.Id + ".json");
                            System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(t, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                        }
                        catch { }
                    }
                }
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("模板云端同步失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // Stores the pushed host info verbatim as hostinfo.json, the file /api/cloudinfo reads to
        // override its cloud settings. The body is not parsed here, so if it is not valid JSON,
        // cloudinfo's parse fails and it falls back to the configured values.
        app.MapPost("/api/cloud/hostinfo", async (HttpContext ctx) =>
        {
            try
            {
                var json = await ReadBodyAsync(ctx);
                if (string.IsNullOrWhiteSpace(json)) return Results.BadRequest(new { ok = false, error = "空数据" });
                var dataRoot = System.Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(dataRoot)) return Results.Json(new { ok = true, emptyCloud = true });
                lock (MaterialTemplatesLock)
                {
                    var hostinfoPath = System.IO.Path.Combine(dataRoot, "hostinfo.json");
                    System.IO.File.WriteAllText(hostinfoPath, json);
                }
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("主机接入信息云端同步失败: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });
        // Registers the remaining cloud sync routes on the same app before the voucher routes.
        MapCloudSyncRoutes(app);
        // 单据保存（首次保存时发送提交通知）
        app.MapPost("/api/voucher/save", async (HttpContext ctx) =>
        {
            // Voucher save by Id: replaces in place or appends, then saves the table.
            try
            {
                var req = await ReadJsonAsync<VoucherItem>(ctx);
                if (req == null || string.IsNullOrWhiteSpace(req.Id))
                    return Results.BadRequest(new { ok = false, error = "空数据" });
                OnUi(() =>
                {
                    var ds = AppDataService.Instance;
                    var existing = ds.Vouchers.FirstOrDefault(x => x.Id == req.Id);
                    // Submit notices are sent only on a voucher's first save, not on later edits.
                    bool isNew = existing == null;
                    if (existing == null)
                    {
                        ds.Vouchers.Add(req);
                    }
                    else
                    {
                        var idx = ds.Vouchers.IndexOf(existing);
                        ds.Vouchers.RemoveAt(idx);
                        ds.Vouchers.Insert(idx, req);
                    }
                    ds.SaveVouchers();
                    if (isNew)
                        NoticeService.PostSubmitNotices(ds, req);
                });
                // Vouchers, chat messages and conversations are all broadcast after a save.
                BroadcastSyncAsync(SyncJsonForTable("vouchers"));
                BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
                BroadcastSyncAsync(SyncJsonForTable("conversations"));
                RecordCloudWrite("voucher_save", "vouchers", JsonSerializer.Serialize(req));
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke($"凭证保存失败: {ex}");
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 单据审批（与 UI 同一路径 TryAdvanceVoucherApproval：身份/级别校验 + 聊天 + 自动生效 + 考勤补录）
        app.MapPost("/api/voucher/approve", async (HttpContext ctx) =>
        {
            // Approval or rejection of one voucher, decided with the logged-in identity.
            try
            {
                var body = await ReadJsonAsync<VoucherApproveRequest>(ctx);
                if (body == null || string.IsNullOrWhiteSpace(body.Id))
                    return Results.BadRequest(new { ok = false, error = "缺少单据 ID" });
                var action = body.State ?? "";
                // Only the approved and rejected state values are accepted as actions.
                if (action != "已通过" && action != "已驳回")
                    return Results.Json(new { ok = false, error = "无效的审批操作" });

                // 操作者取已验证的登录身份
                var opAccount = AuthedAccountOf(ctx) ?? "";
                // The display name is taken from the body's auditor field, falling back to the
                // logged-in account; the account itself comes only from the login.
                var opName = (body.Auditor ?? "").Trim();
                if (string.IsNullOrWhiteSpace(opName)) opName = opAccount;
                // Admin rights count only when a logged-in account exists.
                var opIsAdmin = !string.IsNullOrWhiteSpace(opAccount) && IsAuthedAdmin(ctx);

                string? error = null;
                VoucherItem? target = null;
                OnUi(() =>
                {
                    var ds = AppDataService.Instance;
                    var v = ds.Vouchers.FirstOrDefault(x => x.Id == body.Id);
                    // A missing voucher sets the error, and the handler answers ok false.
                    if (v == null) { error = "单据不存在或已被删除"; return; }
                    target = v;
                    // 非“待审核”是重复/过期操作：不再推进审批，幂等返回 Ok
                    if (!string.Equals(v.State, "待审核", StringComparison.Ordinal))
                    {
                        // 重复点击已处于同一状态：补发通知
                        if (string.Equals(v.State, action, StringComparison.Ordinal))
                            NoticeService.PostApprovalNotices(ds, v, v.State, v.ActualAuditor);
                        // A voucher no longer pending is left unchanged and the request still
                        // answers ok; when it already has the requested state, the approval
                        // notices are sent again.
                        return;
                    }
                    // When TryAdvanceVoucherApproval refuses, it supplies the error and the
                    // voucher is not saved.
                    if (!TryAdvanceVoucherApproval(ds, v, action, opAccount, opName, opIsAdmin, out error)) return;
                    ds.SaveVouchers();
                });
                if (error != null || target == null) return Results.Json(new { ok = false, error = error ?? "单据不存在或已被删除" });

                // 通过 → 若为补录类，联动考勤落库
                if (action == "已通过" && string.Equals(target.State, "已通过", StringComparison.Ordinal)
                    && string.Equals(target.Category, "Makeup", StringComparison.OrdinalIgnoreCase))
                {
                    // Attendance makeup runs only for Makeup vouchers whose state after this step
                    // is approved; a level that leaves the voucher pending does not trigger it.
                    ApplyMakeupAttendance(target);
                }

                BroadcastSyncAsync(SyncJsonForTable("vouchers"));
                BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
                BroadcastSyncAsync(SyncJsonForTable("conversations"));
                BroadcastSyncAsync(SyncJsonForTable("attendance"));
                // The cloud record carries only the approval fields and identifying fields, not
                // the full voucher.
                RecordCloudWrite("voucher_approve", "vouchers", JsonSerializer.Serialize(new
                {
                    target.Id, target.State, target.AuditLevel, target.Auditor,
                    target.ActualAuditor, target.History,
                    target.Applicant, target.Title
                }));
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                Log?.Invoke("凭证审批异常: " + ex.Message);
                return Results.Json(new { ok = false, error = ex.Message });
            }
        });

        // 会话已读（单事件）：只把指定会话的 Unread 清零
        // body 兼容：ConversationId | conversationId | Id | id
        app.MapPost("/api/conv/read", async (HttpContext ctx) =>
        {
            // Marks one conversation read; the id may arrive under any of four property names.
            string cid = "";
            try
            {
                // Names are tried in order and the first string value wins; a body that is not a
                // JSON object, or not JSON at all, throws and leaves the id empty.
                using var doc = JsonDocument.Parse(await ReadBodyAsync(ctx));
                foreach (var n in new[] { "ConversationId", "conversationId", "Id", "id" })
                {
                    if (doc.RootElement.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String)
                    { cid = p.GetString() ?? ""; break; }
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(cid))
                return Results.BadRequest(new { ok = false, error = "缺少会话 ID" });
            OnUi(() =>
            {
                var ds = AppDataService.Instance;
                // Ids are compared with ordinal equality; an unknown id changes nothing.
                var c = ds.Conversations.FirstOrDefault(x => x.Id == cid);
                if (c == null) return;
                c.Unread = "0";
                ds.SaveConversations();
            });
            // The broadcast and cloud record go out even when no conversation matched.
            BroadcastSyncAsync(SyncJsonForTable("conversations"));
            RecordCloudWrite("conv_read", "conversations", JsonSerializer.Serialize(new { conversationId = cid }));
            return Results.Json(new { ok = true });
        });

        // 账号注册
        app.MapPost("/api/auth/register", async (HttpContext ctx) =>
        {
            // Account creation: needs operator credentials in the body and account-management
            // permission.
            var body = await ReadJsonAsync<AuthRegisterRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Account) || string.IsNullOrWhiteSpace(body.Password))
            {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = "账号或密码为空" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
            // 操作者验证：须为已存在账号且凭证正确（防匿名调用）
            var auth = AuthService.Instance;
            // The operator's own password is checked here, on top of the login check in the
            // middleware.
            if (!auth.VerifyOnlyWithDetail(body.OperatorAccount ?? "", body.OperatorPassword ?? "").Ok)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = "操作者验证失败，请重新登录" });
                return Results.Text(err, "application/json; charset=utf-8");
            }
            // 账号管理权限校验
            var denyReason = CheckAccountManageAllowed(ctx, body.OperatorAccount);
            if (denyReason != null)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = denyReason });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                // Register returns false when the account already exists; name defaults to the
                // account and role to the member role.
                if (!auth.Register(body.Name ?? body.Account, body.Account, body.Password, body.Role ?? "成员"))
                {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = "账号已存在" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                Log?.Invoke($"账号已注册  {body.Account}（{body.Name ?? body.Account}）");
                // 记录云端写入（含电话/部门）
                var newUser = auth.GetUserInfo(body.Account);
                if (newUser != null)
                {
                    // The cloud record includes phone, department, salt and password hash so the
                    // account can be recreated elsewhere.
                    var secrets = UserSecretsOf(body.Account);
                    RecordCloudWrite("account_register", "accounts", JsonSerializer.Serialize(new
                    {
                        account = body.Account, name = body.Name ?? body.Account, role = body.Role ?? "成员",
                        phone = newUser.Value.Phone, dept = newUser.Value.Dept,
                        salt = secrets.salt, passwordHash = secrets.pwdHash
                    }));
                }
                var resp = new RemoteAuthResponse { Ok = true };
                return Results.Text(Json(resp), "application/json; charset=utf-8");
            });

        // 账号修改
        app.MapPost("/api/auth/update", async (HttpContext ctx) =>
        {
            // Account edit: optional rename, new password and role, applied in that order.
            var body = await ReadJsonAsync<AuthUpdateRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Account))
            {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = "参数错误" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
            // 操作者验证（防匿名改账号/提权）
            var auth = AuthService.Instance;
            if (!auth.VerifyOnlyWithDetail(body.OperatorAccount ?? "", body.OperatorPassword ?? "").Ok)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = "操作者验证失败，请重新登录" });
                return Results.Text(err, "application/json; charset=utf-8");
            }
            var denyReason = CheckAccountManageAllowed(ctx, body.OperatorAccount);
            if (denyReason != null)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = denyReason });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                // After a rename, the password and role changes target the new account name.
                string accountToUpdate = body.Account;
                // 账号改名（管理员修改他人账号）
                if (!string.IsNullOrWhiteSpace(body.NewAccount)
                    && !string.Equals(accountToUpdate, body.NewAccount, StringComparison.OrdinalIgnoreCase))
                {
                    // Renaming to an existing account is refused before anything changes.
                    if (auth.AccountExists(body.NewAccount))
                    {
                        string error = Json(new RemoteAuthResponse { Ok = false, Error = "新账号已存在" });
                        return Results.Text(error, "application/json; charset=utf-8");
                    }
                    if (!auth.UpdateAccount(accountToUpdate, body.NewAccount))
                    {
                        string error = Json(new RemoteAuthResponse { Ok = false, Error = "账号不存在" });
                        return Results.Text(error, "application/json; charset=utf-8");
                    }
                    accountToUpdate = body.NewAccount;
                }
                // 改密码（管理员可修改他人密码，无需旧密码）
                if (!string.IsNullOrWhiteSpace(body.NewPassword))
                {
                    // HashPasswordStrong returns the hash and salt; no old password is needed on
                    // this path.
                    var (hash, salt) = AuthService.HashPasswordStrong(body.NewPassword);
                    auth.UpdatePassword(accountToUpdate, hash, salt);
                }
                // 改角色
                if (!string.IsNullOrWhiteSpace(body.Role))
                {
                    auth.UpdateRole(accountToUpdate, body.Role);
                }
                var updatedUsr = auth.GetUserInfo(accountToUpdate);
                var updatedSecrets = UserSecretsOf(accountToUpdate);
                // account holds the name before the change, and newAccount is set only when a real
                // rename happened; role falls back to the stored role when none was sent.
                RecordCloudWrite("account_update", "accounts", JsonSerializer.Serialize(new
                {
                    account = body.Account,
                    newAccount = (!string.IsNullOrWhiteSpace(body.NewAccount) && !string.Equals(body.Account, body.NewAccount, StringComparison.OrdinalIgnoreCase)) ? body.NewAccount : null,
                    role = body.Role != null ? body.Role : updatedUsr?.Role,
                    phone = updatedUsr?.Phone,
                    dept = updatedUsr?.Dept,
                    salt = updatedSecrets.salt, passwordHash = updatedSecrets.pwdHash
                }));
                Log?.Invoke("账号已更新  " + accountToUpdate);
                string okResp = Json(new RemoteAuthResponse { Ok = true });
                return Results.Text(okResp, "application/json; charset=utf-8");
            });

        // 账号删除
        app.MapPost("/api/auth/delete", async (HttpContext ctx) =>
        {
            // Account deletion, behind the same operator and permission checks as create and edit.
            var body = await ReadJsonAsync<AuthDeleteRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Account))
            {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = "参数错误" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
            // 操作者验证（防匿名删号）
            var auth = AuthService.Instance;
            if (!auth.VerifyOnlyWithDetail(body.OperatorAccount ?? "", body.OperatorPassword ?? "").Ok)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = "操作者验证失败，请重新登录" });
                return Results.Text(err, "application/json; charset=utf-8");
            }
            var denyReason = CheckAccountManageAllowed(ctx, body.OperatorAccount);
            if (denyReason != null)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = denyReason });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                // Only a successful delete is recorded for the cloud; the reply's Ok mirrors the
                // result.
                bool ok = auth.DeleteUser(body.Account);
                if (ok)
                {
                    RecordCloudWrite("account_delete", "accounts", JsonSerializer.Serialize(new
                    {
                        account = body.Account
                    }));
                }
                Log?.Invoke($"账号已删除  {body.Account}（{ok}）");
                string resp = Json(new RemoteAuthResponse { Ok = ok });
                return Results.Text(resp, "application/json; charset=utf-8");
            });

        // 修改密码
        app.MapPost("/api/auth/change-password", async (HttpContext ctx) =>
        {
            // Self-service password change: the old password must verify for the same account; no
            // operator check applies.
            var body = await ReadJsonAsync<AuthChangePasswordRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Account) || string.IsNullOrWhiteSpace(body.NewPassword))
            {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = "参数错误" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                var auth = AuthService.Instance;
                var vPwd = auth.VerifyOnlyWithDetail(body.Account, body.OldPassword ?? "");
                if (!vPwd.Ok)
                {
                    string err = Json(new RemoteAuthResponse { Ok = false, Error = vPwd.Error ?? "原密码错误" });
                    return Results.Text(err, "application/json; charset=utf-8");
                }
                var (hash, salt) = AuthService.HashPasswordStrong(body.NewPassword);
                auth.UpdatePassword(body.Account, hash, salt);
                // The new salt and hash are mirrored to the cloud.
                RecordCloudWrite("account_password", "accounts", JsonSerializer.Serialize(new { account = body.Account, salt, passwordHash = hash }));
                Log?.Invoke("密码已修改  " + body.Account);
                string resp = Json(new RemoteAuthResponse { Ok = true });
                return Results.Text(resp, "application/json; charset=utf-8");
            });

        // 提供用户头像图片文件（客户端通过 URL 加载，不经过 JSON）
        app.MapGet("/api/avatar/{*file}", (string file) =>
        {
            // Names containing ".." are refused; the catch-all segment may include slashes, and
            // AvatarFilePath maps it to a file or null.
            if (string.IsNullOrWhiteSpace(file) || file.Contains("..")) return Results.BadRequest(new { ok = false, error = "非法文件名" });
            var path = AvatarFilePath(file);
            if (path == null || !File.Exists(path)) return Results.NotFound(new { ok = false, error = "头像不存在" });
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // The content type follows the extension; unknown extensions are served as
            // octet-stream.
            var type = ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                _ => "application/octet-stream"
            };
            return Results.File(path, type);
        });

        // 头像上传：客户端手动选择图片上传到主机，保存为 custom_{account}_{时间戳}.{ext}
        // 时间戳保证每次上传文件名唯一，避免 WebView2/浏览器按 URL 缓存旧图
        app.MapPost("/api/avatar/upload", async (HttpContext ctx) =>
        {
            // Avatar upload from a multipart form; a body that cannot be read as a form is
            // refused.
            IFormCollection form;
            try { form = await ctx.Request.ReadFormAsync(); }
            catch { return Results.Json(new { ok = false, error = "无效的表单数据" }); }

            string account = form["account"].ToString().Trim();
            string operatorAccount = form["operatorAccount"].ToString().Trim();
            string operatorPassword = form["operatorPassword"].ToString();
            if (string.IsNullOrWhiteSpace(account))
                return Results.Json(new { ok = false, error = "缺少账号" });

            // 操作者身份：优先取中间件已验证的登录身份；没有则回退 u/p 校验（兼容旧客户端）
            var auth = AuthService.Instance;
            // The operator is the logged-in account when there is one; otherwise the form's
            // operator account and password must verify.
            string? authedAccount = AuthedAccountOf(ctx);
            string opName; bool same; bool isAdmin;
            if (!string.IsNullOrWhiteSpace(authedAccount))
            {
                opName = authedAccount;
                same = string.Equals(authedAccount, account, StringComparison.OrdinalIgnoreCase);
                var u = auth.GetUserInfo(authedAccount);
                // Admin is granted when either the auth record or the people record gives the
                // admin role.
                isAdmin = string.Equals(u?.Role, "管理员", StringComparison.OrdinalIgnoreCase);
                if (!isAdmin)
                {
                    try
                    {
                        var opPerson = AppDataService.Instance.People.FirstOrDefault(x => string.Equals(x.Account, authedAccount, StringComparison.OrdinalIgnoreCase));
                        isAdmin = opPerson != null && string.Equals(opPerson.Role, "管理员", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                }
            }
            else
            {
                if (!auth.VerifyOnlyWithDetail(operatorAccount, operatorPassword).Ok)
                    return Results.Json(new { ok = false, error = "身份验证失败，请重新登录" });
                opName = operatorAccount;
                same = string.Equals(operatorAccount, account, StringComparison.OrdinalIgnoreCase);
                var userInfo = auth.GetUserInfo(operatorAccount);
                isAdmin = string.Equals(userInfo?.Role, "管理员", StringComparison.OrdinalIgnoreCase);
            }
            // Only the account owner or an admin may change an avatar.
            if (!same && !isAdmin)
                return Results.Json(new { ok = false, error = "仅本人或管理员可修改头像" });

            // Only the first uploaded file is used; a missing or empty file is refused.
            var file = form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
                return Results.Json(new { ok = false, error = "未选择图片" });
            // 5 MB here is 5,242,880 bytes.
            if (file.Length > 5 * 1024 * 1024)
                return Results.Json(new { ok = false, error = "图片不能超过 5MB" });

            string ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            // Other extensions, including .gif, are saved under a .png name with the bytes
            // unchanged.
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".webp")) ext = ".png";

            // custom_{account}_{时间戳}.{ext} 保证唯一，避免浏览器/WebView2 按 URL 缓存旧图
            string avatarFile = $"custom_{account}_{DateTime.Now:yyyyMMddHHmmss}{ext}";
            // The name has one-second resolution, so two uploads for one account within the same
            // second share a name and the second overwrites the first.
            try
            {
                var dir = AvatarDir();
                Directory.CreateDirectory(dir);
                var target = Path.Combine(dir, avatarFile);
                // File.Create truncates an existing file of the same name.
                await using var fs = File.Create(target);
                await file.CopyToAsync(fs);
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = "保存头像失败: " + ex.Message });
            }

            // 更新人员记录的 Avatar 字段
            PersonItem? person = null;
            // Without a matching person the file stays on disk, but no record is updated and no
            // cloud record is queued; the broadcast below still goes out.
            OnUi(() => { person = AppDataService.Instance.People.FirstOrDefault(p => string.Equals(p.Account, account, StringComparison.OrdinalIgnoreCase)); });
            if (person != null)
            {
                // The Avatar field is set and people saved in a second OnUi call; older custom
                // files of this account are then removed, and cleanup errors are ignored.
                OnUi(() => { person!.Avatar = avatarFile; AppDataService.Instance.SavePeople(); });
                // 同账号换新文件名后，清除本账号旧 custom_* 文件
                try { CleanupCustomAvatars(account, avatarFile); } catch { }
                RecordCloudWrite("avatar_upload", "people", JsonSerializer.Serialize(new { account, avatar = avatarFile }));
            }
            Log?.Invoke($"头像已更新  {account}（操作者 {opName}）→ {avatarFile}");

            // 广播变更通知所有客户端
            BroadcastSyncAsync(SyncJsonForTable("people"));

            return Results.Json(new { ok = true, avatar = avatarFile });
        });

        // 读取共享磁盘配置（向客户端返回真实的磁盘信息）
        app.MapGet("/api/config/share", () =>
        {
            // Returns the share settings plus the host's own drive roots, so clients can offer
            // real host paths.
            try
            {
                var settings = SettingsService.Instance;
                return Results.Json(new LanCollab.Desktop.Services.RemoteShareSettingsResponse
                {
                    Ok = true,
                    SharedDisks = settings.SharedDisks.ToList(),
                    DiskConfigs = settings.DiskConfigs,
                    // 数据存储路径（三类），供客户端回填共享配置页
                    ChatStorePath = settings.ChatStorePath ?? "",
                    ApprovalStorePath = settings.ApprovalStorePath ?? "",
                    OtherDataPath = settings.OtherDataPath ?? "",
                    HostPaths = GetHostDriveRoots()  // 附带 Host 真实盘符
                });
            }
            catch (Exception ex)
            {
                Log?.Invoke("读取共享配置失败: " + ex.Message);
                return Results.Json(new LanCollab.Desktop.Services.RemoteShareSettingsResponse { Ok = false, Error = ex.Message });
            }
        });

        // 更新共享磁盘配置（管理员操作）
        app.MapPost("/api/config/share", async (HttpContext ctx) =>
        {
            // Share configuration update, limited to operators whose auth role is admin.
            var body = await ReadJsonAsync<ShareConfigRequest>(ctx);
            if (body == null) return Results.BadRequest(new { ok = false, error = "参数错误" });
            // 操作者验证 + 权限（防匿名改磁盘/共享配置）
            var auth = AuthService.Instance;
            if (!auth.VerifyOnlyWithDetail(body.OperatorAccount ?? "", body.OperatorPassword ?? "").Ok)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = "操作者验证失败，请重新登录" });
                return Results.Text(err, "application/json; charset=utf-8");
            }

            var settings = SettingsService.Instance;
            var opUserInfo = auth.GetUserInfo(body.OperatorAccount ?? "");
            // Only the auth service role counts here, not the people record used by the avatar
            // route.
            bool isSysAdmin = string.Equals(opUserInfo?.Role, "管理员", StringComparison.OrdinalIgnoreCase);
            if (!isSysAdmin)
            {
                string err = Json(new RemoteAuthResponse { Ok = false, Error = "仅系统管理员可修改共享配置" });
                return Results.Text(err, "application/json; charset=utf-8");
            }

            // The disk list is replaced entirely: null becomes empty, blanks are removed and
            // duplicates are dropped case-insensitively, so D:\\a and d:\\A keep only the first.
            settings.SharedDisks = (body.SharedDisks ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Disk configs change only when sent, and are then pruned by PruneDiskConfigs.
            if (body.DiskConfigs != null)
            {
                settings.DiskConfigs = body.DiskConfigs;
                settings.PruneDiskConfigs();
            }
            // 数据存储路径（三类）：未提供则为空
            settings.ChatStorePath = body.ChatStorePath ?? "";
            // The storage paths are always overwritten, and a missing value clears the path.
            settings.ApprovalStorePath = body.ApprovalStorePath ?? "";
            settings.OtherDataPath = body.OtherDataPath ?? "";
            settings.Save();

            // The host's share roots change only when a list was sent; a null list empties the
            // saved setting but leaves the running roots as they were.
            if (body.SharedDisks != null)
            {
                // 更新主机的 ShareRoots（防路径穿越的白名单）
                UpdateShareRoots(body.SharedDisks);
            }

            Log?.Invoke($"共享配置已更新（{settings.SharedDisks.Count} 个共享磁盘）");

            // 推送变更：客户端经 /ws/sync 收到通知后重新拉取
            BroadcastSyncAsync(SyncJson("config-changed", "share", null));
            // Local listeners are told of the change, and any exception they throw is ignored.
            try { ShareConfigChanged?.Invoke(); } catch { }

            return Results.Json(new { ok = true });
        });

        // 测试路径（自动创建目录后测试可写性）
        app.MapPost("/api/config/test-path", async (HttpContext ctx) =>
        {
            // Creates the directory if needed, then writes and deletes a uniquely named temp file
            // there; any exception is returned as PathOk false with its message.
            var body = await ReadJsonAsync<PathTestRequest>(ctx);
            if (body == null || string.IsNullOrWhiteSpace(body.Path))
                return Results.BadRequest(new LanCollab.Desktop.Services.RemoteShareSettingsResponse { Ok = false, Error = "参数错误" });
            try
            {
                Directory.CreateDirectory(body.Path);
                var testFile = Path.Combine(body.Path, $".write_test_{Guid.NewGuid():N}.tmp");
                System.IO.File.WriteAllText(testFile, "ok");
                System.IO.File.Delete(testFile);
                return Results.Json(new LanCollab.Desktop.Services.RemoteShareSettingsResponse { Ok = true, PathOk = true });
            }
            catch (Exception ex)
            {
                return Results.Json(new LanCollab.Desktop.Services.RemoteShareSettingsResponse { Ok = false, PathOk = false, Error = ex.Message });
            }
        });

        // Browses folders on the host's own file system for the path given.
        app.MapGet("/api/browse", (string? path) =>
        {
            return BrowseHostPath(path);
        });

        // WebSocket：白板实时协同（房间级广播）
        app.Map("/ws/whiteboard", HandleWhiteboardWs);

        // WebSocket：数据精准推送（客户端订阅，主机在数据变化时广播变更事件）
        app.Map("/ws/sync", HandleSyncWs);

        // WebSocket：会议通话信令
        app.Map("/ws/meeting", MeetingSignalingAsync);

        // The app is kept in a field so other parts of the class can reach the running host.
        _app = app;
        // StartAsync runs on a thread-pool thread while the caller waits, so its awaits do not
        // need the calling thread's synchronization context while that thread is blocked.
        Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult();
        // If startup throws, for example because the port is taken, the exception reaches the
        // caller and IsRunning stays false.
        IsRunning = true;
        // The discovery responder announces the machine name and port so LAN clients can find the
        // host.
        _discovery = Discovery.StartResponder(Environment.MachineName, Port);
        Log?.Invoke($"服务已启动  http://0.0.0.0:{port}");
        Log?.Invoke($"共享磁盘  {ShareRoots.Count} 个");
        foreach (var p in ShareRoots) Log?.Invoke("  - " + p);
        // Logs one URL per local IPv4 address, the addresses clients on other machines would use.
        foreach (var ip in Discovery.GetLocalIPv4())
            Log?.Invoke($"本机地址  http://{ip}:{port}");
    }
}
