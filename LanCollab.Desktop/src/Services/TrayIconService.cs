/*
 * Puts an icon in the notification area and forwards "open" (menu item or double-click) and "exit"
 * to RestoreRequested and ExitRequested. The image is the logo from SettingsService scaled to
 * 32×32, or, when none is set or conversion fails, a drawn rounded square with a character on it.
 * The unmanaged HICON behind that image is kept in _hicon and released in Dispose after the
 * NotifyIcon is hidden and disposed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingBrush = System.Drawing.SolidBrush;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingIcon = System.Drawing.Icon;

using DrawingStringFormat = System.Drawing.StringFormat;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using GraphicsPath = System.Drawing.Drawing2D.GraphicsPath;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsToolStripItem = System.Windows.Forms.ToolStripItem;
using WinFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace LanCollab.Desktop.Services;

/// <summary>
/// 系统托盘图标（用户端）：右键菜单 + 双击恢复。
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly WinFormsNotifyIcon _icon;
    /// <summary>
    /// Created by Bitmap.GetHicon; Icon.FromHandle does not take ownership, so Dispose frees it
    /// with DestroyIcon.
    /// </summary>
    private readonly nint _hicon;

    public event Action? RestoreRequested;
    public event Action? ExitRequested;

    public TrayIconService()
    {
        _icon = new WinFormsNotifyIcon
        {
            Text = "企点协同（用户端）",
            Icon = CreateTrayIcon(out _hicon),
            Visible = true
        };
        // The handlers read the events at click time, so subscribers added after construction
        // still receive them.
        _icon.DoubleClick += (_, _) => RestoreRequested?.Invoke();

        var menu = new WinFormsContextMenuStrip();
        menu.Items.Add("打开主界面", null, (_, _) => RestoreRequested?.Invoke());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, (_, _) => ExitRequested?.Invoke());
        _icon.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Exceptions from showing the balloon are swallowed, so a failed notification is silent.
    /// </summary>
    public void ShowBalloon(string title, string text, int timeoutMs = 2000)
    {
        try
        {
            _icon.ShowBalloonTip(timeoutMs, title, text, WinFormsToolTipIcon.Info);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Failures during disposal are swallowed; DestroyIcon runs only if a handle was created.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _icon.Visible = false;
            _icon.Dispose();
            if (_hicon != nint.Zero)
                DestroyIcon(_hicon);
        }
        catch
        {
            /* ignore */
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    private static DrawingIcon CreateTrayIcon(out nint hicon)
    {
        hicon = nint.Zero;

        try
        {
            // Any exception on the logo path falls through to the drawn fallback below.
            if (SettingsService.Instance.LogoImageSource is BitmapSource src)
            {
                var bmp = ToBitmap(src, 32);
                if (bmp != null)
                {
                    hicon = bmp.GetHicon();
                    return DrawingIcon.FromHandle(hicon);
                }
            }
        }
        catch
        {
            /* fallback below */
        }

        // 回退：品牌紫底「企」字（设置页留空时）
        var fallback = new DrawingBitmap(32, 32);
        try
        {
            using var g = DrawingGraphics.FromImage(fallback);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRectPath(32, 8);
            using var brush = new DrawingBrush(DrawingColor.FromArgb(124, 77, 255));
            g.FillPath(brush, path);
            using var font = new DrawingFont("Microsoft YaHei UI", 15f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var white = new DrawingBrush(DrawingColor.White);
            using var sf = new DrawingStringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            // The text box is the full icon moved down 1 pixel, and the StringFormat centres the
            // character both ways inside it.
            g.DrawString("企", font, white, new System.Drawing.RectangleF(0, 0, 32, 32)
            {
                // 略微下沉，让字形在圆角底板内视觉居中
                Y = 1
            }, sf);
            // The HICON lives on after the bitmap, which the finally block disposes.
            hicon = fallback.GetHicon();
            return DrawingIcon.FromHandle(hicon);
        }
        finally
        {
            fallback.Dispose();
        }
    }

    /// <summary>
    /// Four quarter arcs of diameter 2×radius, clockwise from the top-left corner; CloseFigure
    /// joins them with straight edges. For size 32 and radius 8 each arc sits in a 16×16 corner
    /// box.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectPath(int size, int radius)
    {
        int d = radius * 2;
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(0, 0, d, d, 180, 90);
        path.AddArc(size - d, 0, d, d, 270, 90);
        path.AddArc(size - d, size - d, d, d, 0, 90);
        path.AddArc(0, size - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static DrawingBitmap? ToBitmap(BitmapSource source, int size)
    {
        try
        {
            // Scales x and y independently to size×size, so non-square logos are stretched.
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(
                source,
                new System.Windows.Media.ScaleTransform(
                    (double)size / source.PixelWidth,
                    (double)size / source.PixelHeight));
            // The scaled WPF image is encoded to PNG and decoded as a System.Drawing bitmap to
            // cross between the two imaging APIs; any failure yields null.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(scaled));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;
            return new DrawingBitmap(ms);
        }
        catch
        {
            return null;
        }
    }
}
