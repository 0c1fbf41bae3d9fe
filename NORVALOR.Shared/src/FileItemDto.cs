using System;

namespace NORVALOR.Shared
{
    /// <summary>
    /// 文件列表条目数据传输对象
    /// </summary>
    public record FileItemDto(
        string Name,
        string RelPath,
        bool IsDir,
        long Size,
        DateTime Modified
    );
}
