/*
 * Sends synchronous JSON POSTs to the licensing site and folds each answer into a SiteReply. Every
 * public call builds its body and goes through Post, or through a multipart form for the
 * diagnostic zip, and then through Send. Send returns null when the request throws; otherwise it
 * hands the status and body text to SiteReply.Parse. Callers read the typed payload with DataAs,
 * using one of the data classes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace NORVALOR.Shared
{
    /// <summary>
    /// 官网（授权中心）HTTP 客户端，同步调用（调用方自行放进 Task.Run）。
    /// 官网基址为空或网络不可达时返回 null；官网给出的答复（含拒绝）一律以 <see cref="SiteReply"/> 返回。
    /// </summary>
    public static class SiteClient
    {
        // ---- 官网接口路径（集中于此）----
        const string HostLoginPath = "/api/host/login";
        const string HostVerifyPath = "/api/host/verify";
        const string HostQuotasPath = "/api/host/quotas";
        const string HostUnbindPath = "/api/host/unbind";
        const string PcCodesPath = "/api/pc/codes";
        const string PcActivatePath = "/api/pc/activate";
        const string PcVerifyPath = "/api/pc/verify";
        const string UpdateCheckPath = "/api/update/check";
        const string DiagUploadPath = "/api/diag/upload";

        /// <summary>
        /// The shared client has no timeout of its own, so the token in Send decides: 15 seconds
        /// for API calls and 10 minutes for uploads.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
        static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(15);
        static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Request bodies use Web defaults, so names are written in camelCase; the anonymous
        /// objects' names go out as written, e.g. version in UpdateCheck.
        /// </summary>
        static readonly JsonSerializerOptions RequestJson = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Web defaults match property names case-insensitively, and numbers sent as strings still
        /// fill numeric properties, e.g. "graceDays":"7" gives 7.
        /// </summary>
        internal static readonly JsonSerializerOptions ReplyJson = new(JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        // ---- 主机端：官网账号登录 / 复验 / 激活码额度 / 解绑 ----
        public static SiteReply? HostLogin(string siteBase, string account, string password, string machineId, string machineName)
            => Post(siteBase, HostLoginPath, new { account, password, machineId, machineName });

        /// <summary>
        /// Each wrapper only picks a path and builds a body. A null result means the site was not
        /// reached, while a refusal still comes back as a SiteReply with Ok false.
        /// </summary>
        public static SiteReply? HostVerify(string siteBase, string hostToken, string machineId)
            => Post(siteBase, HostVerifyPath, new { hostToken, machineId });

        public static SiteReply? HostQuotas(string siteBase, string account, string hostToken)
            => Post(siteBase, HostQuotasPath, new { account, hostToken });

        public static SiteReply? HostUnbind(string siteBase, string code, string hostToken)
            => Post(siteBase, HostUnbindPath, new { code, hostToken });

        // ---- PC 端：可用激活码 / 激活 / 校验 ----
        public static SiteReply? ListAvailableCodes(string siteBase, string account, string machineId)
            => Post(siteBase, PcCodesPath, new { account, machineId });

        public static SiteReply? Activate(string siteBase, string code, string machineId, string machineName, string account)
            => Post(siteBase, PcActivatePath, new { code, machineId, machineName, account });

        public static SiteReply? Verify(string siteBase, string code, string machineId, string account)
            => Post(siteBase, PcVerifyPath, new { code, machineId, account });

        // ---- 更新检查 / 诊断包上传 ----
        public static SiteReply? UpdateCheck(string siteBase, string channel, string currentVersion)
            => Post(siteBase, UpdateCheckPath, new { channel, version = currentVersion });

        /// <summary>
        /// Each field becomes a form part named by its key, with a null value sent as empty text,
        /// and the zip is streamed as the part "file" under its own name. A missing zip makes
        /// File.OpenRead throw out of this method, because only Send catches exceptions.
        /// </summary>
        public static SiteReply? DiagUpload(string siteBase, string zipPath, IDictionary<string, string> fields)
        {
            if (string.IsNullOrWhiteSpace(siteBase)) return null;
            using var form = new MultipartFormDataContent();
            foreach (var kv in fields) form.Add(new StringContent(kv.Value ?? ""), kv.Key);
            using var file = File.OpenRead(zipPath);
            form.Add(new StreamContent(file), "file", Path.GetFileName(zipPath));
            return Send(new HttpRequestMessage(HttpMethod.Post, siteBase.TrimEnd('/') + DiagUploadPath) { Content = form }, UploadTimeout);
        }

        static SiteReply? Post(string siteBase, string path, object body)
        {
            // A blank base gives null without sending anything, the same answer as an unreachable
            // site.
            if (string.IsNullOrWhiteSpace(siteBase)) return null;
            // Trailing slashes are trimmed from the base before the path is appended, so a base
            // ending in / still gives a single slash.
            return Send(new HttpRequestMessage(HttpMethod.Post, siteBase.TrimEnd('/') + path)
            {
                Content = JsonContent.Create(body, options: RequestJson)
            }, ApiTimeout);
        }

        static SiteReply? Send(HttpRequestMessage req, TimeSpan timeout)
        {
            int status;
            string text;
            // Only exceptions from sending or reading lead to null, and the finally block disposes
            // the request and its content either way.
            try
            {
                // The token covers both the send and the body read, so a stalled stream also ends
                // at the timeout.
                using var cts = new CancellationTokenSource(timeout);
                using var resp = Http.Send(req, cts.Token);
                using var reader = new StreamReader(resp.Content.ReadAsStream(cts.Token));
                status = (int)resp.StatusCode;
                text = reader.ReadToEnd();
            }
            catch (Exception) { return null; }   // 地址无效、网络不可达或超时
            finally { req.Dispose(); }
            // Any status, including 4xx or 5xx, gives a SiteReply here.
            return SiteReply.Parse(status, text);
        }
    }

    /// <summary>官网答复信封：{ ok, code, message, data }；缺 ok/code 时按 HTTP 状态码。</summary>
    public sealed class SiteReply
    {
        public bool Ok { get; init; }
        public int Code { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Data holds a cloned element, so it stays valid after Parse disposes the document.
        /// </summary>
        public JsonElement? Data { get; init; }

        /// <summary>
        /// Gives null when data is absent, JSON null, or does not fit T; for example, a JSON string
        /// for a class T throws JsonException, which is caught.
        /// </summary>
        public T? DataAs<T>() where T : class
        {
            if (Data is not { } d || d.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
            try { return d.Deserialize<T>(SiteClient.ReplyJson); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Names are compared case-insensitively. ok counts only as a JSON boolean and code only as
        /// an int32; otherwise both fall back to the status. The first string among message, msg
        /// and error is kept. For example, 200 with {"code":5} gives Ok true and Code 5.
        /// </summary>
        internal static SiteReply Parse(int status, string body)
        {
            var success = status >= 200 && status < 300;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A body that is valid JSON but not an object, such as an array, takes the same
                // path as an empty or unparsable body.
                if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
                bool? ok = null; int? code = null; string? message = null; JsonElement? data = null;
                foreach (var p in root.EnumerateObject())
                {
                    var n = p.Name.ToLowerInvariant();
                    if (n == "ok" && p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) ok = p.Value.GetBoolean();
                    else if (n == "code" && p.Value.TryGetInt32(out var c)) code = c;
                    else if (n is "message" or "msg" or "error" && p.Value.ValueKind == JsonValueKind.String) message ??= p.Value.GetString();
                    else if (n == "data") data = p.Value.Clone();
                }
                return new SiteReply { Ok = ok ?? success, Code = code ?? status, Message = message, Data = data };
            }
            catch (JsonException)
            {
                // An unparsable 2xx body is reported as unreadable; a non-2xx body puts the status
                // number in the message.
                return new SiteReply { Ok = false, Code = status, Message = success ? "官网答复无法解析" : $"官网返回 HTTP {status}" };
            }
        }
    }

    /// <summary>主机登录结果。Plan："paid" / "unpaid" / "blocked"。</summary>
    public class SiteHostLoginData
    {
        /// <summary>
        /// These data classes are filled by DataAs with ReplyJson, so JSON names in any case map
        /// onto these properties and numeric fields may arrive as strings.
        /// </summary>
        public string? Plan { get; set; }
        public string? HostToken { get; set; }
        public string? Company { get; set; }
        public bool PurchasedHost { get; set; }
        public int GraceDays { get; set; }
        public string? ExpireAt { get; set; }
    }

    /// <summary>主机复验结果。Status："ok" / "locked" / "unpaid"。</summary>
    public class SiteHostVerifyData
    {
        public string? Status { get; set; }
        public int GraceDays { get; set; }
        public string? ExpireAt { get; set; }
    }

    /// <summary>主机账号下的许可与 PC 激活码额度。</summary>
    public class SiteLicenseView
    {
        public string? Plan { get; set; }
        public string? PlanTitle { get; set; }
        public int PurchasedSeats { get; set; }
        public int Available { get; set; }
        public int Bound { get; set; }
        public List<SiteQuotaItem>? Quotas { get; set; }
    }

    /// <summary>一个 PC 激活码。Status："available" / "bound" / "disabled"。</summary>
    public class SiteQuotaItem
    {
        public string? Code { get; set; }
        public string? Status { get; set; }
        public string? MachineId { get; set; }
        public string? MachineName { get; set; }
        public string? ScopeName { get; set; }
        public string? ScopeAccount { get; set; }
    }

    /// <summary>PC 端可用激活码列表。</summary>
    public class SiteCodesData
    {
        public List<SiteQuotaItem>? List { get; set; }
    }

    /// <summary>PC 端激活结果。</summary>
    public class SiteActivateData
    {
        public string? Code { get; set; }
        public string? MachineId { get; set; }
        public string? MachineName { get; set; }
        public string? Account { get; set; }
        public string? BoundAt { get; set; }
        public int GraceDays { get; set; }
        public string? ExpireAt { get; set; }
    }

    /// <summary>PC 端校验结果。</summary>
    public class SiteQuotaVerifyData
    {
        public int GraceDays { get; set; }
    }

    /// <summary>更新检查结果：最新版本号与安装包（zip）地址；无更新时 Version 为空。</summary>
    public class SiteUpdateData
    {
        /// <summary>
        /// AppUpdater installs only when Version parses as a System.Version newer than the current
        /// one, and it resolves a relative Url against the site base.
        /// </summary>
        public string? Version { get; set; }
        public string? Url { get; set; }
    }
}
