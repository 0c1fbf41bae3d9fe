/*
 * A file or folder entry for display. Only ThumbnailPath and IsHighlighted raise PropertyChanged,
 * so a bound view updates live only for these two; the other properties are plain and must be set
 * before binding.
 */
using System.ComponentModel;

namespace LanCollab.Desktop.Models;

public class FileItem : INotifyPropertyChanged
{
    private bool _isHighlighted;

    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Size { get; set; } = "";
    /// <summary>
    /// Defaults to -1 rather than 0, a value no real byte count takes.
    /// </summary>
    public long SizeBytes { get; set; } = -1;
    public string Modified { get; set; } = "";
    public string Owner { get; set; } = "";
    public string IconGlyph { get; set; } = "\uE8B7";
    public bool IsFolder { get; set; }
    public string FullPath { get; set; } = "";

    // 缩略图本地缓存路径
    public string ThumbnailPath
    {
        get => _thumbnailPath;
        // The event fires only when the value actually changes, so assigning the same path again
        // does not refresh bindings.
        set { if (_thumbnailPath != value) { _thumbnailPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailPath))); } }
    }
    private string _thumbnailPath = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set { if (_isHighlighted != value) { _isHighlighted = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlighted))); } }
    }
}
