/*
 * Plain data holders: FolderNode forms a tree through its own Children collection with relative
 * and disk-root paths, and RecycleItem keeps both the trash and original paths of a deleted entry.
 */
using System;

namespace LanCollab.Desktop.Services;

public class FolderNode
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";  // 相对于 _sharedRoot 的路径
    public string DiskRoot { get; set; } = "";  // 磁盘根路径（用于右键选项和路径计算）
    public System.Collections.ObjectModel.ObservableCollection<FolderNode> Children { get; set; } = new();
    public bool IsLoaded { get; set; }
}

public class RecycleItem
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless it is assigned afterwards.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string TrashPath { get; set; } = "";   // 回收站存放路径
    public string OriginalPath { get; set; } = ""; // 原文件夹路径（用于恢复）
    public string Size { get; set; } = "";
    public string DeletedAt { get; set; } = "";
    public bool IsFolder { get; set; }
    /// <summary>
    /// Computed from IsFolder each time it is read; nothing stores it.
    /// </summary>
    public string IconGlyph => IsFolder ? "\uE8B7" : "\uE8A5";
}
