/*
 * Resolves, loads, downloads and uploads person avatar images kept as files. LocalPath maps a
 * person's Avatar file name to the install folder's built-in copy when the name starts with
 * "avatar_" and that file exists, and otherwise to the per-user cache folder. GetLocalImage
 * decodes that file for display. PrefetchAsync and DownloadAsync fill the cache from the host over
 * HTTP, and a batch raises Downloaded once if anything was stored. UploadAsync copies the chosen
 * picture into the cache first and sends it to the host when the remote store is on. Only if that
 * succeeds does it write the new name to the person and save the people list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using LanCollab.Desktop.Models;

namespace LanCollab.Desktop.Services
{
    /// <summary>人员头像管理：缓存目录同步头像文件，供列表/标签显示使用。</summary>
    public sealed class AvatarService
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so all callers share one HttpClient
        /// and one Downloaded event.
        /// </summary>
        public static AvatarService Instance { get; } = new();

        /// <summary>
        /// One HttpClient is reused for every download and upload. A request that takes longer than
        /// 20 seconds throws, and each caller's catch turns that into a failure result.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

        private AvatarService() { }

        /// <summary>内置头像目录（安装目录下 Assets/Avatars）。</summary>
        public static string BuiltInDir => Path.Combine(AppContext.BaseDirectory, "Assets", "Avatars");

        /// <summary>本地头像缓存目录。</summary>
        public string CacheDir => Path.Combine(SettingsService.Instance.AppDataFolder, "avatars");

        /// <summary>头像文件名对应的本地路径（缓存或内置）。</summary>
        public string LocalPath(PersonItem p)
        {
            // A null person, or one whose HasImageAvatar is not true, yields an empty string,
            // which every caller in this class treats as "no local file".
            if (p?.HasImageAvatar != true) return "";
            // GetFileName drops any directory part of Avatar, so only a bare name is ever joined
            // to a folder; for example "x/avatar_3.png" becomes "avatar_3.png".
            string name = Path.GetFileName(p.Avatar);
            if (name.Length == 0) return "";
            // 内置头像优先用安装目录里的文件
            if (name.StartsWith("avatar_", StringComparison.OrdinalIgnoreCase))
            {
                string builtin = Path.Combine(BuiltInDir, name);
                // If the built-in file is absent, an "avatar_" name falls through to the cache
                // folder, so it can still be downloaded and shown from there.
                if (File.Exists(builtin)) return builtin;
            }
            return Path.Combine(CacheDir, name);
        }

        /// <summary>若本地已缓存则返回可显示的图像源，否则 null（调用方应触发下载）。</summary>
        public System.Windows.Media.ImageSource GetLocalImage(PersonItem p)
        {
            string path = LocalPath(p);
            // A missing path or file returns null, so a bound image shows nothing until a download
            // fills the cache.
            if (path.Length == 0 || !File.Exists(path)) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit and does not keep it open afterwards,
                // so a later download can overwrite the cached file.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // The image is decoded at 128 pixels wide, and the height keeps the aspect ratio;
                // this keeps memory small for list and tag sizes.
                bmp.DecodePixelWidth = 128;
                bmp.EndInit();
                // Freezing makes the bitmap immutable, so it can be used from threads other than
                // the one that loaded it.
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                // A corrupt or partly written file gives null, the same result as a missing file.
                return null;
            }
        }

        /// <summary>
        /// Raised by PrefetchAsync at most once per call, and only when at least one download in
        /// that call succeeded.
        /// </summary>
        public event Action? Downloaded;

        /// <summary>批量预取本地没有图片的头像（例如刚开启 HTTP 后把现有自定义头像拉到本地）。</summary>
        public async Task PrefetchAsync(IEnumerable<PersonItem> people)
        {
            bool changed = false;
            // ToList takes a snapshot before the awaits, so a change to the source collection
            // during downloads cannot break the loop.
            foreach (PersonItem p in people.ToList())
            {
                if (!p.HasImageAvatar) continue;
                string path = LocalPath(p);
                // People whose file is already local are skipped. The rest are downloaded one
                // after another, not in parallel.
                if (path.Length > 0 && File.Exists(path)) continue;
                if (await DownloadAsync(p)) changed = true;
            }
            if (changed) Downloaded?.Invoke();
        }

        public async Task<bool> DownloadAsync(PersonItem p)
        {
            try
            {
                // Only the bare file name is sent, escaped as a path segment, and the auth token
                // is escaped into the query string.
                string name = Path.GetFileName(p.Avatar);
                string url = $"{NorvalorApiClient.Instance.BaseHttpUrl}/api/avatar/{Uri.EscapeDataString(name)}?token={Uri.EscapeDataString(NorvalorApiClient.Instance.AuthToken)}";
                byte[] data = await _http.GetByteArrayAsync(url);
                // An empty body counts as a failure and nothing is written.
                if (data.Length == 0) return false;
                Directory.CreateDirectory(CacheDir);
                // The file is written to LocalPath, the same path GetLocalImage reads, so the next
                // conversion finds it.
                await File.WriteAllBytesAsync(LocalPath(p), data);
                return true;
            }
            catch
            {
                // Network errors, non-success HTTP statuses (GetByteArrayAsync throws on them) and
                // file errors all return false instead of throwing.
                return false;
            }
        }

        /// <summary>上传自定义头像：经 HTTP 传给主机并同步到主机数据目录，再写入人员资料。</summary>
        public async Task<(bool ok, string? error, string avatarFile)> UploadAsync(PersonItem p, string sourceFile)
        {
            // Every failure result carries the person's current Avatar, so callers can keep
            // showing the old picture.
            if (!File.Exists(sourceFile)) return (false, "图片文件不存在", p.Avatar);
            string ext = Path.GetExtension(sourceFile).ToLowerInvariant();
            // Any other extension is relabelled ".png"; the bytes themselves are copied unchanged,
            // not converted.
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".webp") ext = ".png";
            // The new name has the form custom_{account}_{local time to the second}{ext}, so
            // repeated uploads by one person normally get distinct names.
            string avatarFile = $"custom_{p.Account}_{DateTime.Now:yyyyMMddHHmmss}{ext}";

            // 先存一份本地缓存，界面立刻生效
            try
            {
                Directory.CreateDirectory(CacheDir);
                // The overwrite flag is true, so an existing cache file with the same name is
                // replaced.
                File.Copy(sourceFile, Path.Combine(CacheDir, avatarFile), true);
            }
            catch (Exception ex)
            {
                return (false, "保存本地缓存失败: " + ex.Message, p.Avatar);
            }

            string? error = null;
            // When the remote store is off, the local copy alone counts as success and error stays
            // null.
            if (AppDataService.Instance.UseRemoteStore)
            {
                try
                {
                    using var form = new MultipartFormDataContent();
                    form.Add(new StringContent(p.Account ?? ""), "account");
                    // The source stream stays open until the request has been sent and is disposed
                    // when the try block ends.
                    await using var fs = File.OpenRead(sourceFile);
                    var fileContent = new StreamContent(fs);
                    form.Add(fileContent, "file", avatarFile);
                    string url = $"{NorvalorApiClient.Instance.BaseHttpUrl}/api/avatar/upload";
                    using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
                    string token = NorvalorApiClient.Instance.AuthToken;
                    // The token header is added only when a token exists.
                    if (token.Length > 0) req.Headers.Add("X-Auth-Token", token);
                    using var resp = await _http.SendAsync(req);
                    // The status code is not checked first. The JSON body alone decides the
                    // outcome, and the status only appears in the message of the last branch.
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    // The host may rename the file; its returned avatar name wins over the local
                    // one when ok is true.
                    if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                        && doc.RootElement.TryGetProperty("avatar", out var av))
                    {
                        // A null "avatar" value keeps the locally generated name.
                        avatarFile = av.GetString() ?? avatarFile;
                    }
                    else if (doc.RootElement.TryGetProperty("error", out var err))
                    {
                        error = err.GetString() ?? "上传失败";
                    }
                    else
                    {
                        // A reply without ok or error is reported by its HTTP status code; a body
                        // that is not JSON throws and lands in the catch below.
                        error = $"上传失败（HTTP {(int)resp.StatusCode}）";
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, connection errors and non-JSON replies end here. The cached copy
                    // stays on disk, but the person is not updated.
                    error = "上传主机失败: " + ex.Message;
                }
            }

            // The person's Avatar changes and the people list is saved only after full success;
            // any error leaves both untouched.
            if (error == null)
            {
                p.Avatar = avatarFile;
                AppDataService.Instance.SavePeople();
            }
            // avatarFile is returned even on failure and then holds the newly generated (unused)
            // name, not the person's current one.
            return (error == null, error, avatarFile);
        }
    }
}
