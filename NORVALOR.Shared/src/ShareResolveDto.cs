namespace NORVALOR.Shared
{
    /// <summary>
    /// 分享码解析结果 DTO。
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
