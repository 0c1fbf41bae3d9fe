/*
 * Tests the data API of a running cloud server through the shared LoggedInCloud fixture, mostly as
 * the admin via its Http client. Get and Post wrap the fixture helpers, and Ids extracts the Id of
 * each row in a JSON array in order. Tests use it to compare both row membership and row order.
 * Tables are written by posting a whole array, and the fixture persists across tests, so writes to
 * the same table in one test can affect another.
 */
using System.Net;
using System.Text.Json;

namespace NORVALOR.Tests;

/// <summary>Data tables, projects, chat and conversations on a running NORVALOR.Cloud.</summary>
public class ServerDataTests(LoggedInCloud cloud) : IClassFixture<LoggedInCloud>
{
    private Task<JsonElement> Get(string path) => LoggedInCloud.Get(cloud.Http, path);
    private Task<JsonElement> Post(string path, object body) => LoggedInCloud.Post(cloud.Http, path, body);
    /// <summary>
    /// Keeps array order. A row without an Id property makes GetProperty throw.
    /// </summary>
    private static string[] Ids(JsonElement rows) => rows.EnumerateArray().Select(r => r.GetProperty("Id").GetString()!).ToArray();

    [Fact]
    public async Task Tables_are_read_and_replaced_and_an_unknown_table_is_refused()
    {
        // The posted array must come back as exactly d1, both from its own table and inside the
        // Departments field of /api/data/all.
        Assert.True((await Post("/api/data/departments", new[] { new { Id = "d1", Name = "研发部", SortOrder = 1 } })).GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "d1" }, Ids(await Get("/api/data/departments")));
        var all = await Get("/api/data/all");
        Assert.Equal(new[] { "d1" }, Ids(all.GetProperty("Departments")));
        // ChatMessages must be an array in the combined reply even though this test wrote no
        // messages.
        Assert.Equal(JsonValueKind.Array, all.GetProperty("ChatMessages").ValueKind);

        // An unknown table name gives 400 for both GET and POST. Without a token, /api/data/all
        // gives 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await cloud.Http.GetAsync("/api/data/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await cloud.Http.PostAsync("/api/data/nope", new StringContent("[]"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Anon.GetAsync("/api/data/all")).StatusCode);
    }

    [Fact]
    public async Task Chat_messages_after_a_time_are_only_the_newer_ones()
    {
        // Two messages in conversation ca, one day apart. The after value below lies between their
        // times.
        await Post("/api/data/chatmessages", new[]
        {
            new { Id = "a1", ConversationId = "ca", Sender = "admin", Text = "old", Time = "2026-01-01 10:00:00" },
            new { Id = "a2", ConversationId = "ca", Sender = "admin", Text = "new", Time = "2026-01-02 10:00:00" },
        });
        // The time is escaped because it contains a space and colons. Only the later message may
        // come back.
        var after = await Get("/api/data/chatmessages?after=" + Uri.EscapeDataString("2026-01-01 12:00:00"));
        Assert.Contains("a2", Ids(after));
        Assert.DoesNotContain("a1", Ids(after));
        // Without after, the earlier message is still listed.
        Assert.Contains("a1", Ids(await Get("/api/data/chatmessages")));
    }

    [Fact]
    public async Task Project_is_saved_in_place_and_deleted()
    {
        // Saving p1 a second time must update that row in place. The order stays p1, p2, and p1
        // carries the new name.
        await Post("/api/project", new { Id = "p1", Name = "一" });
        await Post("/api/project", new { Id = "p2", Name = "二" });
        await Post("/api/project", new { Id = "p1", Name = "一改" });
        var rows = await Get("/api/data/projects");
        Assert.Equal(new[] { "p1", "p2" }, Ids(rows));
        Assert.Equal("一改", rows[0].GetProperty("Name").GetString());
        Assert.True((await Post("/api/project/delete", new { Id = "p1" })).GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "p2" }, Ids(await Get("/api/data/projects")));
    }

    [Fact]
    public async Task Chat_message_image_read_delete_and_clear()
    {
        // m1 carries an image and m2 only text.
        await Post("/api/chat/message", new { Id = "m1", ConversationId = "c1", Sender = "admin", Text = "图", Time = "2026-02-01 10:00:00", ImageBase64 = "aGVsbG8=" });
        await Post("/api/chat/message", new { Id = "m2", ConversationId = "c1", Sender = "admin", Text = "字", Time = "2026-02-01 10:01:00" });
        var listed = (await Get("/api/data/chatmessages")).EnumerateArray().First(m => m.GetProperty("Id").GetString() == "m1");
        // The list returns m1 with an empty ImageBase64. The image itself comes only from
        // /api/chat/image, under a lowercase imageBase64 field.
        Assert.Equal("", listed.GetProperty("ImageBase64").GetString());
        Assert.Equal("aGVsbG8=", (await Get("/api/chat/image/m1")).GetProperty("imageBase64").GetString());
        // Posting a message to c1 must make c1 appear among the conversations.
        Assert.Contains("c1", Ids(await Get("/api/data/conversations")));

        // Unread is set to the string 3, so that marking the conversation read can be seen
        // resetting it to the string 0.
        await Post("/api/data/conversations", new[] { new { Id = "c1", Name = "会话", Unread = "3" } });
        Assert.True((await Post("/api/conv/read", new { ConversationId = "c1" })).GetProperty("ok").GetBoolean());
        var conv = (await Get("/api/data/conversations")).EnumerateArray().Single(c => c.GetProperty("Id").GetString() == "c1");
        Assert.Equal("0", conv.GetProperty("Unread").GetString());

        await Post("/api/chat/message/delete", new { Id = "m1" });
        // After m1 is deleted its image lookup fails, while m2 stays listed.
        Assert.False((await Get("/api/chat/image/m1")).GetProperty("ok").GetBoolean());
        Assert.Contains("m2", Ids(await Get("/api/data/chatmessages")));
        // Clearing c1 must remove every message whose ConversationId is c1.
        await Post("/api/chat/message/clear", new { ConversationId = "c1" });
        Assert.DoesNotContain((await Get("/api/data/chatmessages")).EnumerateArray(), m => m.GetProperty("ConversationId").GetString() == "c1");
    }
}
