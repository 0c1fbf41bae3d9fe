/*
 * Dialog for editing the host and cloud server addresses and for showing this machine's license
 * state. The constructor fills both boxes from SettingsService and renders the license text. When
 * opened with "License", it switches to that tab and starts activation once the window has loaded.
 * The connection test runs asynchronously and writes its result to the same status line that Save
 * uses.
 */
using System.Windows;
using System.Windows.Media;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 设置弹窗：登录前的连接设置（主机地址、云端地址），以及本机授权页（"License"）。
/// 授权页的激活步骤由 ActivationWindow 完成；以 "License" 打开时直接进入激活。
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(string? page)
    {
        InitializeComponent();
        var s = SettingsService.Instance;
        ServerBox.Text = s.ServerAddress;
        CloudBox.Text = s.CloudServerAddress;
        RefreshLicense();
        if (page == "License")
        {
            Tabs.SelectedItem = LicenseTab;
            // Waiting for Loaded means the activation dialog opens over a window that is already
            // showing.
            Loaded += (_, _) => OpenActivation();
        }
    }

    /// <summary>
    /// Text is red when the license is locked; the account, company and host-expiry lines are added
    /// only when their values are non-empty.
    /// </summary>
    private void RefreshLicense()
    {
        var lic = PcLicenseService.Instance;
        LicenseStatusText.Text = lic.StatusText;
        LicenseStatusText.Foreground = lic.Locked ? Brushes.Firebrick : Brushes.SeaGreen;
        var st = lic.State;
        LicenseDetailText.Text = $"本机标识：{lic.MachineId}（{lic.MachineName}）"
            + (st.Account.Length > 0 ? $"\n官网账号：{st.Account}" : "")
            + (!string.IsNullOrWhiteSpace(st.Company) ? $"\n所属企业：{st.Company}" : "")
            + (st.HostExpiresAt.Length > 0 ? $"\n主机授权到期：{PcLicenseService.FormatHostExpireText(st.HostExpiresAt)}" : "");
    }

    /// <summary>打开激活步骤；激活或校验通过后关闭本窗口。</summary>
    private void OpenActivation()
    {
        var win = new ActivationWindow { Owner = this };
        var ok = win.ShowDialog() == true;
        // The status is refreshed whatever the dialog returned; the window closes only when the
        // dialog returned true and the license is no longer locked.
        RefreshLicense();
        if (ok && !PcLicenseService.Instance.Locked) Close();
    }

    private void Activate_Click(object sender, RoutedEventArgs e) => OpenActivation();

    private async void TestServer_Click(object sender, RoutedEventArgs e)
    {
        var addr = ServerBox.Text.Trim();
        // An empty address is rejected before any network call is made.
        if (addr.Length == 0) { SetConnResult("请输入主机地址", true); return; }
        SetConnResult("正在测试…", false);
        // The result is a tuple of success flag, elapsed milliseconds and error text.
        var (ok, ms, err) = await NorvalorApiClient.Instance.TestConnectionAsync(addr);
        SetConnResult(ok ? $"连接成功（{ms} ms）" : "连接失败：" + err, !ok);
    }

    private void SaveConnection_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Instance;
        // Saves the trimmed addresses as entered, without testing them first.
        s.ServerAddress = ServerBox.Text.Trim();
        s.CloudServerAddress = CloudBox.Text.Trim();
        s.Save();
        SetConnResult("已保存", false);
    }

    private void SetConnResult(string text, bool error)
    {
        ConnResultText.Text = text;
        ConnResultText.Foreground = error ? Brushes.Firebrick : Brushes.SeaGreen;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
