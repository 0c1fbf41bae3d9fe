/*
 * Lets a host operator sign in with a site account, shows the current host license state, and
 * lists activation-code seats that can be unbound from their PCs. Page rendering runs through
 * Reload, which snapshots ActivationStore on the calling thread and then runs DoReload on the UI
 * thread. DoReload fills the status panel and then starts RefreshQuotasAsync, which fetches the
 * seat list from the site and rebuilds the card list. Login, unbind and logout change license
 * state; the page re-renders when HostLicense.StateChanged fires while it is loaded, or when it
 * calls Reload or RefreshQuotasAsync itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NORVALOR.Host.Services;
using NORVALOR.Shared;
using NORVALOR.Shared.Controls;

namespace NORVALOR.Host;

/// <summary>主机激活页：购买主机许可的官网账号登录 → 复验 → 业务功能授权。</summary>
public partial class ActivationPage : UserControl
{
    /// <summary>
    /// Set while a login is in flight, so repeated clicks cannot start a second LoginAsync before
    /// the first one ends.
    /// </summary>
    private bool _busy;

    public ActivationPage()
    {
        InitializeComponent();
        // The static event is subscribed only while the page is in the visual tree and removed on
        // Unloaded, so a detached page is not kept alive by HostLicense or re-rendered; Reload
        // below still renders once before the first Loaded.
        Loaded += (_, _) => HostLicense.StateChanged += OnStateChanged;
        Unloaded += (_, _) => HostLicense.StateChanged -= OnStateChanged;
        Reload();
    }

    /// <summary>心跳/后台复验变更授权状态时的回调（事件可能来自后台线程）。</summary>
    private void OnStateChanged()
    {
        // BeginInvoke queues the reload on the UI thread without blocking the raising thread, so a
        // background license check is not held up by rendering.
        Dispatcher.BeginInvoke(Reload);
    }

    /// <summary>从本地授权状态刷新 → 界面（可从非 UI 线程安全调用）。</summary>
    public void Reload()
    {
        // State and Status are read on the caller's thread and passed along, so the UI renders the
        // values seen at call time even when the render itself is queued.
        var st = ActivationStore.State;
        var status = ActivationStore.Status;
        if (Dispatcher.CheckAccess()) DoReload(st, status);
        else Dispatcher.BeginInvoke(() => DoReload(st, status));
    }

    private void DoReload(ActivationStore.ActivationState st, HostLicenseStatus status)
    {
        // Rebuilt on every render; the machine id is always shown, signed in or not.
        MachineText.Text = ActivationStore.GetMachineId();
        // Only fills an empty box, so a user's edit is not overwritten. Filling it raises
        // TextChanged, which writes the value back into the saved config.
        if (string.IsNullOrEmpty(SiteBox.Text))
            SiteBox.Text = HostLicense.SiteBase;

        var gray = Color.FromRgb(0xA0, 0xAE, 0xC0);
        var green = Color.FromRgb(0x27, 0xAE, 0x60);
        var orange = Color.FromRgb(0xE6, 0x7E, 0x22);
        var red = Color.FromRgb(0xC5, 0x30, 0x30);

        (Brush dot, string label) = status switch
        {
            HostLicenseStatus.Authorized => (new SolidColorBrush(green), "已授权"),
            HostLicenseStatus.Unpaid => (new SolidColorBrush(orange), "未购买许可"),
            HostLicenseStatus.Blocked => (new SolidColorBrush(red), "账号被封禁"),
            HostLicenseStatus.Expired => (new SolidColorBrush(orange), "会话失效"),
            HostLicenseStatus.GraceExpired => (new SolidColorBrush(red), "离线宽限已到"),
            _ => (new SolidColorBrush(gray), "未授权"),
        };
        StateDot.Fill = dot;
        StateText.Text = label;
        // Only the authorized label uses the same color as its dot; every other status gets one
        // shared text color, while the dot still differs per status.
        StateText.Foreground = new SolidColorBrush(status == HostLicenseStatus.Authorized
            ? green : Color.FromRgb(0x1A, 0x20, 0x2C));

        // An empty account shows a placeholder rather than an empty field.
        AccText.Text = string.IsNullOrEmpty(st.Account) ? "--" : st.Account;
        // Unknown or missing plan strings fall through to the placeholder, so a new server value
        // never throws here.
        PlanText.Text = st.Plan switch
        {
            "paid" => "已开通主机许可",
            "unpaid" => "未购买（业务锁定）",
            "blocked" => "已封禁（业务锁定）",
            _ => "--",
        };
        ExpireText.Text = FormatExpireText(st.HostExpiresAt);
        if (!string.IsNullOrEmpty(st.LastVerifyUtc)
            && LicenseClock.TryParseUtc(st.LastVerifyUtc, out var v))
            VerifyText.Text = v.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        else
            VerifyText.Text = "--";
        // A non-positive GraceDays falls back to 30 days; for example 0 gives 30 × 24 = 720 hours,
        // and 7 gives 168.
        var graceHours = (st.GraceDays > 0 ? st.GraceDays : 30) * 24.0;
        if (status == HostLicenseStatus.Authorized)
        {
            var elapsed = LicenseClock.HoursSinceUtc(st.LastVerifyUtc);
            // Remaining grace is clamped at zero. For example, with 720 hours allowed and 10.4
            // hours since the last check, it shows "about 710 hours" (the :0 format rounds).
            var left = Math.Max(0, graceHours - elapsed);
            GraceText.Text = $"剩余约 {left:0} 小时";
            HintText.Text = "· 主机每 15 分钟联网复验一次，成功即自动延续离线宽限\n"
                          + "· 账号到期/封禁/离线超期时，业务功能会自动锁定";
        }
        else
        {
            // When not authorized, the total grace window is shown instead of a countdown.
            GraceText.Text = $"共 {graceHours:0} 小时";
            HintText.Text = "· " + ActivationStore.StatusHint + "\n"
                          + "· 在左侧用购买主机许可的官网账号登录即可开通";
        }

        // Once an account is stored, the input box is cleared; while signed out, whatever the user
        // typed is kept.
        AccBox.Text = string.IsNullOrEmpty(st.Account) ? AccBox.Text : "";
        LogoutBtn.Visibility = string.IsNullOrEmpty(st.Account) ? Visibility.Collapsed : Visibility.Visible;

        // The quota task is discarded, so rendering does not wait for the network; the seat list
        // fills in when the request returns.
        _ = RefreshQuotasAsync();
    }

    /// <summary>
    /// Turns an expiry timestamp into display text. Empty means a perpetual license. A value that
    /// cannot be parsed is returned unchanged.
    /// </summary>
    private static string FormatExpireText(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "买断永久";
        if (DateTime.TryParse(iso, out var dt))
        {
            // Despite its name, local holds the expiry in UTC. A parsed value with Local or
            // Unspecified kind is converted to UTC so the subtraction from UtcNow compares like
            // with like.
            var local = dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();
            var days = (local - DateTime.UtcNow).TotalDays;
            var text = local.ToLocalTime().ToString("yyyy-MM-dd");
            if (days < 0) return text + " 已过期";
            // Partial days round up. For example, 3.2 days left shows 4 days, and 0.1 days shows
            // 1. A past expiry has already returned the expired text above.
            return $"{text} 到期（剩余 {Math.Max(0, (int)Math.Ceiling(days))} 天）";
        }
        return iso;
    }

    // ---------- 激活额度 ----------

    /// <summary>拉取授权中心返回的激活码额度并刷新列表。</summary>
    private async Task RefreshQuotasAsync()
    {
        var st = ActivationStore.State;
        // Without both an account and a host token there is nothing to query, so the header fields
        // are reset and an empty-state tip replaces the list.
        if (string.IsNullOrEmpty(st.Account) || string.IsNullOrEmpty(st.HostToken))
        {
            PlanTitleText.Text = "--";
            SeatsText.Text = "--";
            QuotaSummary.Text = "";
            ShowQuotaEmpty("登录并授权后可查看激活码与解绑设备");
            return;
        }

        // The blocking site call runs on the thread pool. Because this method is started from the
        // UI thread, the code after await resumes there and can touch controls.
        var res = await Task.Run(() => SiteClient.HostQuotas(HostLicense.SiteBase, st.Account!, st.HostToken!));
        if (res is null || !res.Ok)
        {
            // A null result is treated as a connection failure; a non-OK result shows the server's
            // message when one is present.
            ShowQuotaEmpty(res?.Message ?? "无法连接官网授权中心");
            return;
        }
        var view = res.DataAs<SiteLicenseView>();
        if (view is null)
        {
            ShowQuotaEmpty("授权数据解析失败");
            return;
        }
        // A blank title falls back to a fixed label for "paid" plans and to a placeholder for any
        // other plan.
        PlanTitleText.Text = string.IsNullOrWhiteSpace(view.PlanTitle)
            ? (view.Plan == "paid" ? "已开通主机许可" : "--") : view.PlanTitle;
        SeatsText.Text = $"{view.PurchasedSeats} 席（剩余 {view.Available} / 已绑 {view.Bound}）";
        QuotaSummary.Text = $"共 {view.PurchasedSeats} 席 · 可用 {view.Available} · 已绑定 {view.Bound}";
        BuildQuotaList(view);
    }

    private void ShowQuotaEmpty(string tip)
    {
        // The list is cleared first so the tip is the only item and never sits beside stale seat
        // cards.
        QuotaList.Items.Clear();
        QuotaList.Items.Add(new TextBlock
        {
            Text = tip,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xAE, 0xC0)),
            Margin = new Thickness(0, 4, 0, 4),
        });
    }

    private void BuildQuotaList(SiteLicenseView view)
    {
        QuotaList.Items.Clear();
        // A null seat list is treated the same as an empty one and shows the empty-state tip.
        var quotas = view.Quotas ?? new List<SiteQuotaItem>();
        if (quotas.Count == 0)
        {
            ShowQuotaEmpty("暂无激活码额度（购买含席位套餐后自动生成）");
            return;
        }
        foreach (var item in quotas)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xFA, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };
            // 紧凑布局：左侧激活码 + 状态，右侧设备信息与解绑按钮同排，只用一行。
            var grid = new Grid();
            // Four columns: code, status, binding details (takes the remaining width), and an
            // unbind button or placeholder.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            grid.Children.Add(new TextBlock
            {
                Text = item.Code,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0x37, 0x48)),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Unknown status strings are shown as sent, in a neutral color, so new server states
            // are still visible.
            var (txt, col) = item.Status switch
            {
                "available" => ("可用", Color.FromRgb(0x27, 0xAE, 0x60)),
                "bound" => ("已绑定", Color.FromRgb(0x2D, 0x7D, 0xF0)),
                "disabled" => ("已停用", Color.FromRgb(0xC5, 0x30, 0x30)),
                _ => (item.Status, Color.FromRgb(0x71, 0x80, 0x96)),
            };
            var stateText = new TextBlock
            {
                Text = txt,
                FontSize = 12,
                Foreground = new SolidColorBrush(col),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(stateText, 1);
            grid.Children.Add(stateText);

            // 绑定信息与解绑按钮在同一行：信息堆叠在左，解绑按钮紧贴右侧
            var infoPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(infoPanel, 2);
            if (item.Status == "bound")
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = !string.IsNullOrWhiteSpace(item.MachineName) ? item.MachineName! : (item.MachineId ?? ""),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0x37, 0x48)),
                });
                if (!string.IsNullOrWhiteSpace(item.MachineId))
                {
                    infoPanel.Children.Add(new TextBlock
                    {
                        Text = item.MachineId,
                        FontSize = 11,
                        FontFamily = new FontFamily("Consolas"),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                    });
                }
                // A scope name is preferred over the scope account; if both are blank, the
                // binding-account line is left out.
                var scopeLabel = !string.IsNullOrWhiteSpace(item.ScopeName) ? item.ScopeName : item.ScopeAccount;
                if (!string.IsNullOrWhiteSpace(scopeLabel))
                {
                    infoPanel.Children.Add(new TextBlock
                    {
                        Text = "绑定主机账号：" + scopeLabel,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x2D, 0x7D, 0xF0)),
                        Margin = new Thickness(0, 2, 0, 0),
                    });
                }
            }
            else
            {
                infoPanel.Children.Add(new TextBlock
                {
                    Text = "未绑定设备",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xAE, 0xC0)),
                });
            }
            grid.Children.Add(infoPanel);

            if (item.Status == "bound")
            {
                var unbindBtn = new Button
                {
                    Content = "解绑",
                    Width = 64,
                    Height = 30,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
                    Background = Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xF1, 0xC4, 0xC0)),
                    BorderThickness = new Thickness(1),
                    Tag = item.Code,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(unbindBtn, 3);
                unbindBtn.Click += Unbind_Click;
                grid.Children.Add(unbindBtn);
            }
            else
            {
                // Unbound rows get a dash in column 3 so the column stays filled and rows line up.
                var placeholder = new TextBlock
                {
                    Text = "—",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xA0, 0xAE, 0xC0)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(placeholder, 3);
                grid.Children.Add(placeholder);
            }

            card.Child = grid;
            QuotaList.Items.Add(card);
        }
    }

    private async void Unbind_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose Tag is missing or blank, so only buttons built by BuildQuotaList
        // can start an unbind.
        if (sender is not Button btn || btn.Tag is not string code || string.IsNullOrWhiteSpace(code)) return;
        if (AppMessageBox.Show("确定解绑激活码 " + code + " 吗？该 PC 将立即失效，激活码可重新用于其它电脑。",
                "解绑激活码", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Disabled to block repeat clicks. The button is not re-enabled because the refresh below
        // rebuilds every card.
        btn.IsEnabled = false;
        var st = ActivationStore.State;
        var res = await Task.Run(() => SiteClient.HostUnbind(HostLicense.SiteBase, code!, st.HostToken!));
        if (res is not null && res.Ok)
            SetResult("已解绑 " + code, ok: true);
        else
            SetResult(res?.Message ?? "解绑失败（无法连接官网授权中心）", ok: false);
        // Refreshes the list whether the unbind succeeded or failed, so the list shows the
        // server's current bindings.
        await RefreshQuotasAsync();
    }

    private async void QuotaRefresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshQuotasAsync();
    }

    /// <summary>
    /// Both sections start expanded, which matches a 90-degree chevron; each click flips the flag,
    /// the body visibility and the chevron angle together.
    /// </summary>
    private bool _statusExpanded = true;
    private bool _quotaExpanded = true;

    private void ToggleStatus_Click(object sender, MouseButtonEventArgs e)
    {
        _statusExpanded = !_statusExpanded;
        StatusBody.Visibility = _statusExpanded ? Visibility.Visible : Visibility.Collapsed;
        ChevronStatus.RenderTransform = new System.Windows.Media.RotateTransform(_statusExpanded ? 90 : 0);
    }

    private void ToggleQuota_Click(object sender, MouseButtonEventArgs e)
    {
        _quotaExpanded = !_quotaExpanded;
        QuotaBody.Visibility = _quotaExpanded ? Visibility.Visible : Visibility.Collapsed;
        ChevronQuota.RenderTransform = new System.Windows.Media.RotateTransform(_quotaExpanded ? 90 : 0);
    }

    /// <summary>授权中心地址随输入框保存到配置。</summary>
    private void SiteBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var cfg = ConfigService.Current;
        var new_ = SiteBox.Text.Trim();
        // Saves only when the trimmed text differs ignoring case, so a case-only edit is not
        // written. Any other change is saved on each keystroke.
        if (!string.Equals(cfg.SiteBaseUrl, new_, StringComparison.OrdinalIgnoreCase))
        {
            cfg.SiteBaseUrl = new_;
            ConfigService.Save(cfg);
        }
    }

    private void SetResult(string text, bool ok)
    {
        ActResult.Foreground = new SolidColorBrush(ok
            ? Color.FromRgb(0x27, 0xAE, 0x60)
            : Color.FromRgb(0xE6, 0x7E, 0x22));
        ActResult.Text = text;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a login returns at once; _busy is cleared only in finally, so an
        // exception cannot leave the page stuck.
        if (_busy) return;
        var account = AccBox.Text.Trim();
        var password = PassBox.Password;
        if (account.Length == 0 || password.Length == 0)
        {
            SetResult("请输入官网账号与密码。", ok: false);
            return;
        }
        _busy = true;
        LoginBtn.IsEnabled = false;
        SetResult("正在连接官网授权中心…", ok: true);
        try
        {
            var msg = await HostLicense.LoginAsync(account, password);
            // Re-renders right away instead of waiting for the state event, so the result color
            // below reflects the status after login.
            Reload();
            // The server message is shown green only if the store now reports Authorized, even
            // when the call itself returned normally.
            SetResult(msg, ok: ActivationStore.Status == HostLicenseStatus.Authorized);
        }
        catch (Exception ex)
        {
            SetResult("登录异常：" + ex.Message, ok: false);
        }
        finally
        {
            _busy = false;
            LoginBtn.IsEnabled = true;
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (AppMessageBox.Show("确定退出官网授权吗？退出后本机业务功能将锁定，直到重新登录。",
                "退出官网授权", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Logout runs off the UI thread. This handler does not call Reload, so the panel updates
        // only if a state event arrives.
        await Task.Run(() => HostLicense.Logout());
        SetResult("已退出官网授权。", ok: false);
    }

    private void OpenSite_Click(object sender, RoutedEventArgs e)
    {
        // Authorized hosts open the site root; any other status opens the plans path so the user
        // can buy a license.
        var url = ActivationStore.Status == HostLicenseStatus.Authorized
            ? HostLicense.SiteBase
            : HostLicense.SiteBase + "/plans";
        try
        {
            // UseShellExecute hands the URL to the OS so the default browser opens it. A launch
            // failure is shown in the result line instead of escaping the handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetResult("打开官网失败：" + ex.Message, ok: false);
        }
    }
}
