/*
 * Carries whiteboard messages as JSON, with the payload itself a JSON string in Data that GetData
 * decodes into a type the caller chooses.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace NORVALOR.Shared
{
    /// <summary>
    /// 白板 WebSocket 消息（hello / wb-draw / wb-clear / wb-sync），Data 为 JSON 负载。
    /// </summary>
    public class WsMessage
    {
        public string Type { get; set; } = "";
        public string Room { get; set; } = "";
        public string From { get; set; } = "";
        public string? Data { get; set; }

        /// <summary>
        /// Uses default serializer settings, so names go out in PascalCase as declared and must
        /// match exactly when read back.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>解析失败返回 null（不抛异常）。</summary>
        public static WsMessage? FromJson(string json)
        {
            // Only JsonException is caught, so a null argument still throws; the text "null" also
            // gives null.
            try { return JsonSerializer.Deserialize<WsMessage>(json); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Null or empty Data gives default(T), but malformed Data throws, unlike FromJson.
        /// </summary>
        public T? GetData<T>() => string.IsNullOrEmpty(Data) ? default : JsonSerializer.Deserialize<T>(Data);
    }

    /// <summary>
    /// 白板图形：line / rect / ellipse / arrow / text / image。
    /// </summary>
    public class WbShape
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Color { get; set; } = "#FF000000";
        public double Width { get; set; } = 2;
        public double FontSize { get; set; }
        public string Text { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public List<double> Pts { get; set; } = new();
        public string Image { get; set; } = "";
    }
}
