/*
 * Opens one local file in a window: an image, a PDF in WebView2, or a video in a MediaElement with
 * play/pause, a seek bar and time text. Content loads on Loaded. A load error shows a status line
 * pointing to the open-externally button. A PDF without WebView2 is handed to the system viewer
 * and the window closes. A 500 ms timer copies the playback position into the slider and uses a
 * flag so the slider's change handler seeks only on user moves. Closing stops the timer, closes
 * the media and disposes the WebView.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>文件预览：图片（Image）、PDF（WebView2，不可用时交给系统阅读器）、视频（MediaElement）。</summary>
public partial class FilePreviewWindow : Window
{
    private readonly FilePreviewKind _kind;
    private readonly string _path;
    private readonly DispatcherTimer _videoTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Tracks whether the video should be running and drives the play/pause button text.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// True only while UpdateVideoPosition writes the slider, so SeekSlider_ValueChanged skips
    /// seeking.
    /// </summary>
    private bool _seekFromTimer;

    public FilePreviewWindow(FilePreviewKind kind, string name, string meta, string path, bool showHeader)
    {
        InitializeComponent();
        _kind = kind;
        _path = path;
        Title = name;
        NameText.Text = name;
        MetaText.Text = meta;
        HeaderPanel.Visibility = showHeader ? Visibility.Visible : Visibility.Collapsed;
        _videoTimer.Tick += (_, _) => UpdateVideoPosition();
        Loaded += async (_, _) => await ShowContentAsync();
        Closed += (_, _) => { _videoTimer.Stop(); VideoView.Close(); PdfView.Dispose(); };
    }

    private async Task ShowContentAsync()
    {
        try
        {
            switch (_kind)
            {
                case FilePreviewKind.Image:
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad 读完即释放文件句柄，预览期间文件仍可被覆盖或删除
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(_path);
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread.
                    bmp.Freeze();
                    PreviewImage.Source = bmp;
                    PreviewImage.Visibility = Visibility.Visible;
                    break;
                case FilePreviewKind.Pdf:
                    PdfView.Visibility = Visibility.Visible;
                    try { await PdfView.EnsureCoreWebView2Async(); }
                    catch (Exception ex)
                    {
                        // 没有 WebView2 运行时：交给系统默认 PDF 阅读器
                        ClientDiagnostics.Log("warn", "[文件预览] WebView2 不可用，改用系统程序打开 PDF: " + ex.Message);
                        OpenExternal();
                        Close();
                        return;
                    }
                    // AbsoluteUri turns the local path into a file URI that WebView2 can navigate
                    // to.
                    PdfView.CoreWebView2.Navigate(new Uri(_path).AbsoluteUri);
                    break;
                case FilePreviewKind.Video:
                    VideoView.Visibility = Visibility.Visible;
                    VideoControls.Visibility = Visibility.Visible;
                    VideoView.Source = new Uri(_path);
                    VideoView.Play();
                    _playing = true;
                    _videoTimer.Start();
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowStatus("无法预览该文件：" + ex.Message + "\n可点击「用系统程序打开」。");
        }
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    private void VideoView_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Until the duration is known, the slider keeps its existing maximum.
        if (VideoView.NaturalDuration.HasTimeSpan)
            SeekSlider.Maximum = VideoView.NaturalDuration.TimeSpan.TotalSeconds;
    }

    private void VideoView_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Stop returns the video to its start, so the next Play restarts it.
        VideoView.Stop();
        _playing = false;
        PlayPauseBtn.Content = "播放";
    }

    private void VideoView_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // Stops the timer so the slider no longer polls a failed element.
        _videoTimer.Stop();
        ShowStatus("该视频无法在此播放（" + e.ErrorException?.Message + "）\n可点击「用系统程序打开」。");
    }

    private void UpdateVideoPosition()
    {
        var pos = VideoView.Position;
        _seekFromTimer = true;
        SeekSlider.Value = pos.TotalSeconds;
        _seekFromTimer = false;
        var total = VideoView.NaturalDuration.HasTimeSpan ? VideoView.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // The total shows 00:00:00 until the duration is known; 75 seconds formats as 00:01:15.
        TimeText.Text = $"{pos:hh\\:mm\\:ss} / {total:hh\\:mm\\:ss}";
    }

    private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // 只响应用户拖动，定时器回写进度时不跳转
        if (!_seekFromTimer) VideoView.Position = TimeSpan.FromSeconds(e.NewValue);
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_playing) VideoView.Pause(); else VideoView.Play();
        // Flips after calling Pause or Play, so the flag and the button label match the new state.
        _playing = !_playing;
        PlayPauseBtn.Content = _playing ? "暂停" : "播放";
    }

    private void OpenExternal()
    {
        try { Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // A failure to start any program is shown to the user rather than only logged.
            NORVALOR.Shared.Controls.AppMessageBox.Show(this, "系统没有可打开该文件的程序：" + ex.Message, "打开文件", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e) => OpenExternal();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
