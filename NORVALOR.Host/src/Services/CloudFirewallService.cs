using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NORVALOR.Host.Services;

/// <summary>
/// 云平台防火墙/安全组自动放行（对标小皮面板"云平台自动放行80/443"）。
/// 有了阿里云/腾讯云的 AccessKey + 实例ID，就能调云 API 直接在控制台的
/// 安全组里放行公网端口，外网可直连，不再靠手工点控制台。
/// </summary>
public static class CloudFirewallService
{
    /// <summary>按服务商分发放行。provider 取值：aliyun / tencent。</summary>
    public static void EnsurePortOpen(string provider, string secretId, string secretKey, string region, string resourceId, int port, string description, Action<string>? log)
    {
        // A null provider becomes an empty string and falls to the default branch. Matching is
        // case-insensitive, so "Tencent" or "ALIYUN" also route correctly.
        switch ((provider ?? "").ToLowerInvariant())
        {
            case "tencent":
                EnsureTencentLighthousePort(secretId, secretKey, region, resourceId, port, description, log);
                break;
            case "aliyun":
                EnsureAliyunSecurityGroupPort(secretId, secretKey, region, resourceId, port, description, log);
                break;
            default:
                throw new Exception("暂不支持云平台“" + provider + "”的自动放行");
        }
    }

    /// <summary>向腾讯云 Lighthouse（轻量服务器）安全组添加一条 TCP 入站放行规则。</summary>
    public static void EnsureTencentLighthousePort(string secretId, string secretKey, string region, string instanceId, int port, string description, Action<string>? log)
    {
        // These checks run before any network call, so a blank region or instance ID fails fast
        // without touching the API.
        if (string.IsNullOrWhiteSpace(region))
            throw new Exception("腾讯云地域(region)为空：请在页面填写，或在服务器元数据可访问时留空自动识别");
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new Exception("轻量服务器实例ID为空：请在页面填写，或在服务器元数据可访问时留空自动识别");
        // 安全校验：防止把内网 IP 等误传为实例ID
        if (!instanceId.StartsWith("lhins-"))
            throw new Exception($"轻量服务器实例ID格式错误：'{instanceId}' 不是 lhins- 开头，请填写腾讯云控制台中的 Lighthouse 实例ID");

        // ① 先查询安全组里是否已存在同样的放行规则（TCP+该端口+ACCEPT）
        //    已存在就直接跳过，节省一次 API 调用，也避免控制台出现大量重复规则
        if (RuleExists(secretId, secretKey, region, instanceId, port, log))
        {
            // RuleExists returns false when its query fails, so a failed lookup leads to a create
            // attempt rather than an error.
            log?.Invoke($"   TCP {port} 防火墙规则已存在，无需重复放行");
            return;
        }

        // ② 不存在才创建；如果创建时报"重复"也当作已放行（双保险，防止极端情况）
        var rule = new[]
        {
            new { Protocol = "TCP", Port = port.ToString(), CidrBlock = "0.0.0.0/0", Action = "ACCEPT", FirewallRuleDescription = description }
        };
        // FirewallRules is sent as a one-element array. Port is sent as text (8080 becomes
        // "8080"), the same form RuleExists compares against.
        var payload = JsonSerializer.Serialize(new { InstanceId = instanceId, FirewallRules = rule });
        // Call does not throw on an HTTP error status; API failures only surface through the
        // Response.Error object that ReadError extracts. Network failures and timeouts do throw.
        var body = Call(region, secretId, secretKey, "CreateFirewallRules", payload);
        var err = ReadError(body);
        if (err != null)
        {
            // A duplicate-style message means the rule is already there, so the method returns
            // normally instead of throwing.
            if (IsDuplicateError(err))
            {
                log?.Invoke($"   TCP {port} 规则创建返回“{err}”（视为已放行）");
                return;
            }
            throw new Exception("腾讯云自动放行失败：" + err);
        }
        log?.Invoke($"   ✅ 已调用腾讯云 API 放行 TCP {port}（规则：NORVALOR cloud {port}）");
    }

