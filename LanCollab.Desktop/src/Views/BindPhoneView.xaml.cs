using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;
using QRCoder;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 我的手机：向主机登记本机绑定信息（/api/bind/prepare），把绑定令牌做成二维码给手机扫；
/// 列出本账号的绑定（/api/bind/list）并可解绑（/api/bind/unbind）。
/// </summary>
public partial class BindPhoneView : UserControl
{
    // 手机扫码绑定后列表自动出现：在本页时定时刷新绑定列表
    private readonly DispatcherTimer _listTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public BindPhoneView()
    {
        InitializeComponent();
        var id = PcIdentityService.Instance;
        PcInfoText.Text = $"{id.PcName}（{id.PcId}）";
        _listTimer.Tick += async (_, _) => await LoadBindingsAsync();
        Loaded += async (_, _) =>
        {
            _listTimer.Start();
            await PrepareQrAsync();
            await LoadBindingsAsync();
        };
        Unloaded += (_, _) => _listTimer.Stop();
    }

    private static string Account => AuthService.Instance.CurrentUser?.Account ?? "";

    /// <summary>生成新的绑定令牌并登记到主机，成功后显示二维码。</summary>
    private async Task PrepareQrAsync()
    {
        RefreshQrBtn.IsEnabled = false;
        QrImage.Source = null;
        SetQrStatus("正在生成二维码…", false);
        try
        {
            var id = PcIdentityService.Instance;
            var token = id.NewBindToken();
            var (ok, err) = await NorvalorApiClient.Instance.BindPrepareAsync(id.PcId, id.PcName, id.GetMacs(), token, Account);
            if (!ok)
            {
                SetQrStatus("二维码登记失败：" + err, true);
                return;
            }
            // 二维码内容与 /api/bind/register 的字段同名，手机端扫码后带上自己的账号提交
            var payload = JsonSerializer.Serialize(new
            {
                Type = "pcbind",
                Host = NorvalorApiClient.Instance.BaseHttpUrl,
                PcId = id.PcId,
                PcName = id.PcName,
                BindToken = token
            });
            QrImage.Source = MakeQr(payload);
            SetQrStatus($"请在 10 分钟内用手机扫码（{DateTime.Now:HH:mm} 生成）", false);
        }
        catch (Exception ex)
        {
            SetQrStatus("生成二维码失败：" + ex.Message, true);
        }
        finally { RefreshQrBtn.IsEnabled = true; }
    }

    private static BitmapImage MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private void SetQrStatus(string text, bool error)
    {
        QrStatusText.Text = text;
        QrStatusText.Foreground = error ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SlateGray;
    }

    private async Task LoadBindingsAsync()
    {
        var resp = await NorvalorApiClient.Instance.GetBindingsAsync(Account);
        if (resp?.Ok != true)
        {
            ListStatusText.Text = "无法读取绑定列表（主机未连接）";
            return;
        }
        var items = resp.Items ?? new();
        BindingGrid.ItemsSource = items;
        ListStatusText.Text = items.Count == 0 ? "暂无绑定，请用手机扫描左侧二维码" : $"共 {items.Count} 条";
    }

    private async void RefreshQr_Click(object sender, RoutedEventArgs e) => await PrepareQrAsync();

    private async void RefreshList_Click(object sender, RoutedEventArgs e) => await LoadBindingsAsync();

    private async void Unbind_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PcBindingDto b) return;
        var owner = Window.GetWindow(this);
        if (AppMessageBox.Show(owner, $"确定解除「{b.PcName}」与手机账号「{b.PhoneAccount}」的绑定吗？", "解绑",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // 主机按手机账号 + 电脑 Id 删除绑定
        var (ok, err) = await NorvalorApiClient.Instance.BindUnbindAsync(b.PhoneAccount, b.PcId);
        if (!ok) AppMessageBox.Show(owner, "解绑失败：" + err, "解绑", MessageBoxButton.OK, MessageBoxImage.Warning);
        await LoadBindingsAsync();
    }
}
