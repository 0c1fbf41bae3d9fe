using NORVALOR.Shared;

namespace NORVALOR.Tests;

public class SharedTests
{
    [Fact]
    public void WsMessage_FromJson_gives_null_for_non_json_and_keeps_payload()
    {
        // AppServer.Sockets.cs skips a frame when FromJson gives null; a throw would end the socket.
        Assert.Null(WsMessage.FromJson("not json"));
        var shape = new WbShape { Id = "s1", Kind = "line", Pts = { 1, 2, 3, 4 } };
        var msg = WsMessage.FromJson(new WsMessage { Type = "wb-draw", Data = System.Text.Json.JsonSerializer.Serialize(shape) }.ToJson());
        Assert.Equal("wb-draw", msg!.Type);
        Assert.Equal(new double[] { 1, 2, 3, 4 }, msg.GetData<WbShape>()!.Pts);
    }
}
