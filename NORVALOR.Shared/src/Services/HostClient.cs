/*
 * Wraps the host's HTTP API for a client: health checks, browsing, transferring and managing files
 * in a shared directory, share short links, and a recycle bin. Most calls build a URL from
 * BaseUrl, escape each query value, append the shared password through Pwd, and send through
 * _http, whose default headers carry the token set by SetAuthToken. Typed reads go through
 * GetJsonAsync, which throws on failure, while the mutating calls catch everything and return an
 * (ok, msg) tuple or null. Host, Port, FullBase, SharedPassword and the token are read on each
 * call, so changes apply to the next request.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NORVALOR.Shared.Services;

/// <summary>访问主机侧 HostApi 的 HTTP 客户端。</summary>
public class HostClient
{
    /// <summary>
    /// One HttpClient is reused for every call except uploads; the 15-second timeout applies to
    /// whole requests, so long downloads can be cut off by it too.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Used for uploads only, with no overall timeout.</summary>
    private readonly HttpClient _uploadHttp = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Host and Port are used only while FullBase is null, empty or whitespace.
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8080;

    /// <summary>完整地址（优先）：如 "http://203.0.113.10:889"；为空则用 Host:Port</summary>
    public string? FullBase { get; set; }

    /// <summary>主机访问地址；FullBase 优先</summary>
    public string BaseUrl => string.IsNullOrWhiteSpace(FullBase)
        ? $"http://{Host}:{Port}"
        : FullBase.TrimEnd('/');

    /// <summary>
    /// Only HealthAsync writes this flag; the other calls leave it unchanged whether they succeed
    /// or fail.
    /// </summary>
    public bool IsReachable { get; set; }

    /// <summary>共享口令（非空时请求附带 ?pwd=）</summary>
    public string? SharedPassword { get; set; }

    // ---------------- 账号认证（持久登录）----------------

    /// <summary>登录后获得的 token（X-Auth-Token）</summary>
    public string? AuthToken { get; set; }

    /// <summary>设置/清空 token，同步到 DefaultRequestHeaders（清空时删除该头）。</summary>
    public void SetAuthToken(string? token)
    {
        // A blank or whitespace token is stored as null, so the header below is removed rather
        // than sent empty.
        AuthToken = string.IsNullOrWhiteSpace(token) ? null : token;
        // The old header is removed first because Add on an existing custom header appends another
        // value instead of replacing it.
        if (_http.DefaultRequestHeaders.Contains("X-Auth-Token"))
            _http.DefaultRequestHeaders.Remove("X-Auth-Token");
        // Only _http is changed here; _uploadHttp has no default header, so UploadAsync attaches
        // the token per request.
        if (AuthToken != null)
            _http.DefaultRequestHeaders.Add("X-Auth-Token", AuthToken);
    }

    /// <summary>
    /// Appends the escaped password as the last query parameter, choosing '&amp;' when the URL
    /// already has a query: "/api/files?path=a" becomes "/api/files?path=a&amp;pwd=…", while "/x"
    /// becomes "/x?pwd=…". With no password the URL is returned unchanged.
    /// </summary>
    private string Pwd(string url)
    {
        if (string.IsNullOrWhiteSpace(SharedPassword)) return url;
        return url + (url.Contains('?') ? "&" : "?") + "pwd=" + Uri.EscapeDataString(SharedPassword);
    }

    /// <summary>
    /// Sends no pwd parameter. Succeeds only if the JSON body deserializes to a non-null HealthDto,
    /// and rethrows every failure after recording reachability.
    /// </summary>
    public async Task<HealthDto> HealthAsync(string? device = null, string? user = null, string? version = null)
    {
        try
        {
            // 携带设备/用户/版本（可选）
            string url = "/api/health";
            var queryParts = new List<string>();
            // Blank arguments are skipped; e.g. only device "pc 1" gives
            // "/api/health?device=pc%201", and no '?' is added when all three are blank.
            if (!string.IsNullOrWhiteSpace(device)) queryParts.Add("device=" + Uri.EscapeDataString(device));
            if (!string.IsNullOrWhiteSpace(user)) queryParts.Add("user=" + Uri.EscapeDataString(user));
            if (!string.IsNullOrWhiteSpace(version)) queryParts.Add("version=" + Uri.EscapeDataString(version));
            if (queryParts.Count > 0) url += "?" + string.Join("&", queryParts);
            var dto = await GetJsonAsync<HealthDto>(url);
            IsReachable = true;
            return dto;
        }
        catch
        {
            // Any exception, including a bad status or unparsable JSON, marks the host unreachable
            // before rethrowing.
            IsReachable = false;
            throw;
        }
    }

    /// <summary>
    /// Returns the ShareRoot value from the response, or null for any failure, since
    /// EnsureSuccessStatusCode throws into the catch. No pwd parameter is added.
    /// </summary>
    public async Task<string?> SetShareRootAsync(string path)
    {
        try
        {
            string url = $"{BaseUrl}/api/admin/share-root?path={Uri.EscapeDataString(path)}";
            using var resp = await _http.PostAsync(url, null);
            resp.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<ShareRootDto>(await resp.Content.ReadAsStringAsync(), JsonOpts)?.ShareRoot;
        }
        catch { return null; }
    }

    /// <summary>列出指定相对路径下的文件与文件夹（path 空 = 根）。</summary>
    public async Task<List<FileItemDto>> ListFilesAsync(string path = "")
        => await GetJsonAsync<List<FileItemDto>>(Pwd($"/api/files?path={Uri.EscapeDataString(path)}"));

    /// <summary>按 share-relative 相对路径下载文件，progress = (已下载, 总长；长度未知为 0)</summary>
    public async Task<(bool ok, string msg)> DownloadAsync(string relPath, string savePath, IProgress<(long done, long total)>? progress = null)
    {
        try
        {
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered whole in
            // memory, though the 15-second client timeout still covers the request.
            using var resp = await _http.GetAsync(
                Pwd($"{BaseUrl}/api/files/download?path={Uri.EscapeDataString(relPath)}"),
                HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            // When the server sends no Content-Length, total is reported as 0, so progress
            // consumers must treat 0 as unknown length.
            long total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            // File.Create overwrites an existing file; if the transfer throws, the partly written
            // file is left in place and the message is returned.
            await using var dst = File.Create(savePath);
            var buf = new byte[81920];
            long done = 0;
            int read;
            // Each report follows a write of at most 81,920 bytes, so done grows by the actual
            // read size; with a known length the last report has done equal to total.
            while ((read = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, read));
                done += read;
                progress?.Report((done, total));
            }
            return (true, "ok");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>把 PC 上的物理文件以流的形式上传到 dir（相对路径）。</summary>
    public async Task<(bool ok, string msg)> UploadAsync(string dir, string filePath, IProgress<(long done, long total)>? progress = null)
    {
        try
        {
            // Only the file name is sent as name; the local directory part never reaches the
            // server.
            var fi = new FileInfo(filePath);
            string fileName = fi.Name;
            string url = Pwd($"{BaseUrl}/api/files/upload?path={Uri.EscapeDataString(dir)}&name={Uri.EscapeDataString(fileName)}");
            await using var fs = File.OpenRead(filePath);
            using var content = new StreamContent(fs);
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // Needed because _uploadHttp does not carry the token header that SetAuthToken puts on
            // _http.
            if (AuthToken != null) req.Headers.Add("X-Auth-Token", AuthToken);
            using var resp = await _uploadHttp.SendAsync(req);
            // Progress is reported once, after the response arrives, as (length, length); there
            // are no intermediate reports and the report is made even when the status is an error.
            progress?.Report((fi.Length, fi.Length));
            if (!resp.IsSuccessStatusCode)
            {
                // On an error status the response body text becomes the returned message.
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>在主机共享目录下新建文件夹（path=父相对路径，name=文件夹名）。</summary>
    public async Task<(bool ok, string msg)> MkdirAsync(string path, string name)
    {
        try
        {
            // Both the parent path and the new folder name travel as escaped query values, with an
            // empty POST body.
            string url = Pwd($"{BaseUrl}/api/files/mkdir?path={Uri.EscapeDataString(path)}&name={Uri.EscapeDataString(name)}");
            using var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
            {
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>删除共享目录下的文件或文件夹（相对路径）。</summary>
    public async Task<(bool ok, string msg)> DeleteAsync(string path)
    {
        try
        {
            string url = Pwd($"{BaseUrl}/api/files/delete?path={Uri.EscapeDataString(path)}");
            // A failed status returns the server's body text; only exceptions return the exception
            // message.
            using var resp = await _http.DeleteAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>重命名共享目录下的文件或文件夹。</summary>
    public async Task<(bool ok, string msg)> RenameAsync(string path, string name)
    {
        try
        {
            string url = Pwd($"{BaseUrl}/api/files/rename?path={Uri.EscapeDataString(path)}&name={Uri.EscapeDataString(name)}");
            using var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
            {
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>打包下载文件夹（path 为相对路径）为 zip，progress=(已下载,总长)。</summary>
    public async Task<(bool ok, string msg)> DownloadZipAsync(string path, string savePath, IProgress<(long done, long total)>? progress = null)
    {
        try
        {
            // Uses the same streaming loop as DownloadAsync; if the server sends no
            // Content-Length, total stays 0 throughout.
            using var resp = await _http.GetAsync(
                Pwd($"{BaseUrl}/api/files/zip?path={Uri.EscapeDataString(path)}"),
                HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                string err = await resp.Content.ReadAsStringAsync();
                return (false, err);
            }
            long total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(savePath);
            var buf = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, read));
                done += read;
                progress?.Report((done, total));
            }
            return (true, "ok");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>为相对路径生成分享短链。返回短码，失败 null。</summary>
    public async Task<string?> ShortenShareAsync(string relPath, string visibility, int expireSeconds)
    {
        try
        {
            // Serialized with default options rather than JsonOpts, so the property names go out
            // as Path, Visibility and ExpireSeconds. No pwd parameter is added to this request.
            string body = JsonSerializer.Serialize(new { Path = relPath, Visibility = visibility, ExpireSeconds = expireSeconds });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{BaseUrl}/api/share/shorten", content);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Either casing of the code property is accepted; a non-string value makes GetString
            // throw, which the catch turns into null.
            if (doc.RootElement.TryGetProperty("Code", out var code) || doc.RootElement.TryGetProperty("code", out code))
                return code.GetString();
            return null;
        }
        catch { return null; }
    }

    /// <summary>解析短码，返回分享信息。失败 null。不走 ?pwd=。</summary>
    public async Task<ShareResolveDto?> ResolveShareAsync(string code)
    {
        try
        {
            // A blank code returns null without sending a request.
            if (string.IsNullOrWhiteSpace(code)) return null;
            string url = $"{BaseUrl}/api/share/resolve?code={Uri.EscapeDataString(code)}";
            using var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var dto = JsonSerializer.Deserialize<ShareResolveDto>(await resp.Content.ReadAsStringAsync(), JsonOpts);
            // A null result or one whose Ok is false both yield null, so callers see only
            // successful resolutions.
            return dto is { Ok: true } ? dto : null;
        }
        catch { return null; }
    }

    /// <summary>列出当前目录下的回收站内容。</summary>
    public async Task<List<FileItemDto>> ListRecycleAsync(string path)
        => await GetJsonAsync<List<FileItemDto>>(Pwd($"/api/files/recycle?path={Uri.EscapeDataString(path)}"));

    /// <summary>按回收站名还原。</summary>
    public async Task<(bool ok, string msg)> RestoreRecycleAsync(string path)
    {
        try
        {
            // The path names the recycle-bin entry to restore, sent as an escaped query value with
            // an empty POST body.
            string url = Pwd($"{BaseUrl}/api/files/recycle/restore?path={Uri.EscapeDataString(path)}");
            using var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
                return (false, await resp.Content.ReadAsStringAsync());
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>清空当前目录下回收站。</summary>
    public async Task<(bool ok, string msg)> EmptyRecycleAsync(string path)
    {
        try
        {
            // On an error status the server's body text is returned as the message.
            string url = Pwd($"{BaseUrl}/api/files/recycle/empty?path={Uri.EscapeDataString(path)}");
            using var resp = await _http.PostAsync(url, null);
            if (!resp.IsSuccessStatusCode)
                return (false, await resp.Content.ReadAsStringAsync());
            return (true, "ok");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Expects url to be a path starting with '/', which is appended to BaseUrl. Throws
    /// HttpRequestException on a non-success status and InvalidOperationException when the body
    /// deserializes to null; ListFilesAsync and ListRecycleAsync pass these straight to their
    /// callers.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(string url) where T : class
    {
        using var resp = await _http.GetAsync(BaseUrl + url);
        resp.EnsureSuccessStatusCode();
        var dto = JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(), JsonOpts);
        if (dto == null) throw new InvalidOperationException("响应解析失败");
        return dto;
    }

    // 主机 HostApi 返回的 JSON 是 camelCase（如 currentSession.shareRoot）。
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
