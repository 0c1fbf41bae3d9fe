/*
 * Activation dialog that shows this PC's identity and stored license state from PcLicenseService,
 * and lets the user read a host's company scope, activate with a code, or re-verify online. When
 * the window loads with a stored code and account but the license is still locked, it verifies
 * automatically. Each action awaits the service, and the window closes with DialogResult true only
 * when the service then reports Locked as false. While an action runs, the shared _busy flag and
 * SetBusyButtons block re-entry.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using LanCollab.Desktop.Services;
using NORVALOR.Shared;

namespace LanCollab.Desktop.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Set before each await and cleared in finally; handlers that see it set return at once,
        /// so only one service call is in flight.
        /// </summary>
        private bool _busy;

        public ActivationWindow(string? reason = null)
        {
            InitializeComponent();
            MachineText.Text = $"{PcIdentityService.Instance.PcId}（{PcIdentityService.Instance.PcName}）";
            // A non-blank reason passed by the caller is trimmed and shown; otherwise the
            // service's own status text is used.
            ReasonText.Text = string.IsNullOrWhiteSpace(reason) ? PcLicenseService.Instance.StatusText : reason.Trim();
            StatusCaption.Text = "激活码归属企业必须与所连主机的官网账号一致";

            var st = PcLicenseService.Instance.State;
            if (st.HostAddress.Length > 0) HostBox.Text = st.HostAddress;
            // The Verify button is made visible only when both a stored code and a stored account
            // exist, because VerifyAsync works from that stored state.
            if (st.Code.Length > 0 && st.Account.Length > 0)
            {
                VerifyBtn.Visibility = Visibility.Visible;
                ScopeText.Text = st.Account;
                if (!string.IsNullOrWhiteSpace(st.Company)) CompanyText.Text = st.Company;
                if (!string.IsNullOrWhiteSpace(st.SiteBase)) SiteText.Text = st.SiteBase;
            }
            ExpireText.Text = st.HostExpiresAt.Length > 0
                ? PcLicenseService.FormatHostExpireText(st.HostExpiresAt)
                : "--";

            // Auto-verification is deferred to Loaded so it runs once the window is shown, where
            // setting DialogResult to close it is allowed.
            Loaded += ActivationWindow_Loaded;
        }

        private async void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var st = PcLicenseService.Instance.State;
            // Only a previously activated but currently locked license triggers the automatic
            // check; otherwise the window just waits for user input.
            if (st.Code.Length > 0 && st.Account.Length > 0 && PcLicenseService.Instance.Locked)
            {
                _busy = true;
                SetBusyButtons(false);
                try
                {
                    var verifyMsg = await PcLicenseService.Instance.VerifyAsync();
                    // Both conditions are needed: "ok" while still locked falls through, and
                    // SetResult then shows "ok" in green because the error flag is verifyMsg !=
                    // "ok".
                    if (verifyMsg == "ok" && !PcLicenseService.Instance.Locked)
                    {
                        DialogResult = true;
                        Close();
                        return;
                    }
                    // "offline" is replaced by a longer explanation about the offline grace
                    // period; any other message is shown as returned.
                    SetResult(verifyMsg == "offline"
                        ? "无法连接官网（网络不可达）。若此前已验证过且在离线宽限内，可继续离线使用；超出宽限请联网后重试。"
                        : verifyMsg, verifyMsg != "ok");
                }
                catch (Exception ex)
                {
                    SetResult("校验异常：" + ex.Message, true);
                }
                finally
                {
                    _busy = false;
                    SetBusyButtons(true);
                }
            }
        }

        /// <summary>
        /// Any edit to the host address resets the displayed scope to "--", so Activate_Click
        /// refuses until the scope is read again for the new host.
        /// </summary>
        private void HostBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ScopeText.Text = "--";
            CompanyText.Text = "--";
            SiteText.Text = "--";
            LockedText.Text = "--";
            ExpireText.Text = "--";
        }

        private async void Fetch_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var host = HostBox.Text.Trim();
            if (host.Length == 0)
            {
                SetResult("请输入主机地址（例如 192.168.1.100:8080 或主机公网地址）", true);
                return;
            }
            _busy = true;
            SetBusyButtons(false);
            try
            {
                var info = await PcLicenseService.Instance.FetchHostScopeAsync(host);
                if (!info.Ok)
                {
                    SetResult(info.Message, true);
                    return;
                }
                // A successful reply with an empty scope means the host has not logged in with a
                // site account; nothing is stored in that case.
                if (info.Scope.Length == 0)
                {
                    SetResult("该主机尚未用官网账号完成授权登录，请先在主机端「官网授权」页登录。", true);
                    return;
                }
                // The host info is stored in the service before the UI is updated; Activate_Click
                // later requires both a filled ScopeText and a non-blank stored account.
                PcLicenseService.Instance.ApplyHostInfo(host, info.Scope, info.Company, info.SiteBase, info.HostExpiresAt);
                ScopeText.Text = info.Scope;
                CompanyText.Text = string.IsNullOrWhiteSpace(info.Company) ? "--" : info.Company;
                // A blank SiteBase passes null to NormalizeBase, so the normalized default base is
                // shown.
                SiteText.Text = string.IsNullOrWhiteSpace(info.SiteBase)
                    ? SiteCenter.NormalizeBase(null) : SiteCenter.NormalizeBase(info.SiteBase);
                LockedText.Text = info.HostLocked ? "未购买/锁定（主机端业务受限）" : "正常";
                ExpireText.Text = PcLicenseService.FormatHostExpireText(info.HostExpiresAt);
                SetResult($"已读取所属企业：{info.Scope}，可直接输入激活码激活。", false);
            }
            catch (Exception ex)
            {
                SetResult("读取失败：" + ex.Message, true);
            }
            finally
            {
                _busy = false;
                SetBusyButtons(true);
            }
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var code = CodeBox.Text.Trim();
            if (code.Length == 0)
            {
                SetResult("请输入激活码", true);
                return;
            }
            if (ScopeText.Text == "--" || string.IsNullOrWhiteSpace(PcLicenseService.Instance.State.Account))
            {
                SetResult("请先在①填写主机地址并点击「读取企业信息」", true);
                return;
            }
            _busy = true;
            SetBusyButtons(false);
            try
            {
                var msg = await PcLicenseService.Instance.ActivateAsync(code);
                // Success is judged by the service's Locked flag, not by the returned text; msg is
                // shown, as an error, only when the license stays locked.
                if (!PcLicenseService.Instance.Locked)
                {
                    SetResult("激活成功，授权已开通。", false);
                    DialogResult = true;
                    Close();
                    return;
                }
                SetResult(msg, true);
            }
            catch (Exception ex)
            {
                SetResult("激活异常：" + ex.Message, true);
            }
            finally
            {
                _busy = false;
                SetBusyButtons(true);
            }
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            SetBusyButtons(false);
            try
            {
                var msg = await PcLicenseService.Instance.VerifyAsync();
                // Unlike the load-time check, an "ok" that leaves the license locked is shown in
                // red here.
                if (msg == "ok" && !PcLicenseService.Instance.Locked)
                {
                    SetResult("联网校验通过，离线宽限已延续。", false);
                    DialogResult = true;
                    Close();
                    return;
                }
                SetResult(msg == "offline" ? "无法连接官网（网络不可达），请稍后重试。" : msg, true);
            }
            catch (Exception ex)
            {
                SetResult("校验异常：" + ex.Message, true);
            }
            finally
            {
                _busy = false;
                SetBusyButtons(true);
            }
        }

        private void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute opens the account-center URL in the default browser; any failure to
            // start it is ignored.
            var baseUrl = SiteCenter.NormalizeBase(PcLicenseService.Instance.State.SiteBase);
            var url = baseUrl + "/Account/Center";
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { /* ignore */ }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// All three buttons are toggled together, including Verify even when it is hidden.
        /// </summary>
        private void SetBusyButtons(bool enabled)
        {
            FetchBtn.IsEnabled = enabled;
            ActivateBtn.IsEnabled = enabled;
            VerifyBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// Red marks errors and green marks success; a new brush is created on each call.
        /// </summary>
        private void SetResult(string text, bool error)
        {
            ResultText.Foreground = new SolidColorBrush(error
                ? System.Windows.Media.Color.FromRgb(0xC5, 0x30, 0x30)
                : System.Windows.Media.Color.FromRgb(0x27, 0xAE, 0x60));
            ResultText.Text = text;
        }
    }
}
