/*
 * Browses and edits a remote shared folder through Session.Host: it lists entries at a relative
 * path, moves into and out of folders, creates folders, uploads, downloads and deletes, and in
 * host mode changes the share root. The shared state is _currentPath. Navigation handlers set it
 * and then call RefreshAsync, which reloads the listing for it and rebuilds the bound _files
 * collection. A 3-second timer also calls RefreshAsync while the page is loaded. Most operations
 * first check Session.Host.IsReachable and report their outcome in StatusText. FileViewModel wraps
 * each listed item with display-ready text.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;          // OpenFileDialog / SaveFileDialog
using NORVALOR.Shared.Controls;
using NORVALOR.Shared.Services;

namespace NORVALOR.Shared.Views
{
    /// <summary>
    /// 单个文件/文件夹的显示数据。
    /// </summary>
    public class FileViewModel
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Path relative to the share root, taken from the listing; it becomes _currentPath when a
        /// folder is opened and is passed to download and delete calls.
        /// </summary>
        public string RelPath { get; set; } = "";
        public bool IsDir { get; set; }
        /// <summary>图标：文件夹📁 / 文件📄（用emoji避免外部图标资源依赖）。</summary>
        public string Icon => IsDir ? "📁" : "📄";
        public string TypeText => IsDir ? "文件夹" : "文件";
        /// <summary>文件大小友好显示。</summary>
        public string SizeText => IsDir ? "-" : FormatSize(Size);
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public string ModifiedText => Modified.ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// Uses the largest unit whose range contains the value: 1536 gives 1536/1024 = "1.5 KB",
        /// and 5,242,880 gives "5.0 MB"; from 1024³ up it shows two decimals, and negative values
        /// fall into the bytes branch.
        /// </summary>
        private static string FormatSize(long b)
        {
            if (b < 1024) return $"{b} B";
            if (b < 1024 * 1024) return $"{b / 1024.0:0.0} KB";
            if (b < 1024L * 1024 * 1024) return $"{b / 1024.0 / 1024:0.0} MB";
            return $"{b / 1024.0 / 1024 / 1024:0.00} GB";
        }
    }

    /// <summary>
    /// 对应 filesharepage.xaml 的 x:Class FileSharePage。
    /// 职责：把 Services.HostClient（文件接口）的功能翻译成界面操作。
    /// 职责边界：不升级文件接口为完整云盘，不处理权限/预览。
    /// </summary>
    public partial class FileSharePage : UserControl
    {
        private readonly ObservableCollection<FileViewModel> _files = new();
        // 当前浏览路径，相对共享根目录，"" 代表根目录
        private string _currentPath = "";
        // 上一次记录的共享根，用于自动刷新时检测"共享目录被切换"（如连接主机后拉到主机共享根）
        private string _lastShareRoot = "";
        public bool IsHostMode { get => (bool)GetValue(IsHostModeProperty); set => SetValue(IsHostModeProperty, value); }
        /// <summary>
        /// The callback runs only when the value changes, so the button keeps its initial
        /// visibility until IsHostMode first moves away from its default of false.
        /// </summary>
        public static readonly DependencyProperty IsHostModeProperty =
            DependencyProperty.Register(nameof(IsHostMode), typeof(bool), typeof(FileSharePage),
                new PropertyMetadata(false, (d, _) =>
                {
                    var page = (FileSharePage)d;
                    page.SetShareRootBtn.Visibility = page.IsHostMode ? Visibility.Visible : Visibility.Collapsed;
                }));
        /// <summary>
        /// Raised with the root path returned by the host after SetShareRoot_Click succeeds.
        /// </summary>
        public event Action<string>? ShareRootChanged;

        // ★ 自动刷新定时器（3秒），与白板页面保持一致风格
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        public FileSharePage()
        {
            InitializeComponent();
            // Binding the same collection once means RefreshAsync only clears and refills it, and
            // the list updates in place.
            FileList.ItemsSource = _files;

            // ★ 初始化定时器：3秒轮询一次
            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // Ticks skip the refresh while the host is unreachable, so polling doesn't overwrite
            // StatusText with the connect prompt every 3 seconds.
            _refreshTimer.Tick += async (_, _) => { if (Session.Host.IsReachable) await RefreshAsync(); };

            // ★ 页面可见时启动定时器，隐藏时暂停（省资源）
            Loaded += async (_, _) => { _refreshTimer.Start(); if (Session.Host.IsReachable) await RefreshAsync(); };
            // Together with Loaded, this limits polling to the time the page is loaded; the timer
            // starts again on the next Loaded.
            Unloaded += (_, _) => { _refreshTimer.Stop(); };
        }

        // 统一校验：未连接主机时操作无意义，直接提示
        private bool CheckConnected()
        {
            // Called at the top of RefreshAsync and most handlers; when false, the caller returns
            // without calling the host.
            if (!Session.Host.IsReachable)
            {
                StatusText.Text = "请先在「连接主机」页面连接主机端";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any exception from the host calls ends up in StatusText instead of propagating, which
        /// matters because the callers are async void handlers and timer ticks.
        /// </summary>
        private async Task RefreshAsync()
        {
                if (!CheckConnected()) return;
            try
            {
                StatusText.Text = "正在加载…";

                // ★ 两个独立操作无依赖关系，用 Task.WhenAll 并发请求，比串行省一个网络往返延迟
                var healthTask = Session.Host.HealthAsync();
                var listTask = Session.Host.ListFilesAsync(_currentPath);
                await Task.WhenAll(healthTask, listTask);

                // Reading Result here doesn't block, because both tasks have finished; if either
                // one faulted, WhenAll has already thrown into the catch.
                var health = healthTask.Result;
                var items = listTask.Result;

                // ★ 检测共享目录是否发生了变化（例如刚连接过主机导致主机共享根切换）
                // 若是，则重置到共享根根目录并重新拉取列表，避免"本地旧路径"去访问"主机新共享根"下的不存在路径（404）
                if (_lastShareRoot != "" && _lastShareRoot != health.ShareRoot)
                {
                    _currentPath = "";
                    items = await Session.Host.ListFilesAsync("");
                }
                _lastShareRoot = health.ShareRoot;

                ShareRootText.Text = "📂 共享文件夹：" + health.ShareRoot;

                _files.Clear();
                // 文件夹排在前面，然后按名称排序，符合资源管理器习惯
                foreach (var it in items.OrderByDescending(x => x.IsDir).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                    _files.Add(new FileViewModel
                    {
                        Name = it.Name,
                        RelPath = it.RelPath,
                        IsDir = it.IsDir,
                        Size = it.Size,
                        Modified = it.Modified
                    });

                // Shows backslash paths with forward slashes: "docs\img" displays as "/docs/img",
                // and the root displays as "/".
                PathText.Text = "/" + _currentPath.Replace('\\', '/');
                StatusText.Text = $"共 {_files.Count} 项";
            }
            catch (Exception ex)
            {
                StatusText.Text = "加载失败：" + ex.Message;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        /// <summary>
        /// Cuts after the last separator of either kind: "a/b/c" has idx 3 and gives "a/b"; "a" has
        /// idx -1 and gives ""; a separator at index 0 also gives the root.
        /// </summary>
        private async void Up_Click(object sender, RoutedEventArgs e)
        {
            // 返回上一层：截掉当前路径的最后一段
            int idx = _currentPath.LastIndexOfAny(new[] { '/', '\\' });
            _currentPath = idx <= 0 ? "" : _currentPath.Substring(0, idx);
            await RefreshAsync();
        }

        private async void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击进入文件夹
            if (FileList.SelectedItem is FileViewModel vm && vm.IsDir)
            {
                // RelPath is already relative to the share root, so it replaces _currentPath
                // rather than being appended to it.
                _currentPath = vm.RelPath;
                await RefreshAsync();
            }
        }

        private async void Mkdir_Click(object sender, RoutedEventArgs e)
        {
                if (!CheckConnected()) return;
            var dlg = new TextInputDialog { Title = "新建文件夹", Prompt = "文件夹名称：" };
            // TextInputDialog already trims Result, but it can still be empty after OK, so the
            // empty check is what stops blank names.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Result))
            {
                var (ok, err) = await Session.Host.MkdirAsync(_currentPath, dlg.Result.Trim());
                StatusText.Text = ok ? "已创建文件夹 " + dlg.Result.Trim() : "创建失败：" + err;
                if (ok) await RefreshAsync();
            }
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
                if (!CheckConnected()) return;
            var dlg = new OpenFileDialog { Title = "选择要上传的文件", Multiselect = true };
            if (dlg.ShowDialog() != true) return;

            // Files upload one at a time, each awaited. A failed file shows its own message box
            // and the loop moves on. The list refreshes once, after all uploads.
            foreach (var path in dlg.FileNames)
                await UploadOneAsync(path);
            await RefreshAsync();
        }

        private async Task UploadOneAsync(string filePath)
        {
            ProgressBar.Visibility = Visibility.Visible;
            StatusText.Text = $"正在上传 {Path.GetFileName(filePath)} …";

            // A Progress created on the UI thread posts its callbacks back there, so the
            // ProgressBar can be set directly. Skipping TotalBytes of 0 avoids a NaN or infinite
            // value.
            var progress = new Progress<(long Bytes, long TotalBytes)>(p =>
            {
                if (p.TotalBytes > 0)
                    ProgressBar.Value = p.Bytes * 100.0 / p.TotalBytes;
            });

            var (ok, err) = await Session.Host.UploadAsync(_currentPath, filePath, progress);

            if (!ok)
            {
                StatusText.Text = "上传失败：" + err;
                AppMessageBox.Show("上传失败：" + err, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            ProgressBar.Visibility = Visibility.Collapsed;
            // On failure this keeps the failure text set above instead of replacing it.
            StatusText.Text = ok ? "上传完成：" + Path.GetFileName(filePath) : StatusText.Text;
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckConnected()) return;
            // Folders are rejected here, so only a single selected file can be downloaded.
            if (FileList.SelectedItem is not FileViewModel item || item.IsDir)
            {
                StatusText.Text = "请先选中一个文件";
                return;
            }

            var dlg = new SaveFileDialog { Title = "保存到", FileName = item.Name };
            if (dlg.ShowDialog() != true) return;

            ProgressBar.Visibility = Visibility.Visible;
            StatusText.Text = $"正在下载 {item.Name} …";

            var progress = new Progress<(long Bytes, long TotalBytes)>(p =>
            {
                if (p.TotalBytes > 0)
                    ProgressBar.Value = p.Bytes * 100.0 / p.TotalBytes;
            });

            // Writes to the local path chosen in the save dialog; the host side is addressed by
            // RelPath.
            var (ok, err) = await Session.Host.DownloadAsync(item.RelPath, dlg.FileName, progress);

            ProgressBar.Visibility = Visibility.Collapsed;
            StatusText.Text = ok ? "下载完成：" + item.Name : "下载失败：" + err;
            if (!ok)
            {
                AppMessageBox.Show("下载失败：" + err, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckConnected()) return;
            // Unlike download, delete accepts folders as well as files.
            if (FileList.SelectedItem is not FileViewModel item)
            {
                StatusText.Text = "请先选中要删除的项目";
                return;
            }
            // Only an explicit Yes continues; No or closing the box cancels.
            if (AppMessageBox.Show(
                $"确定删除「{item.Name}」？", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var (ok, err) = await Session.Host.DeleteAsync(item.RelPath);
            StatusText.Text = ok ? "已删除" : "删除失败：" + err;
            if (ok) await RefreshAsync();
        }

        // ===== 设置共享磁盘（主机可将任何一个盘符整个分享出去）=====
        // 直接用文件夹选择器，选中的可以是整个盘符根目录
        // （如 C:\、D:\），实现"共享整个磁盘"或"只共享某一文件夹"
        private async void SetShareRoot_Click(object sender, RoutedEventArgs e)
        {
            // This handler does not call CheckConnected; it calls the host directly and treats any
            // empty reply as failure.
            var dlg = new OpenFolderDialog
            {
                Title = "选择共享磁盘或文件夹（可直接选择磁盘根目录）"
            };
            if (dlg.ShowDialog() != true) return;

            var result = await Session.Host.SetShareRootAsync(dlg.FolderName);
            // A null or empty return counts as failure; otherwise it is the root the host now
            // uses.
            if (!string.IsNullOrEmpty(result))
            {
                ShareRootText.Text = "📂 共享文件夹：" + result;
                ShareRootChanged?.Invoke(result);

                // Resetting before the refresh keeps the old subpath from being listed under the
                // new root.
                _currentPath = ""; // 切换共享目录后回到根目录
                await RefreshAsync();
            }
            else
            {
                AppMessageBox.Show("设置共享目录失败，请确认已启动服务且为本机操作", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