    /// <summary>查询目标安全组中是否已存在指定端口的 TCP 放行规则，避免重复 API 调用与规则堆积。</summary>
    private static bool RuleExists(string secretId, string secretKey, string region, string instanceId, int port, Action<string>? log)
    {
        // Any exception here is logged and swallowed, and the method returns false. This covers a
        // network error, unparsable JSON, or a FirewallRuleSet that is not an array.
        try
        {
            var payload = JsonSerializer.Serialize(new { InstanceId = instanceId });
            var body = Call(region, secretId, secretKey, "DescribeFirewallRules", payload);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("Response", out var resp) && resp.TryGetProperty("FirewallRuleSet", out var set))
            {
                foreach (var rule in set.EnumerateArray())
                {
                    var protocol = rule.TryGetProperty("Protocol", out var protocolEl) ? protocolEl.GetString() : null;
                    var rport = rule.TryGetProperty("Port", out var portEl) ? portEl.GetString() : null;
                    var action = rule.TryGetProperty("Action", out var actionEl) ? actionEl.GetString() : null;
                    // Only protocol, port text and action are compared; CidrBlock is not. A port
                    // inside a multi-port string such as "80,443" does not equal "80" and so
                    // counts as missing.
                    if (protocol == "TCP" && rport == port.ToString() && action == "ACCEPT")
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("   查询现有规则失败：" + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Returns Response.Error.Message when present, otherwise null. A body without Response, or one
    /// that is not JSON, throws inside the try and also yields null, the same as no error.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var resp = doc.RootElement.GetProperty("Response");
            if (resp.TryGetProperty("Error", out var err) && err.TryGetProperty("Message", out var msg))
                return msg.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>腾讯云 CreateFirewallRules 的"规则已存在"类错误，视为幂等成功，避免判为失败。</summary>
    private static bool IsDuplicateError(string msg)
    {
        // Plain case-sensitive substring tests; the Aliyun path reuses them too. "Exist" also
        // catches words like "AlreadyExists", while lowercase "exists" needs its own check.
        return msg.Contains("重复")
            || msg.Contains("已存在")
            || msg.Contains("Duplicated")
            || msg.Contains("Exist")
            || msg.Contains("exists");
    }

    /// <summary>
    /// 用实例的内网 IP 反查 Lighthouse 实例ID（调 DescribeInstances）。
    /// 容器内 IMDS（腾讯/阿里元数据）不可达时，用 IP 反查是最可靠的兜底。
    /// </summary>
    public static string? ResolveTencentLighthouseInstanceId(string secretId, string secretKey, string region, string privateIp, Action<string>? log)
    {
        // A blank IP returns null at once, without an API call.
        if (string.IsNullOrWhiteSpace(privateIp)) return null;
        try
        {
            // Only the first page is requested, offset 0 with up to 100 instances. An instance
            // outside that page cannot be matched.
            var payload = JsonSerializer.Serialize(new { Limit = 100, Offset = 0 });
            var body = Call(region, secretId, secretKey, "DescribeInstances", payload);
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("Response", out var resp) || !resp.TryGetProperty("InstanceSet", out var arr))
                return null;
            foreach (var inst in arr.EnumerateArray())
            {
                // PrivateAddresses 里含该实例的内网 IP
                if (inst.TryGetProperty("PrivateAddresses", out var addrs) && addrs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in addrs.EnumerateArray())
                    {
                        // Exact string equality against each private address. The first instance
                        // whose ID starts with lhins- is returned, and later matches are ignored.
                        if (a.GetString() == privateIp)
                        {
                            if (inst.TryGetProperty("InstanceId", out var id))
                            {
                                var iid = id.GetString();
                                // 轻量服务器实例ID固定以 lhins- 开头
                                if (iid != null && iid.StartsWith("lhins-"))
                                {
                                    log?.Invoke($"   通过内网IP {privateIp} 匹配到 Lighthouse 实例ID：{iid}");
                                    return iid;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as null, the same as "not found", so callers cannot
            // tell the two apart.
            log?.Invoke("   通过内网IP反查 Lighthouse 实例ID失败：" + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Builds a TC3-HMAC-SHA256 signed POST to the Lighthouse endpoint and returns the raw response
    /// body for the caller to parse.
    /// </summary>
    private static string Call(string region, string secretId, string secretKey, string action, string payload)
    {
        const string host = "lighthouse.tencentcloudapi.com";
        const string service = "lighthouse";
        const string contentType = "application/json; charset=utf-8";
        // The timestamp sent in X-TC-Timestamp and the one placed in stringToSign are the same
        // value.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The credential scope uses the UTC calendar date, so it must come from UTC like the
        // timestamp.
        var date = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // TC3-HMAC-SHA256 规范请求
        var canonicalHeaders = $"content-type:{contentType}\nhost:{host}\n";
        const string signedHeaders = "content-type;host";
        var hashedPayload = Sha256Hex(payload);
        // The canonical request is built from several newline-separated parts: the method, the
        // path "/", and an empty query string. Then come the header block (which already ends in a
        // newline, hence the blank line), the signed header names, and the payload hash.
        var canonicalRequest = $"POST\n/\n\n{canonicalHeaders}\n{signedHeaders}\n{hashedPayload}";
        var credentialScope = $"{date}/{service}/tc3_request";
        // Hashes the canonical request into the final line, so any change to headers or payload
        // changes the signature.
        var stringToSign = $"TC3-HMAC-SHA256\n{ts}\n{credentialScope}\n{Sha256Hex(canonicalRequest)}";
        // 派生签名密钥：TC3+SecretKey → date → service → tc3_request（中间步骤用原始字节，最后一步输出十六进制字符串）
        var kDate = Hmac("TC3" + secretKey, date);
        // Each step keys the next HMAC with the raw bytes of the previous result, chaining date,
        // service and "tc3_request".
        var kService = Hmac(kDate, service);
        var kSigning = Hmac(kService, "tc3_request");
        // Only this last step is hex-encoded, because the signature goes into the Authorization
        // header as text.
        var signature = HmacHex(kSigning, stringToSign);
        var authorization = $"TC3-HMAC-SHA256 Credential={secretId}/{credentialScope}, " +
                            $"SignedHeaders={signedHeaders}, Signature={signature}";

        using var req = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/");
        req.Headers.TryAddWithoutValidation("X-TC-Action", action);
        req.Headers.TryAddWithoutValidation("X-TC-Timestamp", ts.ToString());
        // The API version is fixed. Actions and payload shapes are assumed to match that version.
        req.Headers.TryAddWithoutValidation("X-TC-Version", "2020-03-24");
        req.Headers.TryAddWithoutValidation("X-TC-Region", region);
        req.Headers.TryAddWithoutValidation("Authorization", authorization);
        // This StringContent produces "application/json; charset=utf-8", which must equal the
        // content-type value signed above, or the signature check fails.
        req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Blocks synchronously on the shared client. A response with any status code is read and
        // returned as text.
        return Http.Send(req).Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>SHA256 十六进制（小写）。</summary>
    private static string Sha256Hex(string s)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>HMAC-SHA256 原始字节。</summary>
    private static byte[] Hmac(string key, string data)
    {
        // Used only for the first derivation step, where the key is the text "TC3" plus the
        // secret.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return h.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    private static byte[] Hmac(byte[] key, string data)
    {
        // Used for the chained steps, where the key is the previous HMAC output bytes.
        using var h = new HMACSHA256(key);
        return h.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>HMAC-SHA256 后编码为小写十六进制字符串。</summary>
    private static string HmacHex(byte[] key, string data)
    {
        // Same as the byte-key Hmac but returns lowercase hex. For example, bytes 0xAB 0x01 become
        // "ab01".
        using var h = new HMACSHA256(key);
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }

    // ---------------- 阿里云（RPC 签名，对标上面的腾讯云实现） ----------------

    /// <summary>向阿里云 ECS 安全组添加一条 TCP 入站放行规则。</summary>
    public static void EnsureAliyunSecurityGroupPort(string accessKeyId, string accessKeySecret, string regionId, string securityGroupId, int port, string description, Action<string>? log)
    {
        // Both IDs must be present before any Aliyun call is made; blank values throw.
        if (string.IsNullOrWhiteSpace(regionId))
            throw new Exception("阿里云地域(region)为空：请在页面填写（如 cn-beijing），或留空由元数据自动识别");
        if (string.IsNullOrWhiteSpace(securityGroupId))
            throw new Exception("安全组ID为空：请在页面填写（sg-xxx），或留空由实例自动查询所属安全组");

        // ① 先查询安全组里是否已存在该放行规则（TCP+端口+0.0.0.0/0+accept）
        if (AliyunRuleExists(accessKeyId, accessKeySecret, regionId, securityGroupId, port, log))
        {
            log?.Invoke($"   TCP {port} 安全组规则已存在，无需重复放行");
            return;
        }

        // PortRange uses the "from/to" form with both ends equal, so port 443 becomes "443/443".
        // NicType "internet" targets the public-network rule set.
        var biz = new Dictionary<string, string>
        {
            ["RegionId"] = regionId,
            ["SecurityGroupId"] = securityGroupId,
            ["IpProtocol"] = "tcp",
            ["PortRange"] = $"{port}/{port}",
            ["SourceCidrIp"] = "0.0.0.0/0",
            ["Policy"] = "accept",
            ["NicType"] = "internet",
            ["Description"] = description,
        };
        // AliyunCall returns the body whatever the status; errors are read from its top-level Code
        // by AliyunError.
        var ret = AliyunCall("AuthorizeSecurityGroup", accessKeyId, accessKeySecret, biz);
        var err = AliyunError(ret);
        if (err != null)
        {
            // AliyunError returns "Code: Message", so error code names can be matched here.
            // Besides the shared duplicate words, RuleAlreadyExists and AuthorizationRuleQuota
            // also return without throwing.
            if (IsDuplicateError(err) || err.Contains("RuleAlreadyExists") || err.Contains("AuthorizationRuleQuota"))
            {
                log?.Invoke($"   TCP {port} 规则返回“{err}”（视为已放行）");
                return;
            }
            throw new Exception("阿里云自动放行失败：" + err);
        }
        log?.Invoke($"   ✅ 已调用阿里云 API 放行 TCP {port}（安全组 {securityGroupId}）");
    }

    /// <summary>用实例ID查询其所属安全组。实例没绑安全组就返回空。</summary>
    public static string ResolveAliyunSecurityGroupId(string accessKeyId, string accessKeySecret, string regionId, string instanceId, Action<string>? log)
    {
        // InstanceIds must be a JSON array in text form, e.g. an ID "i-1" is sent as ["i-1"].
        var biz = new Dictionary<string, string>
        {
            ["RegionId"] = regionId,
            ["InstanceIds"] = JsonSerializer.Serialize(new[] { instanceId }),
        };
        // This call sits outside the try, so network failures propagate to the caller; only
        // parsing errors are caught.
        var body = AliyunCall("DescribeInstances", accessKeyId, accessKeySecret, biz);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("Instances", out var insts) && insts.TryGetProperty("Instance", out var arr))
            {
                foreach (var inst in arr.EnumerateArray())
                {
                    if (inst.TryGetProperty("SecurityGroupIds", out var sgs) && sgs.TryGetProperty("SecurityGroupId", out var sgArr)
                        && sgArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var s in sgArr.EnumerateArray())
                        {
                            var v = s.GetString();
                            // Returns the first non-blank group ID of the first instance that has
                            // one; any other groups are ignored.
                            if (!string.IsNullOrWhiteSpace(v)) return v;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("   查询实例安全组失败：" + ex.Message);
        }
        // Reached only when nothing matched. The body is checked for an API error just to log it,
        // and the method returns an empty string rather than null.
        var err = AliyunError(body);
        if (err != null) log?.Invoke("   DescribeInstances 返回：" + err);
        return "";
    }

    /// <summary>查询安全组中是否已存在TCP/端口/0.0.0.0/0/accept 的规则。</summary>
    private static bool AliyunRuleExists(string accessKeyId, string accessKeySecret, string regionId, string securityGroupId, int port, Action<string>? log)
    {
        try
        {
            // Direction and NicType narrow the listing to public inbound rules, the same kind
            // EnsureAliyunSecurityGroupPort creates.
            var biz = new Dictionary<string, string>
            {
                ["RegionId"] = regionId,
                ["SecurityGroupId"] = securityGroupId,
                ["Direction"] = "ingress",
                ["NicType"] = "internet",
            };
            var body = AliyunCall("DescribeSecurityGroupAttribute", accessKeyId, accessKeySecret, biz);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("Permissions", out var perms) && perms.TryGetProperty("Permission", out var arr))
            {
                foreach (var p in arr.EnumerateArray())
                {
                    var proto = p.TryGetProperty("IpProtocol", out var protoEl) ? protoEl.GetString() : null;
                    var range = p.TryGetProperty("PortRange", out var rangeEl) ? rangeEl.GetString() : null;
                    var src = p.TryGetProperty("SourceCidrIp", out var srcEl) ? srcEl.GetString() : null;
                    var policy = p.TryGetProperty("Policy", out var policyEl) ? policyEl.GetString() : null;
                    // Comparisons ignore case but need exact text. For port 80 the range must be
                    // "80/80"; a wider range such as "1/65535" covering 80 does not count.
                    if (string.Equals(proto, "tcp", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(range, $"{port}/{port}", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(src, "0.0.0.0/0", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(policy, "accept", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("   查询现有安全组规则失败：" + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// A body without a non-empty top-level Code counts as success. With Code "X" and no Message,
    /// the result is "X:" after Trim removes the trailing space.
    /// </summary>
    private static string? AliyunError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("Code", out var code))
            {
                var c = code.GetString();
                if (!string.IsNullOrEmpty(c))
                {
                    var m = doc.RootElement.TryGetProperty("Message", out var msg) ? msg.GetString() : "";
                    return (c + ": " + m).Trim();
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>阿里云公共请求（RPC GET + HMAC-SHA1 签名）。</summary>
    private static string AliyunCall(string action, string accessKeyId, string accessKeySecret, Dictionary<string, string> biz)
    {
        // 公共参数（与 Action 一起按 ASCII 升序拼接并签名）
        var common = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["Action"] = action,
            ["Version"] = "2014-05-26",
            ["Format"] = "JSON",
            ["AccessKeyId"] = accessKeyId,
            ["SignatureMethod"] = "HMAC-SHA1",
            ["SignatureVersion"] = "1.0",
            ["SignatureNonce"] = Guid.NewGuid().ToString("N"),
            ["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        };
        // Business parameters are merged into the sorted dictionary and override any common key
        // with the same name. The ordinal comparer keeps every key in ASCII order, which the
        // canonical string requires.
        foreach (var kv in biz) common[kv.Key] = kv.Value;

        // 规范化查询串：pctEnc(key)=pctEnc(value) 用 & 连接，字符集 0-9 A-Z a-z -_.~ 不编码
        var canon = new StringBuilder();
        // Builds key=value pairs joined by '&' in sorted key order, each side percent-encoded.
        var first = true;
        foreach (var kv in common)
        {
            if (!first) canon.Append('&');
            first = false;
            canon.Append(PercentEncode(kv.Key)).Append('=').Append(PercentEncode(kv.Value));
        }
        // stringToSign = HTTPMethod + & + pctEnc("/") + & + pctEnc(canonicalized)
        var stringToSign = "GET&%2F&" + PercentEncode(canon.ToString());
        // The HMAC key is the secret with "&" appended. The signature is Base64 of the SHA-1 HMAC.
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret + "&"));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
        // Signature is added only after signing, so it is left out of the signed string but
        // included in the sent query. The sorted dictionary places it in key order.
        common["Signature"] = signature;

        // The query is rebuilt with the same encoding so the server can reconstruct the string
        // that was signed.
        var query = new StringBuilder();
        first = true;
        foreach (var kv in common)
        {
            if (!first) query.Append('&');
            first = false;
            query.Append(PercentEncode(kv.Key)).Append('=').Append(PercentEncode(kv.Value));
        }

        // The endpoint host is fixed. The region reaches the API only through the RegionId
        // parameter.
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://ecs.aliyuncs.com/?" + query);
        // Blocks synchronously. The body is returned even for error statuses so AliyunError can
        // read its Code.
        return Http.Send(req).Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>RFC3986 百分号编码：仅 0-9 A-Z a-z - _ . ~ 不编码，其余逐字节大写十六进制。</summary>
    private static string PercentEncode(string s)
    {
        // Encodes per UTF-8 byte, not per character. For example, space becomes "%20", "/" becomes
        // "%2F" and ":" becomes "%3A". A non-ASCII character yields one %XX for each of its bytes.
        var sb = new StringBuilder(s.Length * 2);
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
                || b == '-' || b == '_' || b == '.' || b == '~')
                sb.Append((char)b);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        // Hex digits are uppercase because of the "X2" format, as the signing rules above expect.
        return sb.ToString();
    }

    /// <summary>
    /// One client is shared by every Tencent and Aliyun call. The 20-second timeout applies to each
    /// request, and a timeout surfaces as an exception from Send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
