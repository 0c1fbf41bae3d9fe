namespace NORVALOR.Shared
{
    /// <summary>
    /// 共享根目录切换数据传输对象。
    /// </summary>
    public record ShareRootDto(string ShareRoot);
}
