/*
 * Exercises the file endpoints of a running server through the shared LoggedInCloud fixture, whose
 * Http client carries a login and whose Anon client does not. Private helpers upload raw bytes,
 * read a folder's entry names from the JSON listing, and send requests with an HTML Accept header
 * the way a browser would. The tests cover the recycle bin, zipping a folder, short share links
 * and signed long links. xUnit hands one fixture to every test in the class, so all tests write
 * into the same share root, and each uses its own file and folder names.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace NORVALOR.Tests;

/// <summary>Shared files, the recycle bin, folder zips and share links on a running NORVALOR.Cloud.</summary>
public class ServerFilesTests(LoggedInCloud cloud) : IClassFixture<LoggedInCloud>
{
    /// <summary>
    /// Posts the bytes as the raw request body, with the folder and file name escaped into the
    /// query, and fails the test unless the server answers 200.
    /// </summary>
    private async Task Upload(string folder, string name, byte[] data)
    {
        var r = await cloud.Http.PostAsync($"/api/files/upload?path={Uri.EscapeDataString(folder)}&name={Uri.EscapeDataString(name)}", new ByteArrayContent(data));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
    }

    /// <summary>
    /// Returns the Name of each entry in the order the server lists them, so callers can assert
    /// that order.
    /// </summary>
    private async Task<string[]> Names(string folder)
        => (await LoggedInCloud.Get(cloud.Http, "/api/files?path=" + Uri.EscapeDataString(folder)))
            .EnumerateArray().Select(e => e.GetProperty("Name").GetString()!).ToArray();

    /// <summary>
    /// Asking for text/html makes the share and download routes answer with a page instead of the
    /// bare file, as the link tests below check.
    /// </summary>
    private static async Task<HttpResponseMessage> Browser(HttpClient c, string url)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("text/html");
        return await c.SendAsync(req);
    }

    [Fact]
    public async Task Mkdir_upload_list_download_with_range_and_rename()
    {
        // An empty path with a name holding a slash creates both docs and docs/sub in one call.
        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/mkdir?path=&name=docs/sub", null)).StatusCode);
        await Upload("docs", "a.txt", Encoding.UTF8.GetBytes("hello world"));
        // sub comes before a.txt although a.txt sorts first, so the listing puts folders ahead of
        // files.
        Assert.Equal(new[] { "sub", "a.txt" }, await Names("docs"));

        // Downloads here go through the Anon client, so a plain path download needs no token.
        Assert.Equal("hello world", await cloud.Anon.GetStringAsync("/api/files/download?path=docs/a.txt"));
        var req = new HttpRequestMessage(HttpMethod.Get, "/api/files/download?path=docs/a.txt");
        // The range is inclusive: bytes 6 through 10 of "hello world" are "world", answered with
        // 206.
        req.Headers.Range = new RangeHeaderValue(6, 10);
        var part = await cloud.Anon.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("world", await part.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/rename?path=docs/a.txt&name=b.txt", null)).StatusCode);
        Assert.Equal(new[] { "sub", "b.txt" }, await Names("docs"));
        // A path that climbs out of the share root with ".." is refused with 400 instead of being
        // served.
        Assert.Equal(HttpStatusCode.BadRequest, (await cloud.Anon.GetAsync("/api/files/download?path=../hostdb.json")).StatusCode);
    }

    [Fact]
    public async Task Delete_moves_into_the_recycle_bin_which_restores_and_empties()
    {
        await Upload("", "rb.txt", [1]);
        await Upload("", "rb2.txt", [2]);
        // Delete answers 200 but moves the file into .recycle under the share root instead of
        // removing it.
        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.DeleteAsync("/api/files/delete?path=rb.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.DeleteAsync("/api/files/delete?path=rb2.txt")).StatusCode);
        Assert.DoesNotContain("rb.txt", await Names(""));
        var bin = await LoggedInCloud.Get(cloud.Http, "/api/files/recycle?path=.recycle");
        Assert.Contains(bin.EnumerateArray(), e => e.GetProperty("Name").GetString() == "rb.txt");

        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/recycle/restore?path=.recycle/rb.txt", null)).StatusCode);
        Assert.Contains("rb.txt", await Names(""));
        // Restore only accepts paths inside .recycle, so a plain share path gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await cloud.Http.PostAsync("/api/files/recycle/restore?path=rb.txt", null)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/recycle/empty?path=.recycle", null)).StatusCode);
        // This is checked on disk: emptying leaves nothing in .recycle, including rb2.txt, which
        // was never restored.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(cloud.ShareRoot, ".recycle")));
    }

    [Fact]
    public async Task Zip_of_a_folder_holds_its_whole_tree()
    {
        // 100,000 random bytes make any truncation or corruption inside the zip show up in the
        // byte comparison.
        var data = RandomNumberGenerator.GetBytes(100_000);
        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/mkdir?path=&name=z/n1/n2", null)).StatusCode);
        await Upload("z/n1/n2", "中文.bin", data);
        await Upload("z", "top.txt", [65]);
        using var zip = new ZipArchive(new MemoryStream(await cloud.Anon.GetByteArrayAsync("/api/files/zip?path=z")));
        // Entry names are relative to the zipped folder, with no leading "z/", and keep the
        // non-ASCII file name intact. They are sorted here because the order inside the archive is
        // not asserted.
        Assert.Equal(new[] { "n1/n2/中文.bin", "top.txt" }, zip.Entries.Select(e => e.FullName).Order());
        using var ms = new MemoryStream();
        zip.GetEntry("n1/n2/中文.bin")!.Open().CopyTo(ms);
        Assert.Equal(data, ms.ToArray());
    }

    [Fact]
    public async Task Short_links_resolve_show_a_card_and_download_company_links_need_login()
    {
        await Upload("", "share.txt", Encoding.UTF8.GetBytes("shared"));
        // Visibility "all" with a one-hour expiry; the Code in the reply is the key used under
        // /s/.
        var code = (await LoggedInCloud.Post(cloud.Http, "/api/share/shorten", new { Path = "share.txt", Visibility = "all", ExpireSeconds = 3600 })).GetProperty("Code").GetString()!;
        var res = await LoggedInCloud.Get(cloud.Http, "/api/share/resolve?code=" + code);
        Assert.Equal("share.txt", res.GetProperty("Name").GetString());
        Assert.False(res.GetProperty("IsDirectory").GetBoolean());
        // The link is persisted in share_links.json under the data root, not only held in memory.
        Assert.Contains(code, File.ReadAllText(Path.Combine(cloud.Server.DataRoot, "share_links.json")));

        // An HTML request for /s/{code} returns a card page that names the file and links to the
        // ?dl=1 download.
        var card = await (await Browser(cloud.Anon, "/s/" + code)).Content.ReadAsStringAsync();
        Assert.Contains("share.txt", card);
        Assert.Contains($"/s/{code}?dl=1", card);
        Assert.Equal("shared", await (await Browser(cloud.Anon, $"/s/{code}?dl=1")).Content.ReadAsStringAsync());
        // GetStringAsync throws on a non-success status, so an unknown code is answered
        // successfully with a page carrying the invalid-link text.
        Assert.Contains("链接无效", await cloud.Anon.GetStringAsync("/s/nosuchcode00"));
        // Shortening a path that does not exist answers with ok set to false.
        Assert.False((await LoggedInCloud.Post(cloud.Http, "/api/share/shorten", new { Path = "none.txt" })).GetProperty("ok").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await cloud.Http.PostAsync("/api/files/mkdir?path=&name=co", null)).StatusCode);
        var co = (await LoggedInCloud.Post(cloud.Http, "/api/share/shorten", new { Path = "co", Visibility = "company" })).GetProperty("Code").GetString()!;
        // A company link refuses an anonymous download with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Anon.GetAsync($"/s/{co}?dl=1")).StatusCode);
        // The login token passed as a query parameter unlocks the link, and because co is a folder
        // the download comes back as a zip.
        var folder = await cloud.Anon.GetAsync($"/s/{co}?dl=1&token={cloud.Token}");
        Assert.Equal("application/zip", folder.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Signed_long_links_check_the_signature_visibility_and_expiry()
    {
        await Upload("", "long.txt", Encoding.UTF8.GetBytes("long"));
        // Builds a long link whose sig is the lowercase hex HMAC-SHA256, keyed by the fixture's
        // share secret, over "visibility|exp|long.txt". signAs lets the signed visibility differ
        // from the one placed in the URL.
        string Url(string v, long exp, string? signAs = null)
        {
            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(cloud.ShareSigSecret));
            var sig = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"{signAs ?? v}|{exp}|long.txt"))).ToLowerInvariant();
            return $"/api/files/download?path=long.txt&v={v}&exp={exp}&sig={sig}";
        }
        var later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        Assert.Equal("long", await cloud.Anon.GetStringAsync(Url("all", later)));
        // A browser request on a valid link gets a page that links back with raw=1 instead of the
        // file itself.
        Assert.Contains("raw=1", await (await Browser(cloud.Anon, Url("all", later))).Content.ReadAsStringAsync());
        // The URL says company but the signature covers all, and that mismatch gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await cloud.Anon.GetAsync(Url("company", later, signAs: "all"))).StatusCode);
        // With a correct signature, company visibility still needs a login: 401 anonymously, the
        // content through the Http client on the next line.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Anon.GetAsync(Url("company", later))).StatusCode);
        Assert.Equal("long", await cloud.Http.GetStringAsync(Url("company", later)));
        var expired = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        // An exp one minute in the past gives 410 Gone even though the signature matches.
        Assert.Equal(HttpStatusCode.Gone, (await cloud.Anon.GetAsync(Url("all", expired))).StatusCode);
    }
}
