/*
 * Keeps the host's login tokens and per-install secrets, and checks share links and PC-to-phone
 * bindings. Login tokens live in the AuthTokens and AuthTokenIssued maps. They are loaded from
 * auth_tokens.json on first use by EnsureAuthTokensLoaded, the whole file is rewritten by
 * PersistAuthTokens after a change, and tokens expire after 30 days. The share-signing secret and
 * the sync key are read once from key files under the data root, or generated and written there,
 * then cached in static fields. Share URLs carry an HMAC over visibility, expiry and path, which
 * CheckShareLink verifies. Binding takes two steps: PrepareBinding records a PC's token and
 * account, then RegisterBinding accepts a phone within ten minutes if the token and account match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LanCollab.Desktop;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NORVALOR.Host.Services;

namespace NORVALOR.Host.Server
{
    public partial class AppServer
    {
        /// <summary>
        /// 是否已从磁盘加载过持久化 token（首次访问受保护接口时触发加载）。
        /// </summary>
        private static bool _authTokensLoaded = false;

        /// <summary>
        /// token 有效期（天）。超过该天数后无论内存还是磁盘中的记录都会被自动清理。
        /// </summary>
        private const int AuthTokenValidDays = 30;

        /// <summary>
        /// 分享链接签名盐（按安装实例自动生成 128 字符 hex 值）。
        /// 比硬编码盐更安全：同款源码也不能伪造别的实例的分享链接。
        /// </summary>
        private static string _shareSigSecret = null;

        /// <summary>
        /// Filled lazily by the SyncKey getter; once set, it is reused for the rest of the process.
        /// </summary>
        private static string _syncKey;

        private WebApplication _app;

        private UdpClient _discovery;

        /// <summary>
        /// 本机分享签名盐；取自专用密钥文件 <c>share_sig.key</c>。
        /// </summary>
        public static string ShareSigSecret
        {
            get
            {
                // First read loads or creates the secret on disk, and later reads return the
                // cached string. If creation failed, the unsaved random fallback is cached as
                // well, so it stays the same until the process restarts.
                if (!string.IsNullOrEmpty(_shareSigSecret)) return _shareSigSecret;
                _shareSigSecret = LoadOrCreateShareSigSecret();
                return _shareSigSecret;
            }
        }

        private static string ShareSigSecretPath()
        {
            try
            {
                // Unlike AuthTokensFilePath and SyncKeyPath, this path ignores NORVALOR_DATA_ROOT.
                // It uses the configured DataRoot, else Documents\NORVALOR_Data, and falls back to
                // the temp folder if building the path throws.
                var root = ConfigService.Current?.DataRoot ?? "";
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Data");
                return Path.Combine(root, "share_sig.key");
            }
            catch { return Path.Combine(Path.GetTempPath(), "norvalor_share_sig.key"); }
        }

        private static string LoadOrCreateShareSigSecret()
        {
            // On any I/O failure the catch returns a fresh random value without saving it, so
            // links signed with that value stop verifying once the process restarts.
            try
            {
                var path = ShareSigSecretPath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    // An existing file is reused only if its trimmed text has at least 32
                    // characters; shorter or empty content is overwritten by a new secret.
                    if (content.Length >= 32) return content;
                }
                // 64 random bytes become 128 lowercase hex characters, written to the file so that
                // links signed now still verify after a restart.
                var bytes = new byte[64];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var hex = Convert.ToHexString(bytes).ToLowerInvariant();
                File.WriteAllText(path, hex);
                return hex;
            }
            catch { return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64)).ToLowerInvariant(); }
        }

        /// <summary>
        /// token 持久化文件路径。保存到数据根目录下，进程重启后通过它恢复客户端登录态。
        /// </summary>
        private static string AuthTokensFilePath()
        {
            try
            {
                // The environment variable wins over the configured DataRoot, so a host started
                // with NORVALOR_DATA_ROOT keeps its tokens there even if the config points
                // elsewhere.
                var root = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(root))
                    root = ConfigService.Current?.DataRoot ?? "";
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Data");
                return Path.Combine(root, "auth_tokens.json");
            }
            catch { return Path.Combine(Path.GetTempPath(), "norvalor_auth_tokens.json"); }
        }

        /// <summary>
        /// 首次访问时从磁盘加载持久化 token。这样进程重启后客户端无需重新登录。
        /// </summary>
        private static void EnsureAuthTokensLoaded()
        {
            // Double-checked flag: the unlocked test skips the lock on every call after loading,
            // and the second test inside the lock stops a thread that waited on the lock from
            // loading twice.
            if (_authTokensLoaded) return;
            lock (AuthStoreLock)
            {
                if (_authTokensLoaded) return;
                try
                {
                    var path = AuthTokensFilePath();
                    if (File.Exists(path))
                    {
                        var json = File.ReadAllText(path);
                        using var doc = JsonDocument.Parse(json);
                        // Expected shape is {"Tokens":[{"Token","Account","Issued"}]}, as written
                        // by PersistAuthTokens; a file without a Tokens property loads nothing.
                        if (doc.RootElement.TryGetProperty("Tokens", out var tokensEl))
                        {
                            foreach (var el in tokensEl.EnumerateArray())
                            {
                                var tk = el.TryGetProperty("Token", out var t) ? t.GetString() : null;
                                var acc = el.TryGetProperty("Account", out var a) ? a.GetString() : null;
                                var issued = el.TryGetProperty("Issued", out var d) ? d.GetString() : null;
                                // Entries without a token or an account are skipped. A missing or
                                // unparsable Issued value counts as now, which gives that token a
                                // fresh 30 days.
                                if (!string.IsNullOrWhiteSpace(tk) && !string.IsNullOrWhiteSpace(acc))
                                {
                                    AuthTokens[tk!] = acc!;
                                    AuthTokenIssued[tk!] = DateTime.TryParse(issued, out var dt) ? dt : DateTime.Now;
                                }
                            }
                        }
                    }
                }
                catch { }
                // Set even when reading or parsing failed, so a corrupt file is not retried on
                // every request. Tokens read before a mid-file failure stay loaded.
                _authTokensLoaded = true;
                // This runs inside AuthStoreLock; if it rewrites the file, PersistAuthTokens takes
                // the same lock again, which C# lock allows on the same thread.
                CleanupExpiredTokens();
            }
        }

        /// <summary>
        /// 把当前内存中的 token 列表落盘，避免进程重启后失效。
        /// </summary>
        private static void PersistAuthTokens()
        {
            try
            {
                var path = AuthTokensFilePath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The JSON is built and written while holding AuthStoreLock, so two persist calls
                // never write the file at once; the whole file is replaced each time, not
                // appended.
                lock (AuthStoreLock)
                {
                    using var ms = new MemoryStream();
                    using (var w = new Utf8JsonWriter(ms))
                    {
                        w.WriteStartObject();
                        w.WritePropertyName("Tokens");
                        w.WriteStartArray();
                        foreach (var kv in AuthTokens)
                        {
                            w.WriteStartObject();
                            w.WriteString("Token", kv.Key);
                            w.WriteString("Account", kv.Value);
                            // Issued is stored as local time with no zone. A token missing from
                            // AuthTokenIssued is stamped with now, which restarts its 30 days on
                            // the next load.
                            w.WriteString("Issued", (AuthTokenIssued.TryGetValue(kv.Key, out var issued) ? issued : DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss"));
                            w.WriteEndObject();
                        }
                        w.WriteEndArray();
                        w.WriteEndObject();
                    }
                    // The writer's using block has ended by this point; disposing it flushes its
                    // buffered output into ms before ToArray reads the bytes.
                    File.WriteAllText(path, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch { }
        }

        /// <summary>
        /// 登录成功时调用：生成、登记并落盘一个新的 token。
        /// </summary>
        private static string IssueAuthToken(string account)
        {
            EnsureAuthTokensLoaded();
            // Two GUIDs in N format give 32 + 32 = 64 hex characters with no dashes.
            var tk = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            AuthTokens[tk] = account;
            AuthTokenIssued[tk] = DateTime.Now;
            // Cleanup runs before persisting, so expired entries are dropped from the file in this
            // same write.
            CleanupExpiredTokens();
            PersistAuthTokens();
            return tk;
        }

        /// <summary>
        /// 清理超过有效期的 token（内存 + 磁盘）。
        /// </summary>
        private static void CleanupExpiredTokens()
        {
            var changed = false;
            try
            {
                // Example: with 30 valid days, a token issued 31 days ago is older than the
                // threshold and is removed, while one issued 29 days ago stays. Only tokens that
                // have an Issued entry can expire here.
                var threshold = DateTime.Now.AddDays(-AuthTokenValidDays);
                foreach (var kv in AuthTokenIssued)
                {
                    if (kv.Value < threshold)
                    {
                        AuthTokens.TryRemove(kv.Key, out _);
                        AuthTokenIssued.TryRemove(kv.Key, out _);
                        changed = true;
                    }
                }
            }
            catch { }
            // The file is rewritten only when something was removed, which avoids a disk write
            // when nothing expired.
            if (changed) PersistAuthTokens();
        }

        // 简单防护：校验请求中的 token（由本服务在 /api/auth/login 签发）。
        private static bool IsAuthedRequest(HttpContext ctx)
        {
            EnsureAuthTokensLoaded();
            var tk = ctx.Request.Headers["X-Auth-Token"].ToString();
            if (string.IsNullOrWhiteSpace(tk))
                tk = ctx.Request.Query["token"].ToString();   // 分享下载地址用的备用通道
            if (string.IsNullOrWhiteSpace(tk)) return false;
            // Only tokens present in the map pass; the account value mapped to the token is not
            // examined here.
            if (!AuthTokens.TryGetValue(tk, out _)) return false;
            // 30 天过期
            if (AuthTokenIssued.TryGetValue(tk, out var issued) && issued < DateTime.Now.AddDays(-AuthTokenValidDays))
            {
                // An expired token is removed and the file rewritten at once, so the next request
                // with it fails at the lookup above. A token with no Issued record never reaches
                // this branch.
                AuthTokens.TryRemove(tk, out _);
                AuthTokenIssued.TryRemove(tk, out _);
                PersistAuthTokens();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 返回本次令牌对应的登录账号（如无则返回 null）。
        /// </summary>
        private static string? AuthedAccountOf(HttpContext ctx)
        {
            EnsureAuthTokensLoaded();
            // Reads only the X-Auth-Token header, not the token query parameter that
            // IsAuthedRequest accepts, and does no expiry test of its own; a token sent only in
            // the query yields null.
            var tk = ctx.Request.Headers["X-Auth-Token"].ToString();
            if (string.IsNullOrWhiteSpace(tk)) return null;
            return AuthTokens.TryGetValue(tk, out var acc) ? acc : null;
        }

        /// <summary>
        /// 已登录账号是否为管理员。
        /// </summary>
        private static bool IsAuthedAdmin(HttpContext ctx)
        {
            // A caller counts as admin when Role equals 管理员 (case-insensitive), checked first in
            // AuthService's user record and then in AppDataService's People list; a match in
            // either is enough.
            var acc = AuthedAccountOf(ctx);
            if (string.IsNullOrWhiteSpace(acc)) return false;
            // Exceptions from either source are swallowed, so a failing lookup moves on to the
            // next source or ends in false.
            try
            {
                // 优先查本机账号登记簿
                var authInfo = AuthService.Instance.GetUserInfo(acc);
                if (authInfo != null && string.Equals(authInfo.Value.Role, "管理员", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            try
            {
                var p = AppDataService.Instance.People.FirstOrDefault(
                    x => !string.IsNullOrWhiteSpace(x.Account)
                         && string.Equals(x.Account, acc, StringComparison.OrdinalIgnoreCase));
                if (p != null && string.Equals(p.Role, "管理员", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 判断 account 账号是否为管理员（不依赖当前上下文 token）。
        /// </summary>
        private static bool IsAdminAccount(string account)
        {
            // Applies the same two-source rule as IsAuthedAdmin, but to an account name passed in
            // rather than to the request's token.
            if (string.IsNullOrWhiteSpace(account)) return false;
            try
            {
                var authInfo = AuthService.Instance.GetUserInfo(account);
                if (authInfo != null && string.Equals(authInfo.Value.Role, "管理员", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            try
            {
                var p = AppDataService.Instance.People.FirstOrDefault(
                    x => !string.IsNullOrWhiteSpace(x.Account)
                         && string.Equals(x.Account, account, StringComparison.OrdinalIgnoreCase));
                if (p != null && string.Equals(p.Role, "管理员", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 新增/重置账号前的权限校验：返回 null 表示允许，否则返回拒绝原因。
        /// 只有管理员可以执行账号管理操作。
        /// </summary>
        private static string? CheckAccountManageAllowed(HttpContext ctx, string operatorAccount)
        {
            // While no account exists yet, any caller is allowed, which lets the first account be
            // created without logging in. If HasUser throws, the check falls through to the admin
            // tests below.
            try
            {
                var hasUser = AuthService.Instance.HasUser();
                if (!hasUser) return null;
            }
            catch { }
            // Past this point the request's token must belong to an admin, or the token's account
            // must equal operatorAccount and that account must be an admin.
            if (IsAuthedAdmin(ctx)) return null;
            var authedAccount = AuthedAccountOf(ctx);
            if (!string.IsNullOrWhiteSpace(authedAccount)
                && string.Equals(authedAccount, operatorAccount, StringComparison.OrdinalIgnoreCase)
                && IsAdminAccount(operatorAccount)) return null;
            // A non-null return is the refusal message shown to the caller.
            return "只有管理员可以管理账号";
        }

        /// <summary>
        /// 返回当前生效的同步密钥；首次调用时从文件加载或自动生成随机 hex。
        /// 其他 PC 必须携带此密钥才能读取/写入同步数据。
        /// </summary>
        public static string SyncKey
        {
            get
            {
                // Loaded lazily like the share secret, and cached for the rest of the process.
                if (!string.IsNullOrEmpty(_syncKey)) return _syncKey!;
                _syncKey = LoadOrCreateSyncKey();
                return _syncKey!;
            }
        }

        /// <summary>
        /// 同步密钥持久化路径（优先用 NORVALOR_DATA_ROOT）。
        /// </summary>
        private static string SyncKeyPath()
        {
            try
            {
                // Same lookup order as the token file: environment variable, then configured
                // DataRoot, then Documents.
                var root = Environment.GetEnvironmentVariable("NORVALOR_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(root))
                    root = ConfigService.Current?.DataRoot ?? "";
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NORVALOR_Data");
                return Path.Combine(root, "sync.key");
            }
            catch { return Path.Combine(Path.GetTempPath(), "norvalor_sync.key"); }
        }

        private static string LoadOrCreateSyncKey()
        {
            // If file access fails, the catch returns an unsaved random key that differs from any
            // stored one; SyncKey caches it until the process restarts.
            try
            {
                var path = SyncKeyPath();
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    // Same reuse rule as the share secret: a stored key of 32 or more characters
                    // is kept.
                    if (content.Length >= 32) return content;
                }
                // 32 random bytes give a 64-character lowercase hex key, which is the value
                // callers must send in X-Sync-Key.
                var bytes = new byte[32];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var hex = Convert.ToHexString(bytes).ToLowerInvariant();
                File.WriteAllText(path, hex);
                return hex;
            }
            catch { return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(); }
        }

        /// <summary>
        /// 校验同步请求的密钥是否匹配。密钥为空时直接放行（视为未启用同步安全）。
        /// </summary>
        private static bool IsSyncAuthorized(HttpContext ctx)
        {
            var key = SyncKey;
            if (string.IsNullOrEmpty(key)) return true;
            var provided = ctx.Request.Headers["X-Sync-Key"].ToString();
            if (string.IsNullOrWhiteSpace(provided)) return false;
            // The supplied header is trimmed and then compared case-sensitively, so the same key
            // sent as uppercase hex does not match the stored lowercase key.
            return string.Equals(provided.Trim(), key, StringComparison.Ordinal);
        }

        /// <summary>
        /// 白名单路径（无需登录令牌）：健康检查、登录、云地址、下载。
        /// </summary>
        private static bool IsAuthWhitelisted(string path)
        {
            // Prefix matching: /api/files/download/abc and /api/healthcheck both pass, so any
            // route starting with these strings skips the token check.
            if (path.StartsWith("/api/health", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith("/api/auth/login", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith("/api/cloudinfo", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith("/api/files/download", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith("/api/files/zip", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// 计算分享链接的 HMAC 签名（防止随意篡改可见性参数与有效期）。
        /// </summary>
        public static string ComputeShareSig(string path, string v, long exp)
        {
            // The payload joins visibility, expiry and path with '|'; for example v=all, exp=0 and
            // path=/docs/a.txt give "all|0|/docs/a.txt". Changing any part changes the signature,
            // so the path must be passed exactly as it was when the link was made.
            var payload = $"{v}|{exp}|{path}";
            var data = Encoding.UTF8.GetBytes(payload);
            // Keyed with the per-install secret, so links signed by another installation fail to
            // verify here.
            using var h = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(ShareSigSecret));
            return Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant();
        }

        /// <summary>
        /// 校验分享链接的签名与过期时间。返回 null 表示校验通过，
        /// 返回非 null 则为拒绝响应（含过期 410）。
        /// </summary>
        private static IResult? CheckShareLink(HttpContext ctx, string path)
        {
            var vis = ctx.Request.Query["v"].ToString();
            var exp = ctx.Request.Query["exp"].ToString();
            var sig = ctx.Request.Query["sig"].ToString();
            // 不携带 v/exp/sig 的链接直接放行，交给原始登录校验。
            if (string.IsNullOrEmpty(vis) && string.IsNullOrEmpty(exp) && string.IsNullOrEmpty(sig))
                return null;
            // A link that carries any one of v, exp or sig must carry valid values for all three,
            // and only all and company are accepted as visibility.
            if (vis != "all" && vis != "company")
                return Results.Json(new { error = "无效的分享链接（可见性参数缺失或非法）" }, statusCode: 400);
            // exp is in Unix seconds (UTC); 0 means the link never expires, and negative values
            // are rejected.
            if (!long.TryParse(exp, out var expUnix) || expUnix < 0)
                return Results.Json(new { error = "分享链接无效（有效期参数非法）" }, statusCode: 400);
            // The signature compare ignores surrounding spaces and letter case. It runs before the
            // expiry test, so an altered exp gets 403 rather than 410.
            if (string.IsNullOrEmpty(sig) || !string.Equals(sig.Trim().ToLowerInvariant(), ComputeShareSig(path, vis, expUnix), StringComparison.Ordinal))
                return Results.Json(new { error = "分享链接无效或已被篡改" }, statusCode: 403);
            if (expUnix > 0)
            {
                // Example: exp=1000 and now=1001 gives 410, while at now=1000 the link is still
                // valid because the test is strictly greater.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (now > expUnix)
                    return Results.Json(new { error = "分享链接已过期，已被自动销毁" }, statusCode: 410);
            }
            // company links also need a live login token (header or token query), while all links
            // need only a valid signature.
            if (vis == "company" && !IsAuthedRequest(ctx))
                return Results.Json(new { error = "该分享仅限本公司人员可见，请先登录系统后访问" }, statusCode: 401);
            return null;
        }

        // 分享页面模板（静态 HTML，运行时替换占位符）：显示文件名/大小/类型与醒目下载按钮
        private const string FolderIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V7z\" fill=\"#FACC15\"/>\r\n</svg>";
        /// <summary>
        /// Each icon uses a 24x24 viewBox; the template's .icon svg rule stretches whichever svg is
        /// placed in the {{EMOJI}} slot to fill the 88px box.
        /// </summary>
        private const string ImageIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"2\" y=\"4\" width=\"20\" height=\"16\" rx=\"2\" fill=\"#E9D5FF\"/>\r\n  <path d=\"M2 16l5-5 4 4 6-6 5 5v2a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2v-2z\" fill=\"#A855F7\"/>\r\n  <circle cx=\"16\" cy=\"9\" r=\"2\" fill=\"#F59E0B\"/>\r\n</svg>";
        private const string VideoIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"2\" y=\"5\" width=\"20\" height=\"14\" rx=\"2\" fill=\"#FED7AA\"/>\r\n  <path d=\"M10 9l6 3-6 3V9z\" fill=\"#EA580C\"/>\r\n  <rect x=\"4\" y=\"7\" width=\"1.5\" height=\"10\" rx=\".5\" fill=\"#EA580C\" opacity=\".5\"/>\r\n  <rect x=\"18.5\" y=\"7\" width=\"1.5\" height=\"10\" rx=\".5\" fill=\"#EA580C\" opacity=\".5\"/>\r\n</svg>";
        private const string DocumentIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <path d=\"M6 2h8l6 6v12a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2z\" fill=\"#DBEAFE\"/>\r\n  <path d=\"M14 2v6h6\" fill=\"#60A5FA\"/>\r\n  <rect x=\"7\" y=\"12\" width=\"10\" height=\"1\" fill=\"#3B82F6\"/>\r\n  <rect x=\"7\" y=\"15\" width=\"7\" height=\"1\" fill=\"#3B82F6\"/>\r\n</svg>";
        private const string SpreadsheetIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\" fill=\"#DCFCE7\"/>\r\n  <path d=\"M3 9h18M9 9v11M3 14h18\" stroke=\"#22C55E\" stroke-width=\"1.5\"/>\r\n</svg>";
        private const string PresentationIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"3\" y=\"5\" width=\"18\" height=\"12\" rx=\"2\" fill=\"#FEF3C7\"/>\r\n  <path d=\"M3 14h18\" stroke=\"#F59E0B\" stroke-width=\"1.5\"/>\r\n  <circle cx=\"12\" cy=\"17\" r=\"1\" fill=\"#F59E0B\"/>\r\n  <path d=\"M8 21h8\" stroke=\"#F59E0B\" stroke-width=\"1.5\"/>\r\n</svg>";
        private const string AudioIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"5\" y=\"3\" width=\"8\" height=\"14\" rx=\"1\" fill=\"#FCE7F3\"/>\r\n  <path d=\"M8 7h2v6H8z\" fill=\"#EC4899\"/>\r\n  <path d=\"M18 9a4 4 0 0 1 0 8\" stroke=\"#EC4899\" stroke-width=\"2\" fill=\"none\"/>\r\n  <path d=\"M15 11a2 2 0 0 1 0 4\" stroke=\"#EC4899\" stroke-width=\"2\" fill=\"none\"/>\r\n</svg>";
        private const string ArchiveIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <rect x=\"4\" y=\"3\" width=\"16\" height=\"18\" rx=\"2\" fill=\"#E2E8F0\"/>\r\n  <path d=\"M4 8h16M9 3v5M15 3v5\" stroke=\"#64748B\" stroke-width=\"1.5\"/>\r\n  <rect x=\"9\" y=\"12\" width=\"6\" height=\"3\" rx=\".5\" fill=\"#64748B\"/>\r\n</svg>";
        private const string ExecutableIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <circle cx=\"12\" cy=\"12\" r=\"8\" fill=\"#F3F4F6\"/>\r\n  <path d=\"M12 6v6l4 2\" stroke=\"#6B7280\" stroke-width=\"2\" fill=\"none\"/>\r\n  <circle cx=\"12\" cy=\"12\" r=\"2\" fill=\"#6B7280\"/>\r\n</svg>";
        private const string DiscIconSvg = "<svg viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\">\r\n  <circle cx=\"12\" cy=\"12\" r=\"9\" fill=\"#E5E7EB\"/>\r\n  <circle cx=\"12\" cy=\"12\" r=\"6\" stroke=\"#9CA3AF\" stroke-width=\"1.5\" fill=\"none\"/>\r\n  <circle cx=\"12\" cy=\"12\" r=\"3\" fill=\"#9CA3AF\"/>\r\n</svg>";
        /// <summary>
        /// Placeholders in double braces are literal text. {{COMPANY}}, {{TITLE}} and {{KIND}} each
        /// appear more than once, so every occurrence must be replaced. {{URL}} becomes the href of
        /// the download link, and {{DEEP_AREA}} takes extra markup or empty text.
        /// </summary>
        private const string SharePageTemplate = "<!DOCTYPE html>\r\n<html lang=\"zh-CN\">\r\n<head>\r\n<meta charset=\"utf-8\"/>\r\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"/>\r\n<title>{{TITLE}} - {{COMPANY}} 文件分享</title>\r\n<style>\r\n  * { margin:0; padding:0; box-sizing:border-box; }\r\n  body { font-family:\"Segoe UI\",\"Microsoft YaHei\",sans-serif; background:#eef2f8; min-height:100vh;\r\n         display:flex; align-items:center; justify-content:center; padding:16px; }\r\n  .card { background:#fff; border-radius:18px; box-shadow:0 14px 36px rgba(22,119,255,.10); max-width:520px;\r\n          width:100%; overflow:hidden; }\r\n  .head { background:linear-gradient(135deg,#1677ff,#0a5bd3); color:#fff; padding:26px 28px 20px; }\r\n  .head .logo { font-size:13px; letter-spacing:2px; opacity:.85; }\r\n  .head .name { font-size:18px; font-weight:600; margin-top:8px; word-break:break-all; }\r\n  .body { padding:28px; text-align:center; }\r\n  .icon { width:88px; height:88px; margin:0 auto 8px; }\r\n  .icon svg { width:100%; height:100%; filter:drop-shadow(0 4px 8px rgba(0,0,0,.08)); }\r\n  .kind { color:#8a97ad; font-size:13px; margin-top:6px; }\r\n  .size { color:#5a6b87; font-size:15px; margin:10px 0 4px; font-weight:500; }\r\n  .tip { color:#8a97ad; font-size:12.5px; margin:14px auto 0; max-width:340px; line-height:1.6; }\r\n  .btn { display:inline-block; margin-top:22px; background:#1677ff; color:#fff; text-decoration:none;\r\n         font-size:16px; font-weight:600; padding:13px 44px; border-radius:30px;\r\n         box-shadow:0 8px 18px rgba(22,119,255,.28); transition:background .15s; }\r\n  .btn:hover { background:#0f63e0; }\r\n  .btn:active { transform:translateY(1px); }\r\n  .btn2 { display:inline-block; margin:16px auto 0; color:#1677ff; background:rgba(22,119,255,.06);\r\n          text-decoration:none; font-size:13.5px; font-weight:600; padding:9px 28px; border-radius:24px;\r\n          border:1px solid rgba(22,119,255,.38); transition:background .15s; }\r\n  .btn2:hover { background:rgba(22,119,255,.14); }\r\n  .deep-hint { color:#9aa7bd; font-size:11.5px; margin:9px auto 0; max-width:340px; line-height:1.5; }\r\n  .foot { border-top:1px solid #eef1f6; padding:14px; color:#a7b2c6; font-size:11.5px; text-align:center; }\r\n</style>\r\n</head>\r\n<body>\r\n  <div class=\"card\">\r\n    <div class=\"head\">\r\n      <div class=\"logo\">{{COMPANY}}</div>\r\n      <div class=\"name\">{{TITLE}}</div>\r\n    </div>\r\n    <div class=\"body\">\r\n      <div class=\"icon\">{{EMOJI}}</div>\r\n      <div class=\"kind\">{{KIND}}</div>\r\n      <div class=\"size\">{{SIZE}}</div>\r\n      <div class=\"tip\">{{TIP}}</div>\r\n      <a class=\"btn\" href=\"{{URL}}\" download>下载{{KIND}}</a>\r\n      {{DEEP_AREA}}\r\n    </div>\r\n    <div class=\"foot\">分享来自 {{COMPANY}} · 请勿向无关人员转发</div>\r\n  </div>\r\n</body>\r\n</html>";

        /// <summary>
        /// 是否已加载分享链接持久化。
        /// </summary>
        private static bool _shareLinksLoaded = false;

        /// <summary>
        /// 账号登记簿加载标记。
        /// </summary>
        private static bool _accountsMigrated = false;

        public PcBindingItem PrepareBinding(string pcId, string pcName, string macs, string bindToken, string account)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every read and write of _bindings here happens under _bindingsLock, and SaveBindings
            // runs before the lock is released.
            lock (_bindingsLock)
            {
                CleanupExpiredPreparedLocked();
                // PcId is matched case-insensitively, and a new entry is created only when no
                // entry for this PC exists.
                var item = _bindings.FirstOrDefault(x => string.Equals(x.PcId, pcId, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    item = new PcBindingItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        PcId = pcId,
                        PcName = pcName,
                        Macs = macs,
                        PreparedAt = now
                    };
                    _bindings.Add(item);
                }
                item.PcName = pcName;
                item.Macs = macs;
                item.BindToken = bindToken;
                // Refreshing PreparedAt restarts the ten-minute window that RegisterBinding
                // enforces.
                item.PreparedAt = now;
                item.PcAccount = account;
                // An entry that is already Bound keeps its phone account and device, though the
                // new bindToken still replaces the old one. Any other entry is reset to Prepared
                // with no phone.
                if (item.Status != "Bound")
                {
                    item.PhoneAccount = "";
                    item.PhoneDevice = "";
                    item.Status = "Prepared";
                }
                SaveBindings();
                return item;
            }
        }

        public PcBindingItem RegisterBinding(string account, string pcId, string bindToken, string phoneDevice)
        {
            var now = DateTime.Now;
            lock (_bindingsLock)
            {
                CleanupExpiredPreparedLocked();
                var item = _bindings.FirstOrDefault(x => string.Equals(x.PcId, pcId, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    throw new InvalidOperationException("绑定信息不存在或已过期，请刷新电脑端二维码后重试");
                }
                // The token compare is exact and case-sensitive; a null stored token is treated as
                // empty.
                if (!string.Equals(item.BindToken ?? "", bindToken, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("绑定令牌校验失败，请重新扫码");
                }
                // Bound is accepted too, so a phone can scan again to refresh an existing binding.
                if (item.Status != "Prepared" && item.Status != "Bound")
                {
                    throw new InvalidOperationException("该二维码状态异常，请刷新电脑端二维码后重试");
                }
                // Example: prepared at 12:00:00 and scanned at 12:10:30 gives 10.5 minutes, over
                // the limit, so this throws. An unparsable PreparedAt also counts as expired.
                if (!DateTime.TryParse(item.PreparedAt, out var preparedAt) || (now - preparedAt).TotalMinutes > 10)
                {
                    throw new InvalidOperationException("二维码已过期，请刷新电脑端二维码后重试");
                }
                if (string.IsNullOrWhiteSpace(item.PcAccount))
                {
                    throw new InvalidOperationException("该电脑未上报登录账号，无法校验账号一致性，请升级电脑端后重试");
                }
                // Phone and PC must be logged in with the same account, compared ignoring case.
                if (!string.Equals(item.PcAccount, account, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"该电脑当前由账号「{item.PcAccount}」登录，与手机登录账号「{account}」不一致，无法绑定。请在两台设备使用同一账号登录");
                }
                // Removes every other entry with this PcId so only this one remains, and logs each
                // removal as a transfer to the new account.
                var existing = _bindings.Where(x => string.Equals(x.PcId, pcId, StringComparison.OrdinalIgnoreCase) && x.Id != item.Id).ToList();
                foreach (var e in existing)
                {
                    _bindings.Remove(e);
                    Log?.Invoke($"换绑：电脑 {e.PcName} 从账号 {e.PhoneAccount} 转移给 {account}");
                }
                item.PhoneAccount = account;
                item.PhoneDevice = phoneDevice;
                item.BindToken = bindToken;
                item.Status = "Bound";
                // Times are stored as local-time strings in the same format PrepareBinding writes,
                // which DateTime.TryParse reads back above.
                item.BoundAt = now.ToString("yyyy-MM-dd HH:mm:ss");
                item.LastSeenAt = now.ToString("yyyy-MM-dd HH:mm:ss");
                SaveBindings();
                return item;
            }
        }
    }
}
