/*
 * Shows a bitmap in a modal pan-and-zoom viewer with a save option. ShowImage is the only way in:
 * it rejects empty bitmaps, sizes the window from the image, and blocks until the window closes.
 * Display is driven by two transforms, ImgScale and ImgTranslate, which the fit, reset, drag and
 * wheel handlers all rewrite, with UpdateInfo showing the scale as a percentage.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class ImagePreviewWindow : Window
{
    private BitmapSource? _source;
    private string _defaultSaveName = "image.png";
    private Point _lastMouse;
    private bool _isDragging;

    private ImagePreviewWindow()
    {
        InitializeComponent();
        // Refit on load and on every resize, so a manual zoom is lost when the window is resized.
        Loaded += (_, _) => FitToWindow();
        SizeChanged += (_, _) => FitToWindow();
    }

    public static void ShowImage(BitmapSource source, string? defaultSaveName = null)
    {
        if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0) return;
        var win = new ImagePreviewWindow();
        win._source = source;
        win.PreviewImage.Source = source;
        if (!string.IsNullOrEmpty(defaultSaveName))
            win._defaultSaveName = defaultSaveName;
        // Window size is the image plus padding, clamped: a 2000×1500 image gives 900×700, and a
        // 100×50 one gives 320×240.
        win.Width = Math.Clamp(source.PixelWidth + 48, 320, 900);
        win.Height = Math.Clamp(source.PixelHeight + 80, 240, 700);
        // Before the window is shown ActualWidth is 0, so this fit uses a 1-pixel canvas; the
        // Loaded handler refits with the real size.
        win.FitToWindow();
        win.ShowDialog();
    }

    private void FitToWindow()
    {
        if (_source == null) return;
        double canvasW = Math.Max(ActualWidth, 1);
        double canvasH = Math.Max(ActualHeight, 1);

        // Fit by the tighter ratio without enlarging: a 2000×1500 image in a 900×700 window gets
        // min(0.45, 0.467) = 0.45, is drawn at 900×675 and is offset (0, 12.5) to center it.
        double scale = Math.Min(canvasW / _source.PixelWidth, canvasH / _source.PixelHeight);
        scale = Math.Min(scale, 1.0);

        ImgScale.ScaleX = scale;
        ImgScale.ScaleY = scale;

        double imgW = _source.PixelWidth * scale;
        double imgH = _source.PixelHeight * scale;
        ImgTranslate.X = (canvasW - imgW) / 2;
        ImgTranslate.Y = (canvasH - imgH) / 2;
        UpdateInfo();
    }

    private void ResetToOriginal()
    {
        if (_source == null) return;
        double canvasW = Math.Max(ActualWidth, 1);
        double canvasH = Math.Max(ActualHeight, 1);
        ImgScale.ScaleX = 1;
        ImgScale.ScaleY = 1;
        ImgTranslate.X = (canvasW - _source.PixelWidth) / 2;
        ImgTranslate.Y = (canvasH - _source.PixelHeight) / 2;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        // Rounded percentage of the horizontal scale, for example 0.45 shows 45%.
        InfoText.Text = $"{Math.Round(ImgScale.ScaleX * 100)}%";
    }

    private void Fit_Click(object sender, RoutedEventArgs e) => FitToWindow();
    private void Reset_Click(object sender, RoutedEventArgs e) => ResetToOriginal();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_source == null) return;
        var dlg = new SaveFileDialog
        {
            Title = "保存图片",
            FileName = _defaultSaveName,
            Filter = "PNG 图片|*.png|JPEG 图片|*.jpg|所有文件|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // 把带 alpha 的像素统一转成不带 alpha 的格式再编码（避免 JPEG 不支持透明 / 颜色管线异常）
            BitmapSource saveSource = _source;
            if (saveSource.Format == PixelFormats.Bgra32 || saveSource.Format == PixelFormats.Pbgra32)
            {
                // If conversion fails, the original format is encoded instead.
                try { saveSource = new FormatConvertedBitmap(saveSource, PixelFormats.Bgr32, null, 0); }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            }
            var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            // Only .jpg and .jpeg pick JPEG; every other extension, including one chosen under the
            // all-files filter, is written as PNG.
            BitmapEncoder encoder = ext switch
            {
                ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 90 },
                _ => new PngBitmapEncoder()
            };
            encoder.Frames.Add(BitmapFrame.Create(saveSource));
            using var fs = new FileStream(dlg.FileName, FileMode.Create);
            encoder.Save(fs);
        }
        catch (Exception ex)
        {
            AppMessageBox.Show("保存图片失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ViewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
        _lastMouse = e.GetPosition(ViewCanvas);
        // Capturing keeps move and button-up events coming when the pointer leaves the canvas.
        ViewCanvas.CaptureMouse();
    }

    private void ViewCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || _source == null) return;
        var pos = e.GetPosition(ViewCanvas);
        ImgTranslate.X += pos.X - _lastMouse.X;
        ImgTranslate.Y += pos.Y - _lastMouse.Y;
        _lastMouse = pos;
    }

    private void ViewCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        ViewCanvas.ReleaseMouseCapture();
    }

    private void ViewCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_source == null) return;
        // Each wheel event scales by 1.1 or 0.9 regardless of how large Delta is.
        double zoom = e.Delta > 0 ? 1.1 : 0.9;
        var pos = e.GetPosition(ViewCanvas);
        double newSx = ImgScale.ScaleX * zoom;
        double newSy = ImgScale.ScaleY * zoom;
        if (newSx < 0.1) { newSx = 0.1; newSy = 0.1; }
        if (newSx > 10) { newSx = 10; newSy = 10; }
        // Runs before ImgScale is updated because it divides by the old scale, keeping the image
        // point under the cursor fixed. At scale 1, offset 100 and cursor 300, zooming in gives
        // 300 − 200×1.1 = 80, and that point lands at 80 + 220 = 300.
        ImgTranslate.X = pos.X - (pos.X - ImgTranslate.X) * (newSx / ImgScale.ScaleX);
        ImgTranslate.Y = pos.Y - (pos.Y - ImgTranslate.Y) * (newSy / ImgScale.ScaleY);
        ImgScale.ScaleX = newSx;
        ImgScale.ScaleY = newSy;
        UpdateInfo();
        e.Handled = true;
    }
}
