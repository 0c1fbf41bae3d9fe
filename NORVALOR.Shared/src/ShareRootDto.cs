namespace NORVALOR.Shared
{
    /// <summary>
    /// 共享根目录切换数据传输对象（GS-TCP-P3-07 / P3-08）。
    /// </summary>
    public record ShareRootDto(string ShareRoot);
}
