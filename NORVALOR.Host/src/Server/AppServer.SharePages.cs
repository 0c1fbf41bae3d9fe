/*
 * Maps virtual paths onto the configured share roots and checks per-disk passwords. It builds the
 * browser share pages for signed links and for short `/s/{code}` links. Short share codes live in
 * an in-memory store that is loaded lazily from a JSON file and written back after each change. It
 * also decides which requests skip the license check, and applies table data synced from a remote
 * peer into the local data collections, merging meetings and conversations instead of copying them
 * blindly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using LanCollab.Desktop.Services;
using LanCollab.Desktop.Models;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using NORVALOR.Shared;

namespace NORVALOR.Host.Server
{
    public partial class AppServer
    {
        // 统一校验共享磁盘密码
        private string? CheckDiskAccess(HttpContext ctx, string path)
        {
            // Returns null when access is allowed and a user-facing error message otherwise. The
            // candidate password comes only from the `pwd` query parameter.
            string pwd = ctx.Request.Query["pwd"].ToString();
            // SplitPath returns index 0 for anything it cannot map, so this range check only fails
            // when no share roots are configured: 0 >= 0.
            var (r, _) = SplitPath(path ?? "");
            if (r < 0 || r >= ShareRoots.Count) return "非法路径";
            var diskCfg = LanCollab.Desktop.Services.SettingsService.Instance.GetDiskConfig(ShareRoots[r]);
            // A root with no disk config, or with an empty hash, is open and needs no password.
            // A PBKDF2 hash and an older SHA-256 hex hash both verify; the hex comparison ignores case.
            if (diskCfg == null) return null; // 无配置的根不设限
            if (string.IsNullOrEmpty(diskCfg.PasswordHash)) return null;
            if (string.IsNullOrEmpty(pwd))
                return "该共享磁盘已设置访问密码，请输入密码";
            if (!AuthService.VerifyStoredPassword(pwd, diskCfg.PasswordHash, diskCfg.Salt))
                return "访问密码错误";
            return null;
        }

        // virtRel 形如 "<根索引>/<相对子路径>"，解析出 (根索引, 该根内相对路径)
        private (int root, string rel) SplitPath(string rel)
        {
            // Normalizes separators and drops leading slashes, e.g. `\1\docs\a.txt` becomes
            // `1/docs/a.txt`.
            rel = (rel ?? "").Replace('\\', '/').TrimStart('/');
            // With one root there is no index prefix, so the whole string is relative to root 0. A
            // leading "0/" is then treated as a folder named 0.
            if (ShareRoots.Count <= 1) return (0, rel);
            int slash = rel.IndexOf('/');
            string head = slash >= 0 ? rel.Substring(0, slash) : rel;
            // With three roots, `2/docs/a.txt` gives (2, "docs/a.txt") and `2` gives (2, ""). Both
            // `5/x` and `docs/a` fall back to (0, the whole string).
            if (int.TryParse(head, out int ri) && ri >= 0 && ri < ShareRoots.Count)
                return (ri, slash >= 0 ? rel.Substring(slash + 1) : "");
            return (0, rel);
        }

        // [路径解析] 带安全校验：虚拟路径 → 物理路径（聚合视图下相对路径前缀为根索引）
        public string ResolvePath(string rel)
        {
            // Uses the same prefix rules as SplitPath, so paths produced by Rel round-trip through
            // here.
            var (ri, inner) = SplitPath(rel);
            if (ri < 0 || ri >= ShareRoots.Count) throw new Microsoft.AspNetCore.Http.BadHttpRequestException($"非法根索引 {ri}/{ShareRoots.Count}");
            string root = Path.GetFullPath(ShareRoots[ri]);
            // GetFullPath collapses `..` segments, and Path.Combine returns `inner` unchanged when
            // it is rooted. Both kinds of escape are caught by the containment check below.
            string path = string.IsNullOrEmpty(inner) ? root : Path.GetFullPath(Path.Combine(root, inner));
            // Adding a separator to both sides stops `D:\Share2\x` from passing as inside
            // `D:\Share`; the comparison ignores case.
            string rootWithSep = EnsureTrailingSeparator(root);
            if (!EnsureTrailingSeparator(path).StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new Microsoft.AspNetCore.Http.BadHttpRequestException("非法路径");
            return path;
        }

        // [路径解析] 物理路径 → 虚拟路径（相对于其所属根，下载/链接必须用物理路径换算）
        private string Rel(string full)
        {
            // Converts a physical path back into the virtual form that SplitPath parses. It
            // prefixes the root index only when several roots exist.
            string p = Path.GetFullPath(full);
            for (int i = 0; i < ShareRoots.Count; i++)
            {
                // Roots are tried in order, so if one root lies inside another, the earlier index
                // wins.
                string root = EnsureTrailingSeparator(Path.GetFullPath(ShareRoots[i]));
                if (p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // With roots `D:\A` and `E:\B`, the path `E:\B\x\y.txt` yields `1/x\y.txt`.
                    // Any remaining backslashes are normalized later by SplitPath. The rest is
                    // empty only when the path equals the root including its separator.
                    string rest = p.Length > root.Length ? p.Substring(root.Length).TrimStart('\\', '/') : "";
                    return ShareRoots.Count == 1 ? rest : $"{i}/{rest}";
                }
            }
            throw new Microsoft.AspNetCore.Http.BadHttpRequestException("路径超出共享范围");
        }

        /// <summary>
        /// Returns an empty or null input unchanged. A path ending in either separator is kept as
        /// it is; otherwise the platform separator is appended.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path[path.Length - 1] == Path.DirectorySeparatorChar || path[path.Length - 1] == Path.AltDirectorySeparatorChar) return path;
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Builds a label for a share root. It prefers the configured disk name, then the volume
        /// label with its drive ("Data (D:)"), then the last folder name, and finally the root
        /// string without trailing separators.
        /// </summary>
        private static string GetRootDisplayName(string root)
        {
            // 优先返回手动配置的磁盘自定义名称
            var disk = LanCollab.Desktop.Services.SettingsService.Instance.GetDiskConfig(root);
            if (disk != null && !string.IsNullOrWhiteSpace(disk.Name))
                return disk.Name;

            try
            {
                string driveRoot = System.IO.Path.GetPathRoot(root) ?? root;
                if (!string.IsNullOrEmpty(driveRoot) && driveRoot.Length >= 2)
                {
                    // DriveInfo gets only the first character, the drive letter. For paths without
                    // a drive letter, such as UNC roots, it throws and the catch moves on to the
                    // folder-name fallback.
                    var info = new System.IO.DriveInfo(driveRoot.Substring(0, 1));
                    if (!string.IsNullOrWhiteSpace(info.VolumeLabel))
                        return info.VolumeLabel + " (" + info.Name.TrimEnd('\\') + ")";
                }
            }
            catch { }
            string leaf = System.IO.Path.GetFileName(root.TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(leaf)) return leaf;
            return root.TrimEnd('\\', '/');
        }

        // ---------- [公开链接分享] 链接卡片展示 ----------

        // 判断是否应以 HTML 页面形式返回分享结果（排除带 raw 参数的请求）
        private static bool IsBrowserSharePageRequest(HttpContext ctx)
        {
            // `raw=1` forces the file response. The download URLs built below always add it, so
            // the page's button fetches the file instead of coming back to this page.
            if (string.Equals(ctx.Request.Query["raw"].ToString(), "1", StringComparison.OrdinalIgnoreCase)) return false;
            string accept = ctx.Request.Headers["Accept"].ToString();
            // Only requests whose Accept header names text/html, typically a browser navigation,
            // get the HTML card.
            return accept.Contains("text/html", StringComparison.OrdinalIgnoreCase);
        }

        // 构建临时签名链接的分享页
        private IResult SharePageResult(HttpContext ctx, string path, string action)
        {
            try
            {
                var query = new StringBuilder();
                // Joins escaped key=value pairs with `&`, putting no separator before the first.
                // For example, path `1/a b.txt` becomes `path=1%2Fa%20b.txt`.
                Action<string, string> add = (k, v) => { if (query.Length > 0) query.Append('&'); query.Append(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(v)); };
                add("path", path);
                var requestQuery = ctx.Request.Query;
                // Carries the signature parameters over into the download URL, so the zip and
                // download endpoints receive the same v/exp/sig/pwd values that authorized this
                // page. Only the first value of each is used.
                foreach (var key in new[] { "v", "exp", "sig", "pwd" })
                {
                    if (requestQuery.TryGetValue(key, out var values) && values.Count > 0) add(key, values[0]);
                }
                add("raw", "1");
                bool isFolder;
                // If the path cannot be resolved, the requested action decides the endpoint: "zip"
                // means folder. BuildSharePage then resolves the path again and shows its own
                // error page.
                try { isFolder = Directory.Exists(ResolvePath(path)); }
                catch { isFolder = string.Equals(action, "zip", StringComparison.OrdinalIgnoreCase); }
                string url = (isFolder ? "/api/files/zip" : "/api/files/download") + "?" + query;
                // The `v` and `exp` query values are passed as the visibility and the expiry
                // string in Unix seconds.
                return BuildSharePage(path, url,
                    requestQuery["v"].ToString(),
                    requestQuery["exp"].ToString());
            }
            catch { return ShareHtml(ShareErrorPage("链接无效", "分享的文件不存在或路径不正确，请联系分享者确认。")); }
        }

        // 构建公开短链（/s/{code}）的分享页：下载走 /s/{code}?dl=1 极简链接
        private IResult ShareCodePageResult(HttpContext ctx, string code, string path, string visibility, long expireAt)
        {
            try
            {
                // The short link itself serves the download when `dl=1` is set. A password from
                // the page URL is appended so the download request carries it as well.
                string url = "/s/" + Uri.EscapeDataString(code) + "?dl=1";
                string pwd = ctx.Request.Query["pwd"].ToString();
                if (!string.IsNullOrEmpty(pwd)) url += "&pwd=" + Uri.EscapeDataString(pwd);
                // An expireAt of 0 means the link never expires. It becomes an empty string, which
                // keeps the default tip in BuildSharePage.
                return BuildSharePage(path, url, visibility, expireAt > 0 ? expireAt.ToString() : "", code);
            }
            catch { return ShareHtml(ShareErrorPage("链接无效", "分享的文件不存在或路径不正确，请联系分享者确认。")); }
        }

        // 构建分享页并以 HTML 输出
        private IResult BuildSharePage(string path, string downloadUrl, string visibility, string expireStr, string shortCode = "")
        {
            try
            {
                // Any exception from here on, including an out-of-share path, ends in the generic
                // "link invalid" page in the outer catch.
                string full = ResolvePath(path); // 解析失败由下方 catch 显示错误页
                bool isDir = Directory.Exists(full);
                if (!isDir && !File.Exists(full))
                    return ShareHtml(ShareErrorPage("文件不存在", "该分享文件已被删除或链接已失效，请联系分享者确认。"));

                // For a folder, trailing separators are trimmed so GetFileName returns the leaf
                // name. If that is still empty, as for a drive root, the virtual path is shown
                // instead.
                string fileName = isDir
                    ? Path.GetFileName(full.TrimEnd('\\', '/'))
                    : Path.GetFileName(full);
                if (string.IsNullOrEmpty(fileName)) fileName = path;

                long fileSize = 0, itemCount = 0;
                if (isDir)
                {
                    // Counts only the direct children of the folder, not the whole tree. Failures
                    // to read the size or the count leave 0 and the page still renders.
                    try { itemCount = Directory.EnumerateFileSystemEntries(full).LongCount(); }
                    catch { }
                }
                else
                {
                    try { fileSize = new FileInfo(full).Length; } catch { }
                }

                bool isCompany = string.Equals(visibility, "company", StringComparison.OrdinalIgnoreCase);
                string tip = isCompany
                    ? "该链接仅限公司内部访问，下载时可能需要登录企业账号验证。"
                    : "点击按钮后浏览器将直接保存文件。";
                // The expiry is in Unix seconds and is shown in server local time. For example,
                // 1700000000 is formatted as "yyyy-MM-dd HH:mm". If it is missing, not a number or
                // 0, the tip without a date is kept.
                if (long.TryParse(expireStr, out long expireUnix) && expireUnix > 0)
                {
                    try {
                        var local = DateTimeOffset.FromUnixTimeSeconds(expireUnix);
                        local = local.ToLocalTime();
                        string exp = local.ToString("yyyy-MM-dd HH:mm");
                        tip = isCompany
                            ? "链接将在 " + exp + " 过期，登录验证后即可下载。"
                            : "链接将在 " + exp + " 过期，请尽快下载。";
                    } catch { }
                }

                // 把「提示」和「断点续传说明」融合在一个提示区里
                // 文件夹：流式 ZIP 打包下载
                string zipTip = isDir
                    ? "文件夹将打包成 zip 流式下载，当前不支持断点续传，请一次性下载完成，不要中途刷新或关闭页面。文件较多或较大时打包与传输需要一定时间，请耐心等待进度条出现并走完。"
                    : "当前下载不支持断点续传，请一次性下载完成，不要中途刷新或关闭页面。";
                // The tip is inserted into the template without encoding because it carries
                // `<br/>` markup. It is built only from fixed text and the formatted date.
                tip += "<br/><br/>" + zipTip;

                string sizeStr = isDir
                    ? $"{itemCount} 个子项，打包下载"
                    : ShareFmtSize(fileSize);

                // The kind is "folder" or the lower-cased extension with its dot, which is the key
                // ShareFileIcon switches on.
                string kind = isDir
                    ? "folder"
                    : (Path.GetExtension(fileName) ?? "").ToLowerInvariant();

                // Falls back to the default product name when there is no configuration or the
                // company name is blank.
                string companyName = string.IsNullOrWhiteSpace(NORVALOR.Host.Services.ConfigService.Current?.CompanyName) ? "企点协同" : NORVALOR.Host.Services.ConfigService.Current.CompanyName.Trim();
                string deepArea = "";

                // Replaces every occurrence of each `{{…}}` token in SharePageTemplate. An empty
                // deepArea simply removes the DEEP_AREA placeholder.
                string html = SharePageTemplate
                    .Replace("{{TITLE}}", ShareHtmlEncode(fileName))
                    .Replace("{{EMOJI}}", ShareFileIcon(kind))
                    .Replace("{{NAME}}", ShareHtmlEncode(fileName))
                    .Replace("{{KIND}}", isDir ? "文件夹" : "文件")
                    .Replace("{{SIZE}}", ShareHtmlEncode(sizeStr))
                    .Replace("{{TIP}}", tip)
                    .Replace("{{COMPANY}}", ShareHtmlEncode(companyName))
                    .Replace("{{URL}}", downloadUrl)
                    .Replace("{{DEEP_AREA}}", deepArea);

                return ShareHtml(html);
            }
            catch
            {
                return ShareHtml(ShareErrorPage("链接无效", "分享的文件不存在或路径不正确，请联系分享者确认。"));
            }
        }

        // ---------- 分享页辅助方法 ----------

        private static IResult ShareHtml(string html)
            => Results.Text(html, "text/html; charset=utf-8");

        /// <summary>
        /// Null and empty both become "", so a null never reaches the template Replace calls.
        /// </summary>
        private static string ShareHtmlEncode(string s)
            => string.IsNullOrEmpty(s) ? "" : WebUtility.HtmlEncode(s);

        /// <summary>
        /// Uses 1024-based steps. For example, 512 gives "512 B", 1536 gives "1.5 KB" and 5,242,880
        /// gives "5.00 MB". The decimal formatting follows the current culture.
        /// </summary>
        private static string ShareFmtSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024.0 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024.0 * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.00") + " MB";
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
        }

        // 根据文件类型返回图标 SVG 片段（用于 {{EMOJI}}）
        private static string ShareFileIcon(string kind)
        {
            // Extensions that are not listed, and files without an extension, get the document
            // icon.
            if (kind == "folder")
                return FolderIconSvg;
            switch (kind)
            {
                case ".png": case ".jpg": case ".jpeg": case ".gif": case ".bmp": case ".webp": case ".svg":
                    return ImageIconSvg;
                case ".mp4": case ".avi": case ".mkv": case ".mov": case ".wmv": case ".flv":
                    return VideoIconSvg;
                case ".doc": case ".docx": case ".txt": case ".md": case ".log": case ".pdf":
                    return DocumentIconSvg;
                case ".xls": case ".xlsx": case ".csv": case ".xlsm":
                    return SpreadsheetIconSvg;
                case ".ppt": case ".pptx":
                    return PresentationIconSvg;
                case ".mp3": case ".wav": case ".flac": case ".aac": case ".ogg": case ".m4a":
                    return AudioIconSvg;
                case ".zip": case ".rar": case ".7z": case ".tar": case ".gz": case ".bz2":
                    return ArchiveIconSvg;
                case ".exe": case ".msi":
                    return ExecutableIconSvg;
                case ".iso": case ".img":
                    return DiscIconSvg;
                default:
                    return DocumentIconSvg;
            }
        }

        // 错误提示页
        private static string ShareErrorPage(string title, string message)
        {
            // Uses `[[…]]` placeholders, unlike the `{{…}}` of the share template. Title and
            // message are HTML-encoded before they are inserted.
            return ("<!DOCTYPE html>\r\n" +
"<html lang=\"zh-CN\">\r\n" +
"<head>\r\n" +
"<meta charset=\"utf-8\"/>\r\n" +
"<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"/>\r\n" +
"<title>[[TITLE]] - 企点协同</title>\r\n" +
"<style>\r\n" +
"  * { margin:0; padding:0; box-sizing:border-box; }\r\n" +
"  body { font-family:\"Segoe UI\",\"Microsoft YaHei\",sans-serif; background:#f0f4fa; min-height:100vh;\r\n" +
"         display:flex; align-items:center; justify-content:center; padding:16px; }\r\n" +
"  .card { background:#fff; border-radius:16px; box-shadow:0 10px 30px rgba(31,45,80,.12); padding:40px 32px;\r\n" +
"          max-width:420px; width:100%; text-align:center; }\r\n" +
"  .ico { font-size:52px; line-height:1; margin-bottom:16px; }\r\n" +
"  .title { font-size:20px; font-weight:600; color:#1f2d50; margin-bottom:10px; }\r\n" +
"  .msg { font-size:14px; color:#6b7a99; line-height:1.6; }\r\n" +
"</style>\r\n" +
"</head>\r\n" +
"<body>\r\n" +
"  <div class=\"card\">\r\n" +
"    <div class=\"ico\">⚠️</div>\r\n" +
"    <div class=\"title\">[[TITLE]]</div>\r\n" +
"    <div class=\"msg\">[[MESSAGE]]</div>\r\n" +
"  </div>\r\n" +
"</body>\r\n" +
"</html>")
                .Replace("[[TITLE]]", ShareHtmlEncode(title))
                .Replace("[[MESSAGE]]", ShareHtmlEncode(message));
        }

        // ---------- [局域网共享网盘] 分享链接 ----------

        private static string ShareLinksFilePath()
        {
            // The data directory comes first from the NORVALOR_DATA_ROOT environment variable,
            // then from the configured DataRoot, then from `NORVALOR_Data` under My Documents. It
            // is worked out on every call, and any exception sends the file to the temp folder
            // instead.
            try
            {
                string dataRoot = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT") ?? "";
                if (string.IsNullOrWhiteSpace(dataRoot)) dataRoot = NORVALOR.Host.Services.ConfigService.Current?.DataRoot ?? "";
                if (string.IsNullOrWhiteSpace(dataRoot))
                    dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Data");
                return Path.Combine(dataRoot, "share_links.json");
            }
            catch { return Path.Combine(Path.GetTempPath(), "norvalor_share_links.json"); }
        }

        // [持久化] 进程启动后首次访问时，从 share_links.json 恢复分享链接
        private static void EnsureShareLinksLoaded()
        {
            // This uses double-checked locking. The flag is set only once the file is read or found
            // missing, so a failed read is retried on the next call. The existing in-memory
            // entries are replaced only when the file parses to a non-null dictionary.
            if (_shareLinksLoaded) return;
            lock (ShareLinkStoreLock)
            {
                if (_shareLinksLoaded) return;
                try
                {
                    string p = ShareLinksFilePath();
                    if (!File.Exists(p)) { _shareLinksLoaded = true; return; }
                    // Malformed JSON throws here, which happens before the flag is set.
                    var loaded = JsonSerializer.Deserialize<Dictionary<string, ShareLinkEntry>>(File.ReadAllText(p));
                    _shareLinksLoaded = true;
                    if (loaded == null) return;
                    ShareLinkStore.Clear();
                    foreach (var kv in loaded) ShareLinkStore[kv.Key] = kv.Value;
                }
                catch { /* 读取失败不影响 token 校验 */ }
            }
        }

        // [持久化] 分享链接变更后写盘，DataRoot 切换后下一次调用会自动落到新目录
        private static void PersistShareLinks()
        {
            try
            {
                // The directory is created outside the lock. The snapshot and the file write
                // happen under the lock so they cannot interleave with a load.
                string p = ShareLinksFilePath();
                string? dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                lock (ShareLinkStoreLock)
                {
                    // Skips writing until the store has been loaded, so an empty or partial
                    // in-memory store cannot overwrite links that are still only on disk.
                    if (!_shareLinksLoaded) return;
                    // The store is copied into a plain Dictionary, which is the same shape
                    // EnsureShareLinksLoaded deserializes.
                    File.WriteAllText(p, JsonSerializer.Serialize(new Dictionary<string, ShareLinkEntry>(ShareLinkStore)));
                }
            }
            catch { /* 持久化失败不中断创建流程 */ }
        }

        /// <summary>
        /// An ExpireAt of 0 means the link never expires. The strict `&lt;` keeps a link valid
        /// through its expiry second. Removing entries while enumerating is allowed on this store
        /// because it exposes TryRemove.
        /// </summary>
        private static void PurgeExpiredShareLinks()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool changed = false;
            foreach (var kv in ShareLinkStore)
            {
                if (kv.Value.ExpireAt > 0 && kv.Value.ExpireAt < now)
                {
                    if (ShareLinkStore.TryRemove(kv.Key, out _)) changed = true;
                }
            }
            // The file is rewritten only when at least one entry was actually removed.
            if (changed) PersistShareLinks();
        }

        /// <summary>
        /// Returns the new short code. The entry is stored in memory and persisted before the
        /// method returns.
        /// </summary>
        internal static string CreateShareLink(string path, string visibility, int expireSeconds)
        {
            EnsureShareLinksLoaded();
            PurgeExpiredShareLinks();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A value of 0 or less gives ExpireAt 0, meaning no expiry. For example, now =
            // 1,000,000 with 3600 seconds gives 1,003,600.
            long expireAt = expireSeconds > 0 ? now + expireSeconds : 0L;
            string code = "";
            for (int attempt = 0; attempt < 10; attempt++)
            {
                byte[] rnd = new byte[9];
                RandomNumberGenerator.Fill(rnd);
                // Nine random bytes encode to exactly 12 Base64 characters with no padding. `+`
                // and `/` are swapped for URL-safe `-` and `_`, so the length check always passes
                // and only a collision triggers a retry.
                string cand = Convert.ToBase64String(rnd).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (cand.Length >= 8 && !ShareLinkStore.ContainsKey(cand)) { code = cand; break; }
            }
            // After 10 colliding attempts it falls back to the first 12 hex digits of a new GUID,
            // without checking that one for a collision.
            if (string.IsNullOrEmpty(code)) code = Guid.NewGuid().ToString("N").Substring(0, 12);
            var entry = new ShareLinkEntry
            {
                Code = code,
                Path = path,
                Visibility = string.Equals(visibility, "company", StringComparison.OrdinalIgnoreCase) ? "company" : "all",
                ExpireAt = expireAt
            };
            ShareLinkStore[code] = entry;
            PersistShareLinks();
            return code;
        }

        /// <summary>
        /// Returns null for a blank code, an unknown code or an expired one, because expired
        /// entries are purged just before the lookup.
        /// </summary>
        internal static ShareLinkEntry? ResolveShareLink(string code)
        {
            EnsureShareLinksLoaded();
            PurgeExpiredShareLinks();
            if (string.IsNullOrWhiteSpace(code)) return null;
            return ShareLinkStore.TryGetValue(code, out var e) ? e : null;
        }

        // ---------- 授权校验 ----------

        // 无需授权即可访问的端点
        private static bool IsLicenseExemptPath(string path)
        {
            // Matches by prefix, so `/api/health/x` and `/api/healthcheck` are exempt too.
            return path.StartsWith("/api/health", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("/api/cloudinfo", StringComparison.OrdinalIgnoreCase);
        }

        // 未授权时返回的锁定提示 JSON
        private static string LicenseBlockJson()
        {
            // Double quotes become single quotes and line breaks become spaces so the hint can be
            // concatenated into the JSON string literal below.
            string hint = (NORVALOR.Host.Services.ActivationStore.StatusHint ?? "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
            return "{\"Ok\":false,\"Code\":451,\"Error\":\"主机未授权，业务功能锁定：" + hint + "\"}";
        }

        // 把远端同步来的数据表写入本机
        private static bool ApplyRemoteTable(string table, string json)
        {
            // Table names are matched exactly and are case-sensitive. An unknown name returns
            // false and changes nothing.
            var data = AppDataService.Instance;
            switch (table)
            {
                case "files": return ReplaceList(data.Files, json);
                case "people": return ReplaceList(data.People, json);
                case "departments": return ReplaceList(data.Departments, json);
                case "positions": return ReplaceList(data.Positions, json);
                case "vouchers": return ReplaceList(data.Vouchers, json);
                case "meetings": return ReplaceMeetings(json);
                case "conversations": return MergeConversations(json);
                case "chatmessages": return MergeChatMessages(json);
                case "groupchats": return ReplaceList(data.GroupChats, json);
                case "projects": return ReplaceProjects(data, json);
                case "contacts": return ReplaceList(data.Contacts, json);
                case "pcbindings":
                    // A JSON `null` returns false. If no server instance exists, the bindings are
                    // dropped but true is still returned.
                    var remoteBindings = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<PcBindingItem>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (remoteBindings == null) return false;
                    LastInstance?.ReplaceBindingsFromCloud(remoteBindings);
                    return true;
                default: return false;
            }
        }

        private static bool ReplaceList<T>(System.Collections.ObjectModel.ObservableCollection<T> target, string json) where T : class
        {
            // Deserialization happens before Clear, so malformed JSON throws and leaves the local
            // collection untouched. A JSON `null` empties the collection.
            var items = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<T>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new System.Collections.Generic.List<T>();
            target.Clear();
            foreach (var it in items) target.Add(it);
            // The same collection instance is cleared and refilled rather than replaced, then
            // handed to SaveTable.
            SaveTable(target);
            return true;
        }

        // 会议整表替换为远端版本；对本机此前没有的会议补发会议通知，并广播聊天消息与会话
        private static bool ReplaceMeetings(string json)
        {
            var data = AppDataService.Instance;
            var incoming = ParseMeetings(json);
            // The set of known meeting ids must be taken before the collection is cleared.
            // Meetings whose ids were already here, compared case-insensitively, get no new
            // notice.
            var known = new HashSet<string>(data.Meetings.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            // ParseMeetings gives a fresh GUID to a meeting without an id, so such a meeting
            // counts as new on every sync.
            var newOnes = incoming.Where(m => m != null && !string.IsNullOrEmpty(m.Id) && !known.Contains(m.Id)).ToList();

            data.Meetings.Clear();
            foreach (var m in incoming) data.Meetings.Add(m);
            SaveTable(data.Meetings);

            if (newOnes.Count > 0)
            {
                foreach (var m in newOnes)
                    NoticeService.PostMeetingCreatedNotices(data, m);
                var server = LastInstance;
                if (server != null)
                {
                    // The chat messages and conversations tables are broadcast once after all
                    // notices are posted, not once per meeting. The calls are not awaited.
                    server.BroadcastSyncAsync(SyncJsonForTable("chatmessages"));
                    server.BroadcastSyncAsync(SyncJsonForTable("conversations"));
                }
            }
            return true;
        }

        // 逐条解析远端会议：缺 id 时生成新 id，缺状态时记为「即将开始」，创建时间无法解析时取当前时间
        private static List<MeetingItem> ParseMeetings(string json)
        {
            var raw = System.Text.Json.JsonSerializer.Deserialize<List<MeetingCreatedAtDto>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<MeetingCreatedAtDto>();
            var list = new List<MeetingItem>(raw.Count);
            foreach (var r in raw)
            {
                if (r == null) continue;
                var createdAt = DateTime.Now;
                // TryParse overwrites createdAt with its default value on failure, which is why it
                // is reset to now. A blank CreatedAt never reaches TryParse.
                if (!string.IsNullOrWhiteSpace(r.CreatedAt) && !DateTime.TryParse(r.CreatedAt, out createdAt)) createdAt = DateTime.Now;
                list.Add(new MeetingItem
                {
                    Id = string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString() : r.Id,
                    Title = r.Title ?? "",
                    Host = r.Host ?? "",
                    HostAccount = r.HostAccount ?? "",
                    Time = r.Time ?? "",
                    State = string.IsNullOrWhiteSpace(r.State) ? "即将开始" : r.State,
                    Participants = r.Participants ?? "",
                    Agenda = r.Agenda ?? "",
                    CreatedAt = createdAt,
                });
            }
            return list;
        }

        // [会话合并]：以远端会话列表为准，但保留本机的「系统通知」与文件传输会话；
        //   远端显式带「pinned」字段的会话以远端置顶状态为准，其余会话沿用本机的置顶状态
        private static bool MergeConversations(string json)
        {
            var data = AppDataService.Instance;
            var remote = System.Text.Json.JsonSerializer.Deserialize<List<Conversation>>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<Conversation>();

            // 收集远端显式带了「pinned」字段的会话 id
            bool remoteHasPinnedFlag;
            var remotePinnedIds = new HashSet<string>();
            try
            {
                // The JSON is parsed a second time as a document because the typed Conversation
                // cannot tell an absent "pinned" from false.
                using (var doc = System.Text.Json.JsonDocument.Parse(json))
                {
                    remoteHasPinnedFlag = false;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                        bool hasPinned = false;
                        foreach (var prop in el.EnumerateObject())
                        {
                            if (string.Equals(prop.Name, "pinned", StringComparison.OrdinalIgnoreCase)) { hasPinned = true; break; }
                        }
                        if (!hasPinned) continue;
                        remoteHasPinnedFlag = true;
                        var idValue = "";
                        foreach (var prop in el.EnumerateObject())
                        {
                            if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase))
                            {
                                // A non-string id, such as a number, is recorded as "", which
                                // matches no conversation.
                                idValue = prop.Value.ValueKind == System.Text.Json.JsonValueKind.String ? (prop.Value.GetString() ?? "") : "";
                                break;
                            }
                        }
                        if (hasPinned) remotePinnedIds.Add(idValue);
                    }
                }
            }
            catch { remoteHasPinnedFlag = false; }
            // If parsing failed or no object carried "pinned", every remote conversation falls
            // back to the local pin state.
            bool preservedPinned = remoteHasPinnedFlag && remotePinnedIds.Count > 0;
            // Collects the ids pinned on this machine before the list is rebuilt.
            var preservedPinnedSet = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(data.Conversations, c => c.Pinned), c => c.Id));
            // 丢弃远端所有「系统通知」会话，改用本机的系统会话与文件传输会话
            remote.RemoveAll(x => string.Equals(x.Name, "系统通知", StringComparison.Ordinal));
            // Local system and "transfer" conversations replace any remote copy with the same id
            // and are moved to the end of the list.
            foreach (var fixedConv in data.Conversations.Where(c => AppDataService.IsSystemConversationId(c.Id) || c.Id == "transfer").ToList())
            {
                remote.RemoveAll(x => x.Id == fixedConv.Id);
                remote.Add(fixedConv);
            }
            foreach (var c in remote)
            {
                // A conversation whose remote object carried "pinned" keeps the remote value. Any
                // other conversation is pinned if it was pinned locally, and this never unpins
                // one. For example, with local pins {A} and remote objects A (no field) and B
                // (pinned:false), A ends up pinned and B stays unpinned.
                if (!preservedPinned || !remotePinnedIds.Contains(c.Id))
                {
                    if (preservedPinnedSet.Contains(c.Id)) c.Pinned = true;
                }
            }

            // Clears and refills the existing collection, the same way ReplaceList does, then
            // saves it.
            data.Conversations.Clear();
            foreach (var c in remote) data.Conversations.Add(c);
            SaveTable(data.Conversations);
            return true;
        }
    }
}
