/*
 * Runs the environment check on a worker thread when the window loads or Recheck is clicked. It
 * then shows the recommendation's summary, a driver link when a URL is given, and a text report
 * built by Format. Copy puts the summary and report on the clipboard. Failures in copying or
 * opening the link go to ClientDiagnostics.Swallow rather than to the user.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>环境诊断：显示 EnvironmentCheckService.Check() 的检测结果（CPU、内存、显卡、解码器、FFmpeg、编码器与建议）。</summary>
public partial class EnvironmentCheckWindow : Window
{
    private string _driverUrl = "";

    public EnvironmentCheckWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        // Disabled during a run so a second check cannot start; finally re-enables it, even after
        // an error.
        RecheckBtn.IsEnabled = false;
        SummaryText.Text = "正在检测，请稍候…";
        ReportBox.Text = "";
        try
        {
            // 检测会加载 DXGI / Media Foundation / FFmpeg，放到后台线程执行
            var r = await Task.Run(() => new EnvironmentCheckService().Check());
            var rec = r.Recommendation;
            SummaryText.Text = rec.Summary;
            // Only the level "warning" turns the summary orange; any other level shows green.
            SummaryText.Foreground = rec.Level == "warning"
                ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.SeaGreen;
            _driverUrl = rec.DriverDownloadUrl ?? "";
            // A null URL becomes empty, which hides the link and leaves DriverLink_Click nothing
            // to open.
            DriverLinkText.Visibility = _driverUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            ReportBox.Text = Format(r);
        }
        catch (Exception ex)
        {
            SummaryText.Text = "检测失败：" + ex.Message;
            ClientDiagnostics.Log("error", "[环境检测] " + ex);
        }
        finally { RecheckBtn.IsEnabled = true; }
    }

    private static string Format(EnvironmentCheckResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"操作系统：{r.OsVersion}");
        sb.AppendLine($"CPU：{r.CpuName}（{r.LogicalProcessors} 线程）");
        // The 0.# format keeps at most one decimal: 15.87 GB shows as 15.9 and 16.0 as 16.
        sb.AppendLine($"内存：{r.TotalRamGB:0.#} GB");
        sb.AppendLine($"显卡：{r.GpuName}{(r.IsWarp ? "（软件渲染）" : "")}");
        sb.AppendLine($"D3D11：{(r.D3D11Available ? "可用" : "不可用")}");
        sb.AppendLine($"硬件解码：{(r.CanHardwareDecode ? "支持" : "不支持")}　软件解码：{(r.CanSoftwareDecode ? "支持" : "不支持")}");
        foreach (var d in r.Decoders)
            sb.AppendLine($"  · {d.Name}{(d.IsHardware ? " [硬件]" : "")}{(d.D3D11Aware ? " [D3D11]" : "")}");
        sb.AppendLine($"FFmpeg：{r.FFmpegStatus}");
        sb.AppendLine($"FFmpeg 编码器：{r.FfmpegSelectedCodec}");
        sb.AppendLine($"编码：{r.EncoderDiag}");
        var rec = r.Recommendation;
        sb.AppendLine();
        sb.AppendLine("建议：");
        sb.AppendLine($"  编码器：{rec.Encoder}");
        sb.AppendLine($"  解码器：{rec.Decoder}");
        sb.AppendLine($"  分辨率：{rec.Resolution}　帧率：{rec.FrameRate}");
        // Optional driver and lag lines are added only when non-blank, so the report has no empty
        // entries.
        if (!string.IsNullOrWhiteSpace(rec.DriverVersion)) sb.AppendLine($"  驱动版本：{rec.DriverVersion}");
        if (!string.IsNullOrWhiteSpace(rec.DriverTip)) sb.AppendLine($"  {rec.DriverTip}");
        if (!string.IsNullOrWhiteSpace(rec.LagNotice)) sb.AppendLine($"  {rec.LagNotice}");
        return sb.ToString();
    }

    private async void Recheck_Click(object sender, RoutedEventArgs e) => await RunCheckAsync();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(SummaryText.Text + Environment.NewLine + ReportBox.Text); }
        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
    }

    private void DriverLink_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute opens the URL with the system's default handler instead of trying to run
        // it as a program.
        try { Process.Start(new ProcessStartInfo(_driverUrl) { UseShellExecute = true }); }
        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
