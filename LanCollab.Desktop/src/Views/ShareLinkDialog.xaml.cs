/*
 * Shows a share link for one file and lets the user pick visibility ("company" or "all") and an
 * expiry time, calling the supplied builder asynchronously with both values on each change. A
 * generation counter lets only the newest request update the URL box and the expiry hint, so
 * slower, older results are dropped. Changes are ignored until the window has loaded.
 */
using LanCollab.Desktop.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LanCollab.Desktop.Views
{
    /// <summary>
    /// 对外用途与有效期选择对话框
    /// </summary>
    public partial class ShareLinkDialog : DialogWindowBase
    {
        // 参数变动时重新生成链接
        private readonly Func<string, int, Task<string>> _urlBuilder;
        private bool _initialized;
        /// <summary>
        /// Incremented once per request; each task compares its captured value with this to tell
        /// whether it is still the latest.
        /// </summary>
        private int _gen;

        public ShareLinkDialog(string fileName, Func<string, int, Task<string>> urlBuilder, string title = "分享")
        {
            InitializeComponent();
            Title = title;
            FileNameText.Text = fileName;
            _urlBuilder = urlBuilder;
            // This may raise Expire_Changed, but _initialized is still false here, so no request
            // starts before Loaded.
            ExpireCombo.SelectedIndex = 0;
            Loaded += (_, _) =>
            {
                _initialized = true;
                RefreshUrl();
            };
        }

        private string CurrentVisibility =>
            CompanyVisibleRadio.IsChecked == true ? "company" : "all";

        private int CurrentExpireSeconds
        {
            get
            {
                // The seconds come from the selected item's Tag; a missing or non-numeric Tag
                // yields 0, which leaves the expiry hint empty.
                if (ExpireCombo.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var s))
                    return s;
                return 0;
            }
        }

        /// <summary>
        /// 触发链接重生。
        /// latest-wins 代数比对 —— 只有最后一次调用的结果会落到界面上，
        /// 中间的结果直接丢弃，避免旧链接覆盖新选项。
        /// </summary>
        private void RefreshUrl()
        {
            _ = RefreshUrlCoreAsync(++_gen);
        }

        private async Task RefreshUrlCoreAsync(int gen)
        {
            string url;
            int seconds;
            try
            {
                if (gen == _gen) UrlBox.Text = "正在生成…";
                url = await _urlBuilder(CurrentVisibility, CurrentExpireSeconds) ?? "";
            }
            catch (Exception ex)
            {
                url = "";
                // A failure from a superseded request is dropped so its error text cannot
                // overwrite a newer result.
                if (gen != _gen) return;
                try { ExpireHint.Text = $"无法生成链接：{ex.GetType().Name} - {ex.Message}"; } catch (Exception inner) { ClientDiagnostics.Swallow(inner); }
                UrlBox.Text = "";
                return;
            }
            if (gen != _gen) return; // 仍有更新的请求在路上，丢弃本次结果
            UrlBox.Text = url;
            // Read again after the await so the hint matches the selection now shown; for example,
            // a Tag of 3600 shows the current time plus one hour.
            seconds = CurrentExpireSeconds;
            try
            {
                ExpireHint.Text = seconds > 0
                    ? $"链接将于 {DateTime.Now.AddSeconds(seconds):yyyy-MM-dd HH:mm} 过期，过期后自动失效"
                    : "";
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        private void Visibility_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            RefreshUrl();
        }

        private void Expire_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            RefreshUrl();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Skips copying while the box is empty or still shows the placeholder.
            if (string.IsNullOrWhiteSpace(UrlBox.Text) || UrlBox.Text == "正在生成…") return;
            Clipboard.SetText(UrlBox.Text);
            CopyBtn.Content = "已复制";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
