namespace NORVALOR.Shared
{
    /// <summary>
    /// 分享码解析结果 DTO（GS-TCP-P4-16 / P4-17）。
    /// </summary>
    public record ShareResolveDto(
        bool Ok,
        string? Code,
        string? Path,
        string? Name,
        bool IsDir,
        string? Visibility,
        long ExpireAt
    );
}
