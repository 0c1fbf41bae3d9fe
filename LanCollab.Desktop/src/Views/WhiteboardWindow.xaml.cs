/*
 * Hosts one meeting's whiteboard on an InkCanvas in its own window. It draws locally and
 * broadcasts each change to every online LAN device as a JSON WhiteboardData inside a "whiteboard"
 * packet. Pen colour and size combo boxes feed the canvas's default drawing attributes. Toolbar
 * toggles switch between ink, stroke erasing and a text mode that turns off inking so clicks place
 * text. Positions of text and images travel as fractions of the canvas size, so receivers with
 * different canvas sizes can map them back. Pop-in hands the window to a caller-supplied callback
 * and then closes it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 白板独立窗口。
/// </summary>
public partial class WhiteboardWindow : Window
{
    private readonly MeetingItem _meeting;
    private readonly Action<WhiteboardWindow>? _onPopIn;
    public InkCanvas Canvas => WhiteboardCanvas;
    public ComboBox PenColorCombo => PenColorBox;
    public ComboBox PenSizeCombo => PenSizeBox;

    public WhiteboardWindow(MeetingItem meeting, Action<WhiteboardWindow>? onPopIn = null)
    {
        InitializeComponent();
        _meeting = meeting;
        _onPopIn = onPopIn;
        Title = "独立白板 - " + meeting.Title;
        InitWhiteboardTools();
    }

    /// <summary>
    /// The indexes are assigned before the handlers are attached, so no SelectionChanged handler
    /// runs for them. The explicit ApplyPenAttributes call at the end is what applies the defaults
    /// (black, 4).
    /// </summary>
    private void InitWhiteboardTools()
    {
        PenColorBox.ItemsSource = new[] { "黑色", "红色", "蓝色", "绿色", "橙色", "紫色" };
        PenColorBox.SelectedIndex = 0;
        PenSizeBox.ItemsSource = new[] { "2", "4", "6", "10", "16" };
        PenSizeBox.SelectedIndex = 1;
        PenColorBox.SelectionChanged += (_, _) => ApplyPenAttributes();
        PenSizeBox.SelectionChanged += (_, _) => ApplyPenAttributes();
        ApplyPenAttributes();
    }

    /// <summary>
    /// Both switches mirror the item order set in InitWhiteboardTools, so reordering those arrays
    /// requires changing the switches too. Any unmatched index, including -1 for no selection,
    /// falls back to black and 4. Example: colour index 3 and size index 3 give green with width
    /// and height 10.
    /// </summary>
    private void ApplyPenAttributes()
    {
        var color = PenColorBox.SelectedIndex switch
        {
            1 => Colors.Red,
            2 => Colors.Blue,
            3 => Colors.Green,
            4 => Colors.Orange,
            5 => Colors.Purple,
            _ => Colors.Black
        };
        var size = PenSizeBox.SelectedIndex switch
        {
            0 => 2d,
            2 => 6d,
            3 => 10d,
            4 => 16d,
            _ => 4d
        };
        WhiteboardCanvas.DefaultDrawingAttributes.Color = color;
        WhiteboardCanvas.DefaultDrawingAttributes.Width = size;
        WhiteboardCanvas.DefaultDrawingAttributes.Height = size;
    }

    /// <summary>
    /// Keeps exactly one of the three toggles checked. The text tool uses EditingMode None so a
    /// left click is not consumed as ink and reaches WhiteboardCanvas_MouseLeftButtonDown.
    /// </summary>
    private void WhiteboardTool_Click(object sender, RoutedEventArgs e)
    {
        if (sender == BtnPenTool)
        {
            BtnPenTool.IsChecked = true;
            BtnEraserTool.IsChecked = false;
            BtnTextTool.IsChecked = false;
            WhiteboardCanvas.EditingMode = InkCanvasEditingMode.Ink;
        }
        else if (sender == BtnEraserTool)
        {
            BtnPenTool.IsChecked = false;
            BtnEraserTool.IsChecked = true;
            BtnTextTool.IsChecked = false;
            WhiteboardCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
        }
        else if (sender == BtnTextTool)
        {
            BtnPenTool.IsChecked = false;
            BtnEraserTool.IsChecked = false;
            BtnTextTool.IsChecked = true;
            WhiteboardCanvas.EditingMode = InkCanvasEditingMode.None;
        }
    }

    /// <summary>
    /// Saves the entire stroke collection in Ink Serialized Format, not just the new stroke. Every
    /// message is therefore a full snapshot whose size grows with the board. Text blocks and images
    /// are children, not strokes, so they are not included.
    /// </summary>
    public void WhiteboardCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        using var ms = new MemoryStream();
        WhiteboardCanvas.Strokes.Save(ms);
        SendWhiteboard("snapshot", Convert.ToBase64String(ms.ToArray()), 0, 0);
    }

    /// <summary>
    /// Acts only while the text tool is checked. Cancelling the dialog adds and sends nothing. The
    /// Math.Max(1, …) guards avoid dividing by zero before layout. Example: a click at (300, 150)
    /// on a 600×300 canvas is sent as 0.5, 0.5.
    /// </summary>
    private void WhiteboardCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (BtnTextTool.IsChecked != true) return;
        var point = e.GetPosition(WhiteboardCanvas);
        var dlg = new InputDialog("请输入白板文字：", "白板文字", "");
        if (dlg.ShowDialog() != true) return;
        var text = new TextBlock
        {
            Text = dlg.Value,
            FontSize = 18,
            Foreground = new SolidColorBrush(WhiteboardCanvas.DefaultDrawingAttributes.Color),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240
        };
        InkCanvas.SetLeft(text, point.X);
        InkCanvas.SetTop(text, point.Y);
        WhiteboardCanvas.Children.Add(text);
        SendWhiteboard("text", dlg.Value, point.X / Math.Max(1, WhiteboardCanvas.ActualWidth), point.Y / Math.Max(1, WhiteboardCanvas.ActualHeight));
    }

    private void PasteImage_Click(object sender, RoutedEventArgs e) => PasteImageFromClipboard();

    /// <summary>
    /// Wide images are scaled down to 800 pixels wide, keeping the aspect ratio. Example: 1600×900
    /// gives scale 0.5 and 800×450. The scaled image is PNG-encoded for sending and placed locally
    /// at the centre; the relative position 0.5, 0.5 tells receivers the centre too.
    /// </summary>
    public void PasteImageFromClipboard()
    {
        var src = GetClipboardImage();
        if (src == null)
        {
            AppMessageBox.Show(this, "剪贴板中没有图片。请使用截图工具复制后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (src.PixelWidth > 800)
        {
            var scale = 800d / src.PixelWidth;
            src = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        encoder.Save(ms);

        AddWhiteboardImage(src, null, null);
        SendWhiteboard("image", Convert.ToBase64String(ms.ToArray()), 0.5, 0.5);
    }

    /// <summary>
    /// Tries three sources in order: the standard clipboard image, raw "PNG" format data, then the
    /// first file in a file drop list. A failure in one is swallowed and the next is tried; null
    /// means none produced an image.
    /// </summary>
    private static BitmapSource? GetClipboardImage()
    {
        try
        {
            var img = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
            if (img != null) return img;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }

        // Snipping Tool / 系统截图在部分环境下会通过 PNG 格式供图，直接按 PNG 流读取
        if (Clipboard.ContainsData("PNG"))
        {
            try
            {
                var raw = Clipboard.GetData("PNG");
                // The PNG data may arrive as either a byte array or a MemoryStream, so both forms
                // are accepted.
                byte[]? bytes = raw as byte[];
                if (raw is MemoryStream ms) bytes = ms.ToArray();
                if (bytes != null)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads all data during EndInit, so neither the stream nor the file is
                    // needed afterwards. Freeze then makes the bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(bytes);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Swallow(ex);
            }
        }

        if (Clipboard.ContainsFileDropList())
        {
            var files = Clipboard.GetFileDropList();
            if (files.Count > 0 && File.Exists(files[0]))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(files[0]);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Swallow(ex);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Renders the canvas at its current on-screen size at 96 DPI, at least 1×1 pixel, including
    /// strokes and child text and images. Any failure is reported to the user rather than thrown.
    /// </summary>
    private void SaveWhiteboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SaveFileDialog { Filter = "PNG 图片|*.png", FileName = _meeting.Title + "-白板.png" };
            if (dlg.ShowDialog() != true) return;
            var w = (int)Math.Max(1, WhiteboardCanvas.ActualWidth);
            var h = (int)Math.Max(1, WhiteboardCanvas.ActualHeight);
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(WhiteboardCanvas);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using var fs = File.Create(dlg.FileName);
            encoder.Save(fs);
            AppMessageBox.Show(this, "白板已保存：" + dlg.FileName, "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearWhiteboard_Click(object sender, RoutedEventArgs e)
    {
        WhiteboardCanvas.Strokes.Clear();
        // ToList copies the children first, because removing from the collection while enumerating
        // it directly would fail.
        foreach (var visual in WhiteboardCanvas.Children.OfType<UIElement>().ToList())
            WhiteboardCanvas.Children.Remove(visual);
        SendWhiteboard("clear", "", 0, 0);
    }

    /// <summary>
    /// Serialises once and sends the same text to each device currently marked online; offline
    /// devices are skipped. The sender name falls back to the configured display name when no user
    /// is signed in.
    /// </summary>
    private void SendWhiteboard(string action, string payload, double relX, double relY)
    {
        var data = JsonSerializer.Serialize(new WhiteboardData
        {
            MeetingId = _meeting.Id,
            Sender = AuthService.Instance.CurrentUser?.Name ?? SettingsService.Instance.DisplayName,
            Action = action,
            Payload = payload,
            X = relX,
            Y = relY
        });
        foreach (var device in LanNetworkService.Instance.Devices.Where(x => x.IsOnline))
            LanNetworkService.Instance.SendTo(device, new NetPacket { Type = "whiteboard", Data = data });
    }

    public void AddWhiteboardImage(BitmapSource source, double? relX, double? relY)
    {
        var image = new System.Windows.Controls.Image
        {
            Source = source,
            Stretch = Stretch.Uniform
        };
        // Width is the canvas width minus 40, clamped to 80–260. Example: a 600 canvas gives 260,
        // a 100 canvas gives 80. Height follows the source aspect ratio.
        var initial = Math.Min(260, Math.Max(80, WhiteboardCanvas.ActualWidth - 40));
        image.Width = initial;
        if (source.Width > 0 && source.Height > 0)
            image.Height = initial * source.Height / source.Width;

        // Centres the image on the relative point, or on the canvas centre when no point is given.
        // Example: relX 0.5 on a 600-wide canvas with a 260-wide image gives 300 − 130 = 170. The
        // results are clamped at 0 so the image never starts above or left of the canvas.
        var left = relX.HasValue
            ? relX.Value * Math.Max(1, WhiteboardCanvas.ActualWidth) - image.Width / 2
            : WhiteboardCanvas.ActualWidth / 2 - image.Width / 2;
        var top = relY.HasValue
            ? relY.Value * Math.Max(1, WhiteboardCanvas.ActualHeight) - image.Height / 2
            : WhiteboardCanvas.ActualHeight / 2 - image.Height / 2;
        InkCanvas.SetLeft(image, Math.Max(0, left));
        InkCanvas.SetTop(image, Math.Max(0, top));
        WhiteboardCanvas.Children.Add(image);
    }

    private void PopIn_Click(object sender, RoutedEventArgs e)
    {
        // The callback runs while this window is still open, so the receiver can still read its
        // canvas before Close.
        _onPopIn?.Invoke(this);
        Close();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
    }
}
