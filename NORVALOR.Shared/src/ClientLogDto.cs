namespace NORVALOR.Shared
{
    /// <summary>
    /// 客户端日志接收 DTO。
    /// </summary>
    public record ClientLogDto(
        string Device,
        string User,
        string Level,
        string Message
    );
}
