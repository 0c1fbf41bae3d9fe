/*
 * Backs a WPF view that browses shared disks, which are either local folders or a remote host's
 * shares reached through the file-share service, and offers folder creation, upload, download,
 * rename, delete, sharing, preview and thumbnails. All navigation goes through NavigateToAsync. It
 * loads entries on a background task, then queues one dispatcher action that commits the current
 * disk, relative path, list, breadcrumbs, status and sidebar selection. Sync messages, shared-disk
 * changes, LAN file arrivals, load and visibility changes all trigger refreshes that re-enter that
 * same path. Opening a shared link sets a pending-locate flag and then a five-second protection
 * window, so these background refreshes cannot pull the view away from the located file. Each
 * programmatic sidebar selection is paired with _syncLocation so the selection handler does not
 * navigate a second time.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared;
using NORVALOR.Shared.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanCollab.Desktop.Views
{
    public partial class FileShareView : UserControl
    {
        // 防止程序化设置选中项时触发 SelectionChanged 导致重复导航
        private bool _syncLocation = false;
        /// <summary>
        /// Shared singleton service used for every listing, password check and file operation in
        /// this view.
        /// </summary>
        private readonly FileShareService _svc = FileShareService.Instance;
        /// <summary>
        /// Disk root of the directory currently shown; it stays empty until the first navigation
        /// commits, and while empty Root_Click and Up_Click do nothing.
        /// </summary>
        private string _currentDiskRoot = "";
        /// <summary>
        /// Path below _currentDiskRoot with forward slashes and no leading or trailing slash; empty
        /// means the disk root itself, e.g. "docs/reports" after entering docs and then reports.
        /// </summary>
        private string _currentRelative = "";
        /// <summary>
        /// Unfiltered entries of the current directory; the search box builds filtered copies from
        /// it and RefreshList binds it back.
        /// </summary>
        private ObservableCollection<FileItem> _allEntries = new();
        /// <summary>
        /// Backing list of the sidebar, exposed through Locations for binding and cleared and
        /// refilled in place by RefreshLocationsAsync.
        /// </summary>
        private ObservableCollection<ShareLocation> _locations = new();

        // 跳转定位 + 高亮（定位被同步打断时防闪烁/误清）
        private bool _pendingLocate = false;
        /// <summary>
        /// Set to five seconds after a successful highlight; until then sync refreshes and
        /// RefreshLocationsAsync skip navigation, and RefreshList re-attaches the highlight by
        /// name.
        /// </summary>
        private DateTime _locateProtectUntil = DateTime.MinValue;
        /// <summary>
        /// Both flags are read once in the constructor and only decide which toolbar and
        /// context-menu items are visible; the click handlers check PermissionService again.
        /// </summary>
        private readonly bool _canEditFiles;
        private readonly bool _canManageFolders;
 /// <summary>
 /// The single active highlight timer; null means no countdown is running, so the next
 /// StartHighlightTimer starts a fresh five-second window.
 /// </summary>
 private DispatcherTimer? _highlightTimer;
        /// <summary>
        /// Item that currently carries the highlight, kept so RefreshList can find its replacement
        /// by name when the list is swapped for new objects.
        /// </summary>
        private FileItem? _highlightedItem;
        /// <summary>
        /// UTC deadline for the highlight, fixed when the first timer starts and reused when the
        /// highlight moves to a rebound item.
        /// </summary>
        private DateTime _highlightExpireUtc;

        // 缩略图：节流并发 + 代际（换目录后旧的加载作废）
        private readonly SemaphoreSlim _thumbGate = new(2, 2);
        /// <summary>
        /// Incremented by each LoadThumbnailsAsync run; a run whose captured value no longer
        /// matches stops at its next image and does not assign its pending result.
        /// </summary>
        private int _thumbGeneration;

        /// <summary>
        /// Reads permissions, hides toolbar buttons the user may not use, makes sure the service
        /// roots exist, subscribes to disk-change, sync and LAN-receive events, and starts the
        /// first location load without awaiting it.
        /// </summary>
        public FileShareView()
        {
            InitializeComponent();
            DataContext = this;
            // Admin overrides both flags, so an admin without CanEditFiles still sees Upload,
            // Rename and Delete.
            _canEditFiles = PermissionService.IsAdmin || PermissionService.Current.CanEditFiles;
            _canManageFolders = PermissionService.IsAdmin || PermissionService.Current.CanManageFolders;
            ToolNewFolder.Visibility = _canManageFolders ? Visibility.Visible : Visibility.Collapsed;
            ToolUpload.Visibility = _canEditFiles ? Visibility.Visible : Visibility.Collapsed;
            ToolRename.Visibility = _canEditFiles ? Visibility.Visible : Visibility.Collapsed;
            ToolDelete.Visibility = _canEditFiles ? Visibility.Visible : Visibility.Collapsed;

            _svc.EnsureAllRoots();
            // 服务器共享磁盘增删 / 多机并发操作实时响应：订阅配置变更与 file-changed 同步消息
            NorvalorApiClient.Instance.SharedDisksChanged += OnSharedDisksChanged;
            // Removing before adding keeps this instance subscribed to the shared sync client only
            // once.
            DataSyncClient.Instance.MessageReceived -= OnSyncMessage;
            DataSyncClient.Instance.MessageReceived += OnSyncMessage;
            // Started without awaiting, so the constructor returns before the sidebar is filled.
            InitializeAsync();

            // 网络文件接收完成（对方把文件传到了我这里）时，刷新当前显示的目录
            LanNetworkService.Instance.FileReceived += OnNetFileReceived;
            // Any change to the transfers collection rebinds the whole transfer list through
            // RefreshTransferList.
            LanNetworkService.Instance.Transfers.CollectionChanged += (_, _) => RefreshTransferList();
            RefreshTransferList();
        }

        /// <summary>下载管理器：一键清理已完成的下载记录。</summary>
        private void DmClear_Click(object sender, RoutedEventArgs e) => DownloadManager.Instance.ClearFinished();
        /// <summary>
        /// Binding source for the sidebar; it returns the same collection instance that
        /// RefreshLocationsAsync clears and refills.
        /// </summary>
        public ObservableCollection<ShareLocation> Locations => _locations;

        /// <summary>
        /// 聊天窗口点击分享链接时调用：跳转到链接所属的共享磁盘并定位到该文件。
        /// 相对路径格式为：{共享根目录索引}/{相对于该根目录的文件路径}，斜杠分隔。
        ///
        /// 定位期间置 _pendingLocate：
        /// 无论由 OnLoaded / 同步消息 / 服务器配置变更触发的 RefreshLocations 在哪一刻调用 NavigateToAsync，
        /// 都只会应用“定位导航”（fromLocate）的目录，不再被其他导航覆盖回共享根目录。
        /// </summary>
        public async Task LocateByRelativePathAsync(string relative)
        {
            // Normalizes separators and trims slashes, e.g. "\2\docs\a.txt\" becomes
            // "2/docs/a.txt"; null or all-slash input returns without doing anything.
            string rel = (relative ?? "").Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(rel)) return;

            ClientDiagnostics.Log("INFO",
                $"[FS诊断] 收到定位请求 rel={rel}，当前目录={_currentDiskRoot}|{_currentRelative}");

            // Raised before any navigation so that results from other triggers are dropped in
            // NavigateToAsync's apply step; the finally lowers it even when locating throws or
            // finds nothing.
            _pendingLocate = true;
            try
            {
                await LocateByRelativePathCoreAsync(rel);
            }
            finally
            {
                _pendingLocate = false;
            }
        }

        /// <summary>
        /// Tries the numbered root first, then every shared root ordered by longest path, and shows
        /// a warning with the current listing if no attempt matches. Each attempt really navigates,
        /// so a failed search leaves the view on the last root tried.
        /// </summary>
        private async Task LocateByRelativePathCoreAsync(string rel)
        {
            // 确保已从服务器拉取共享磁盘列表，避免其他共享磁盘下的文件定位不到
            _svc.PreloadRemoteSharedDisks();
            // disks keeps the service order and raw strings so a numeric index in the link maps to
            // the same position; sortedDisks is a trimmed, case-insensitively de-duplicated copy
            // ordered longest first for the fallback scan.
            var disks = _svc.SharedDisks;
            var sortedDisks = (disks ?? new List<string>()).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim())
                .Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(d => d.Length).ToList();
            // With no usable root there is nothing to search, so the user is warned and no
            // navigation happens.
            if (sortedDisks.Count == 0)
            {
                AppMessageBox.Show(Window.GetWindow(this),
                    $"无法定位：相对路径「{rel}」不匹配任何共享根目录。\n可能该文件已被删除或链接来自其他主机。",
                    "打开分享链接", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: "1/docs/report.pdf" splits to ["1","docs","report.pdf"]; 1 is a valid index
            // into disks, so the first attempt opens disks[1] at "docs" and looks for
            // "report.pdf".
            var parts = rel.Split('/');
            // 优先按编号定位
            if (parts.Length >= 2 && int.TryParse(parts[0], out int rootIndex) &&
                rootIndex >= 0 && rootIndex < (disks?.Count ?? 0))
            {
                var rest = parts.Skip(1).ToArray();
                string targetName = rest[rest.Length - 1];
                // When only one part remains, the file sits directly in the root, so the parent
                // path is empty.
                string parentRel = rest.Length > 1 ? string.Join('/', rest.Take(rest.Length - 1)) : "";
                if (await NavigateAndLocateAsync(disks![rootIndex], parentRel, targetName)) return;
            }

            // 兜底：逐个共享根目录尝试
            string targetNameFallback = parts[parts.Length - 1];
            // The fallback uses every part as the path, including a leading index:
            // "1/docs/report.pdf" is searched in each root as parent "1/docs" with the name
            // "report.pdf".
            string parentRelFallback = parts.Length > 1 ? string.Join('/', parts.Take(parts.Length - 1)) : "";
            foreach (var disk in sortedDisks)
            {
                if (await NavigateAndLocateAsync(disk, parentRelFallback, targetNameFallback)) return;
            }

            // 全部失败：详细提示（含当前目录实际列出的文件，便于比对名称编码差异）
            var listed = string.Join("\n  ", FileCards.Items.Cast<FileItem>().Select(f => f.Name));
            AppMessageBox.Show(Window.GetWindow(this),
                $"已尝试所有共享磁盘根目录（共 {sortedDisks.Count} 个），均未找到「{targetNameFallback}」。\n\n" +
                $"当前目录实际列出的文件（共 {FileCards.Items.Count} 个）：\n  {listed}\n\n" +
                $"可能原因：\n  ① 文件已被删除或移动\n  ② 文件名编码不一致（请比对实际文件名与列表中同名项是否一致）\n  ③ 链接来自其他主机/其他共享根",
                "打开分享链接", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Navigates with fromLocate so the apply step is not blocked by _pendingLocate, then
        /// queues the search on the dispatcher. That action is queued after the navigation's own
        /// apply action, so it scans the newly bound list. Returns true only when an item name
        /// matches case-insensitively.
        /// </summary>
        private async Task<bool> NavigateAndLocateAsync(string disk, string rel, string targetName)
        {
            await NavigateToAsync(disk, rel, fromLocate: true);
            // The TaskCompletionSource lets the caller await a result produced inside the
            // dispatcher callback; SetResult in finally makes sure the await completes even if the
            // scan throws.
            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bool found = false;
                try
                {
                    // Clears any earlier highlight first so that only the match found below stays
                    // marked in this list.
                    foreach (var item in FileCards.Items)
                        if (item is FileItem fi) fi.IsHighlighted = false;

                    foreach (var item in FileCards.Items)
                    {
                        if (item is FileItem fi && string.Equals(fi.Name, targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            fi.IsHighlighted = true;
                            _highlightedItem = fi;
                            FileCards.SelectedItem = fi;
                            FileCards.ScrollIntoView(fi);
                            StatusText.Text = "已定位到：" + fi.Name + "（黄色高亮标记）";
                            // Opens the five-second protection window that stops sync refreshes
                            // from navigating away and lets RefreshList restore the highlight.
                            _locateProtectUntil = DateTime.UtcNow.AddSeconds(5);
                            ClientDiagnostics.Log("INFO", "[FS诊断] 高亮目标=" + fi.Name + "，启动5s计时/保护");
                            StartHighlightTimer(fi);
                            found = true;
                            break;
                        }
                    }
                }
                finally { tcs.SetResult(found); }
            }));
            return await tcs.Task;
        }

        /// <summary>按“首次高亮起算 5 秒”启动（而非每次替换重置），到点用快照 item 直接清除。</summary>
        private void StartHighlightTimer(FileItem item)
        {
            // The deadline is fixed only when no timer is active. For example, a first highlight
            // at t=0 expires at t=5 s, and a rebind at t=2 s replaces the timer with a 3 s
            // interval instead of restarting five seconds.
            if (_highlightTimer == null)
                _highlightExpireUtc = DateTime.UtcNow.AddSeconds(5);

            var remainingMs = (_highlightExpireUtc - DateTime.UtcNow).TotalMilliseconds;
            // If the deadline has already passed, the highlight is cleared at once instead of
            // creating a timer with a non-positive interval.
            if (remainingMs <= 0)
            {
                ClearHighlight(item);
                return;
            }

            // Stops the previous timer so that only the item captured by the newest timer is
            // cleared when time runs out.
            _highlightTimer?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(remainingMs) };
            // The tick clears the item captured here, not whatever _highlightedItem points to when
            // it fires.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                ClearHighlight(item);
            };
            _highlightTimer = timer;
            timer.Start();
        }

        private void ClearHighlight(FileItem item)
        {
            // Turns off the highlight on the given item and forgets it only if it is still the
            // tracked one; resetting _highlightTimer lets the next highlight start a fresh
            // five-second window.
            item.IsHighlighted = false;
            if (_highlightedItem == item) _highlightedItem = null;
            _highlightTimer = null;
            ClientDiagnostics.Log("INFO", "[FS诊断] 计时器到期清除高亮 " + item.Name);
        }

        /// <summary>
        /// Async void wrapper so the constructor can start the first location load without awaiting
        /// it.
        /// </summary>
        private async void InitializeAsync()
        {
            await RefreshLocationsAsync();
        }

        /// <summary>
        /// Queues the refresh on the dispatcher and asks it to keep the current disk and directory
        /// through preserveSelection.
        /// </summary>
        private void OnSharedDisksChanged()
        {
            ClientDiagnostics.Log("INFO", $"[FS诊断] SharedDisksChanged 触发");

            Dispatcher.BeginInvoke(async () =>
            {
                await RefreshLocationsAsync(preserveSelection: true);
            });
        }

        // preserveSelection：同步服务器配置变更时为 true（保留当前共享磁盘与目录、同步完即刻恢复）；启动 / 显示时为 false。
        private async Task RefreshLocationsAsync(bool preserveSelection = false)
        {
            // Captured before the await, so the location restored is the one shown when the
            // refresh began, even if navigation happens while disks are enumerated.
            string prevPath = preserveSelection ? _currentDiskRoot : "";
            string prevRelative = preserveSelection ? _currentRelative : "";

            // 磁盘枚举 / 存在性探测可能很慢（USB/网络盘、首次冷启动），放后台线程。
            var newList = await Task.Run(() =>
            {
                // Runs on a thread-pool thread; blank entries and entries whose path cannot be
                // normalized are skipped.
                var list = new List<ShareLocation>();
                foreach (var d in _svc.SharedDisks)
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    string root;
                    try { root = Path.GetFullPath(d); } catch { continue; }
                    // 远程模式跳过本地存在性校验；否则跳过不存在的本地共享目录
                    if (!_svc.IsRemoteMode && !Directory.Exists(root)) continue;
                    // Each entry stores the normalized path as DiskRoot; in remote mode its hint
                    // shows the file host and port instead of the path.
                    list.Add(new ShareLocation
                    {
                        Name = FormatDiskName(d),
                        Hint = _svc.IsRemoteMode
                            ? $"主机 {NorvalorApiClient.Instance.Files.Host}:{NorvalorApiClient.Instance.Files.Port}"
                            : root,
                        DiskRoot = root
                    });
                }
                return list;
            });

            // Evaluated after the background enumeration, so a locate that started in the meantime
            // still suppresses navigation.
            bool locateProtect = _pendingLocate || DateTime.UtcNow < _locateProtectUntil;
            // Cleared and refilled in place so the bound sidebar keeps the same collection
            // instance.
            _locations.Clear();
            foreach (var loc in newList) _locations.Add(loc);
            // Stops without navigating when no location is available, leaving the previous
            // directory listing on screen.
            if (_locations.Count == 0) { StatusText.Text = "暂无可用共享位置"; return; }

            // 保护期内（定位链接跳转中）只同步共享位置列表、不导航，避免被 RefreshLocations 抢先导航覆盖目标目录。
            if (locateProtect)
            {
                ClientDiagnostics.Log("INFO", $"[FS诊断] 保护期内仅同步共享位置，跳过自动导航（pendLoc={_pendingLocate}）");
                return;
            }

            // 同步场景：若有之前选中的磁盘 / 目录，保留它们，确保本机与服务器文件一致且界面不退回共享根目录
            if (!string.IsNullOrEmpty(prevPath))
            {
                // Matches the old root case-insensitively; if it has disappeared from the new
                // list, control falls through to the first location.
                var preserved = _locations.FirstOrDefault(l => string.Equals(l.DiskRoot, prevPath, StringComparison.OrdinalIgnoreCase));
                if (preserved != null)
                {
                    // The location objects are newly created, so selecting one raises
                    // SelectionChanged; the flag makes the handler consume that event instead of
                    // navigating to the disk root.
                    _syncLocation = true;
                    LocationList.SelectedItem = preserved;
                    await NavigateToAsync(preserved.DiskRoot, prevRelative);
                    return;
                }
            }

            _syncLocation = true;
            LocationList.SelectedItem = _locations[0];
            ClientDiagnostics.Log("INFO", $"[FS诊断] RefreshLocations 将导航到 {_locations[0].DiskRoot}，pendLoc={_pendingLocate}");
            // Default case: open the first location at its root.
            await NavigateToAsync(_locations[0].DiskRoot, "");
        }

        private async Task NavigateToAsync(string diskRoot, string relative, bool fromLocate = false)
        {
            // An empty or blank disk root falls back to the service's SharedRoot.
            string root = (string.IsNullOrWhiteSpace(diskRoot)) ? _svc.SharedRoot : diskRoot;
            // 目录加密：磁盘受密码保护且本次会话未缓存时，先提示输入密码。
            if (_svc.DiskHasPassword(root) && !_svc.HasCachedDiskPassword(root))
            {
                // A cancelled password prompt aborts the navigation and puts the sidebar back on
                // the disk currently shown, raising _syncLocation so that reselection does not
                // navigate.
                if (!await PromptDiskPasswordAsync(root))
                {
                    // 取消：侧栏选中项恢复为当前磁盘
                    var cur = _locations.FirstOrDefault(l => string.Equals(l.DiskRoot, _currentDiskRoot, StringComparison.OrdinalIgnoreCase));
                    _syncLocation = true;
                    LocationList.SelectedItem = cur;
                    return;
                }
            }
            // Called on every navigation, after any password prompt and before entries are read.
            _svc.ApplySharedPassword(root);
            // 磁盘枚举 + 远程拉取都可能很慢，全部放后台线程，绝不阻塞 UI 主线程。
            try
            {
                // Listing runs on a thread-pool thread; an exception from it lands in the catch
                // below, which clears the file list and shows the message in the status bar.
                var entries = await Task.Run(() => _svc.GetEntries(root, relative));
                // The commit is queued rather than run inline. It checks _pendingLocate again at
                // that moment, because a locate may have started while the entries were loading.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 定位未完成期间拦截一切非定位导航（防止被共享根目录 / 文件变化推送抢夺目录）
                    if (_pendingLocate && !fromLocate)
                    {
                        ClientDiagnostics.Log("INFO",
                            $"[FS诊断] 定位期间拦截非定位导航应用 root={root} rel={relative}");
                        return;
                    }
                    ClientDiagnostics.Log("INFO",
                        $"[FS诊断] 应用导航 root={root} rel={relative} pendLoc={_pendingLocate} 条目={entries.Count}");
                    _currentDiskRoot = root;
                    // Stored with forward slashes and no outer slashes, e.g. "docs\reports" from a
                    // double-click becomes "docs/reports", which the breadcrumbs and Up_Click
                    // split on '/'.
                    _currentRelative = relative.Replace('\\', '/').Trim('/');
                    // Replaces the list rather than merging into it; RefreshList then handles a
                    // highlighted item that is now a different object.
                    _allEntries = entries;
                    RefreshList();
                    RebuildCrumbs();
                    UpdateStatus();
                    SelectLocationForRoot(root);
                    // Thumbnail loading starts without awaiting; it bumps the generation so that
                    // any earlier run stops.
                    _ = LoadThumbnailsAsync();
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    StatusText.Text = "加载失败：" + ex.Message;
                    FileCards.ItemsSource = null;
                }));
            }
        }

        /// <summary>目录加密：弹出密码输入框并校验。true=通过并缓存密码。</summary>
        private Task<bool> PromptDiskPasswordAsync(string diskRoot)
        {
            var dlg = new PasswordInputWindow("磁盘访问密码",
                $"共享磁盘「{FormatDiskName(diskRoot)}」已设置访问密码，请输入密码后访问。");
            dlg.Owner = Window.GetWindow(this);
            // ok is true only on the first pass, so the original dialog is shown once and every
            // retry after a wrong password opens a new dialog with the error text. Cancel at any
            // point returns false; the method runs synchronously and returns a completed task.
            bool ok = true;
            do
            {
                if (!ok)
                {
                    dlg = new PasswordInputWindow("磁盘访问密码", "访问密码错误，请重新输入。");
                    dlg.Owner = Window.GetWindow(this);
                }
                ok = false;
                if (dlg.ShowDialog() != true) return Task.FromResult(false);
            }
            while (!_svc.VerifyDiskPassword(diskRoot, dlg.ResultPassword));

            // Cached per disk, so later navigations to this root skip the prompt while
            // HasCachedDiskPassword reports it.
            _svc.SetCachedDiskPassword(diskRoot, dlg.ResultPassword);
            return Task.FromResult(true);
        }

        private async void LocationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A raised flag means the selection was set in code; it is consumed here so that only
            // that one change is ignored.
            if (_syncLocation) { _syncLocation = false; return; }
            if (LocationList.SelectedItem is not ShareLocation loc) return;
            // A location picked by the user always opens at the disk root.
            await NavigateToAsync(loc.DiskRoot, "");
        }

        private void SelectLocationForRoot(string root)
        {
            foreach (var item in LocationList.Items)
            {
                if (item is ShareLocation loc && string.Equals(loc.DiskRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    // When the item is already selected, WPF raises no SelectionChanged, so the
                    // flag is left down; raising it here would swallow the user's next pick.
                    if (LocationList.SelectedItem == item) break;
                    _syncLocation = true;
                    LocationList.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// 远端文件上传/删除/重命名实时同步：收到服务器推送的 file-changed 消息后，
        /// 重新加载当前目录，其他机器看到的效果与本机操作一致。
        /// 定位进行中 / 保护期内一律跳过刷新，避免打断“链接跳转”。
        /// </summary>
        private void OnSyncMessage(string type, string table, string data)
        {
            // 仅处理远端文件变更消息
            if (type != "file-changed") return;
            ClientDiagnostics.Log("INFO", $"[FS诊断] file-changed 消息，pendLoc={_pendingLocate}");
            // Queued on the dispatcher, where the locate flags are checked at run time; the
            // current directory is then reloaded in place.
            Dispatcher.BeginInvoke(async () =>
            {
                if (_pendingLocate || DateTime.UtcNow < _locateProtectUntil) return;
                await NavigateToAsync(_currentDiskRoot, _currentRelative);
            });
        }

        /// <summary>LAN 文件接收完成（他人把文件发到本机）时：
        /// 若当前正显示该文件所在的共享磁盘根目录，则静默刷新列表；
        /// 不自动跳转到收到文件的共享磁盘（避免突然切换目录）。</summary>
        private void OnNetFileReceived(LanDevice device, string fileName, string savedPath)
        {
            // Refreshes only when the view shows the root of the disk that received the file;
            // deeper directories and other disks are left untouched.
            Dispatcher.BeginInvoke(() =>
            {
                // FindDiskRoot returns SharedRoot when savedPath lies under no shared disk.
                var diskRoot = FindDiskRoot(savedPath);
                if (diskRoot.Equals(_currentDiskRoot, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(_currentRelative))
                {
                    _ = NavigateToAsync(diskRoot, "");
                }
            });
        }

        private void RefreshTransferList()
        {
            // Setting ItemsSource to null first forces the list to rebind even though the same
            // collection instance is assigned again.
            TransferList.ItemsSource = null;
            TransferList.ItemsSource = LanNetworkService.Instance.Transfers;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each -= before += leaves exactly one subscription per event for this instance across
            // repeated Loaded events.
            NorvalorApiClient.Instance.SharedDisksChanged -= OnSharedDisksChanged;
            NorvalorApiClient.Instance.SharedDisksChanged += OnSharedDisksChanged;
            DataSyncClient.Instance.MessageReceived -= OnSyncMessage;
            DataSyncClient.Instance.MessageReceived += OnSyncMessage;
            LanNetworkService.Instance.FileReceived -= OnNetFileReceived;
            LanNetworkService.Instance.FileReceived += OnNetFileReceived;
            // 定位进行中跳过刷新，避免被 OnLoaded 的刷新覆盖、重定向到共享根目录
            if (IsVisible && !_pendingLocate) _ = RefreshLocationsAsync();
            else ClientDiagnostics.Log("INFO",
                $"[FS诊断] OnLoaded 刷新被跳过（pendLoc={_pendingLocate}, visible={IsVisible}）");
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching from the singleton services' events stops them from calling this view
            // after it unloads; OnLoaded attaches the handlers again.
            LanNetworkService.Instance.FileReceived -= OnNetFileReceived;
            NorvalorApiClient.Instance.SharedDisksChanged -= OnSharedDisksChanged;
            DataSyncClient.Instance.MessageReceived -= OnSyncMessage;
        }
        /// <summary>
        /// 刷新可见列表。若列表替换后原高亮项已不在新列表中，
        /// 且仍在定位保护期内，则按名字重新查找并恢复高亮。
        /// </summary>
        private void RefreshList()
        {
            // Covers the case where navigation replaced _allEntries with new objects, so the
            // tracked highlighted item is no longer in the list.
            if (_highlightedItem != null && !_allEntries.Contains(_highlightedItem))
            {
                if (DateTime.UtcNow < _locateProtectUntil)
                {
                    // Example: after locating "a.txt", a reload within the window yields a new
                    // FileItem named "a.txt"; that item takes over the highlight and selection,
                    // and the old object is unmarked.
                    var rebind = _allEntries.FirstOrDefault(e => string.Equals(e.Name, _highlightedItem.Name, StringComparison.OrdinalIgnoreCase));
                    if (rebind != null)
                    {
                        _highlightedItem.IsHighlighted = false;
                        rebind.IsHighlighted = true;
                        _highlightedItem = rebind;
                        // 重新 select 新对象（避免 ItemsSource 替换把 selection 指向旧 item）
                        FileCards.SelectedItem = rebind;
                        FileCards.ScrollIntoView(rebind);
                        StatusText.Text = "已定位到：" + rebind.Name + "（黄色高亮标记）";
                        // 沿用首次高亮起算的 5 秒计时，不重新计时
                        StartHighlightTimer(rebind);
                        ClientDiagnostics.Log("INFO", "[FS诊断] 列表替换后自愈重新高亮 " + rebind.Name);
                    }
                }
                else
                {
                    ClientDiagnostics.Log("INFO",
                        $"[FS诊断] 高亮项「{_highlightedItem.Name}」已随列表替换丢失（当前条目 {_allEntries.Count}，目标目录 {_currentDiskRoot}|{_currentRelative}）");
                }
            }
            // Null-then-assign forces a rebind even when _allEntries is the same instance as
            // before, and it also drops any search filter shown.
            FileCards.ItemsSource = null;
            FileCards.ItemsSource = _allEntries;
        }

        private void RebuildCrumbs()
        {
            CrumbPanel.Children.Clear();
            var parts = string.IsNullOrEmpty(_currentRelative)
                ? Array.Empty<string>()
                : _currentRelative.Split('/');

            // 处于共享根目录时禁用返回根目录/上一级按钮
            if (BtnRoot != null) BtnRoot.IsEnabled = !string.IsNullOrEmpty(_currentRelative);
            if (BtnUp != null) BtnUp.IsEnabled = !string.IsNullOrEmpty(_currentRelative);

            string diskName = FormatDiskName(_currentDiskRoot).Replace('\\', '/');
            // The first crumb is the disk name with relative path "", so clicking it returns to
            // the root.
            AddCrumbButton(diskName, "");
            // acc builds up the path: "a/b/c" yields the crumbs a ("a"), b ("a/b") and c
            // ("a/b/c").
            string acc = "";
            foreach (var part in parts)
            {
                AddCrumbSeparator();
                acc = acc.Length == 0 ? part : acc + "/" + part;
                AddCrumbButton(part, acc);
            }
        }

        private void AddCrumbSeparator()
        {
            var sep = new TextBlock { Text = "/", Style = (Style)FindResource("SecondaryText"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
            CrumbPanel.Children.Add(sep);
        }

        private void AddCrumbButton(string text, string relative)
        {
            // Tag holds the crumb's relative path, read back by the click handler; navigation uses
            // whichever disk is current at click time.
            var btn = new Button { Content = text, Style = (Style)FindResource("ToolButton"), FontSize = 12, Padding = new Thickness(6, 2, 6, 2), Tag = relative };
            btn.Click += async (s, e) =>
            {
                await NavigateToAsync(_currentDiskRoot, (string)((Button)s).Tag);
            };
            CrumbPanel.Children.Add(btn);
        }

        private void UpdateStatus()
        {
            // Counts come from the unfiltered list, so search filtering does not change them.
            int dirs = _allEntries.Count(x => x.IsFolder);
            int files = _allEntries.Count - dirs;
            string free = "";
            try
            {
                // Free space is read from the local drive named by the root of _currentDiskRoot,
                // with "C:" when no root can be taken; any failure goes to
                // ClientDiagnostics.Swallow and only leaves out the free-space text.
                var driveRoot = Path.GetPathRoot(_currentDiskRoot) ?? "C:";
                var di = new DriveInfo(driveRoot);
                if (di.IsReady) free = "，磁盘可用空间 " + FileShareService.FormatSize(di.AvailableFreeSpace);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            // 状态栏显示当前位置与选中项信息
            var selected = FileCards.SelectedItem as FileItem;
            string diskName = FormatDiskName(_currentDiskRoot).Replace('\\', '/');
            string location = string.IsNullOrEmpty(_currentRelative)
                ? diskName
                : diskName + " / " + _currentRelative;
            StatusText.Text = $"当前目录：{location} · 文件夹 {dirs} 个 · 文件 {files} 个{free}"
                + (selected != null ? $" · 已选：{selected.Name}（{selected.Size}）" : "");
        }

        private async void Root_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentDiskRoot)) return;
            await NavigateToAsync(_currentDiskRoot, "");
        }

        private async void Up_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentDiskRoot)) return;
            if (string.IsNullOrEmpty(_currentRelative)) return;
            // Drops the last segment: "a/b/c" goes to "a/b", and "a" goes to the root "".
            var parts = _currentRelative.Split('/');
            string parent = parts.Length > 1 ? string.Join("/", parts.Take(parts.Length - 1)) : "";
            await NavigateToAsync(_currentDiskRoot, parent);
        }

        private async void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here besides toolbar visibility; admins pass whatever their flags are.
            if (!PermissionService.Current.CanManageFolders && !PermissionService.IsAdmin)
            {
                AppMessageBox.Show(Window.GetWindow(this), "你没有“文件夹管理”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new InputDialog("输入新文件夹名称：", "新建文件夹", "") { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Created synchronously on the UI thread, then the current directory is
                    // reloaded so the new folder shows.
                    _svc.CreateFolder(_currentDiskRoot, _currentRelative, dlg.Value);
                    ClientDiagnostics.Log("info", "[文件共享] 新建文件夹: " + _currentRelative + "/" + dlg.Value);
                    await NavigateToAsync(_currentDiskRoot, _currentRelative);
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Log("error", "[文件共享] 新建文件夹失败: " + ex.Message);
                    AppMessageBox.Show(Window.GetWindow(this), "创建失败：" + ex.Message, "新建文件夹", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Current.CanEditFiles && !PermissionService.IsAdmin)
            {
                AppMessageBox.Show(Window.GetWindow(this), "你没有“文件增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new OpenFileDialog { Multiselect = true, Title = "选择要上传的文件" };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                try
                {
                    // Upload runs off the UI thread into the directory shown; on success the
                    // directory is reloaded, and on failure the error is logged and shown.
                    await Task.Run(() => _svc.Upload(_currentDiskRoot, _currentRelative, dlg.FileNames));
                    ClientDiagnostics.Log("info", $"[文件共享] 上传成功: {dlg.FileNames.Length} 个文件 -> {_currentRelative}");
                    await NavigateToAsync(_currentDiskRoot, _currentRelative);
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Log("error", "[文件共享] 上传失败: " + ex.Message);
                    AppMessageBox.Show(Window.GetWindow(this), "上传失败：" + ex.Message, "上传文件", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            var item = FileCards.SelectedItem as FileItem;
            if (item == null) { AppMessageBox.Show(Window.GetWindow(this), "请先选中一个文件或文件夹。", "下载", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (item.IsFolder)
            {
                // 文件夹下载为打包方式：选一个文件夹，把整个文件夹打包为 zip 后下载到该文件夹
                var folderDlg = new OpenFolderDialog { Title = "选择文件夹保存位置" };
                if (folderDlg.ShowDialog(Window.GetWindow(this)) == true)
                {
                    try
                    {
                        // The archive is named after the folder, e.g. folder "photos" saved to
                        // "D:\Out" gives "D:\Out\photos.zip".
                        string zipPath = Path.Combine(folderDlg.FolderName, item.Name + ".zip");
                        // 打包进度回写到状态栏
                        Action<double> report = p =>
                        {
                            // Progress is a fraction, and the "0%" format multiplies by 100, so
                            // 0.42 shows as 42%; Dispatcher.Invoke is used because DownloadFolder
                            // runs inside Task.Run.
                            Dispatcher.Invoke(() => StatusText.Text = $"正在压缩… {p:0%}");
                        };
                        await Task.Run(() => _svc.DownloadFolder(item, zipPath, report));
                        ClientDiagnostics.Log("info", "[文件共享] 文件夹打包下载成功: " + item.Name + " -> " + zipPath);
                        AppMessageBox.Show(Window.GetWindow(this), "已打包下载到：" + zipPath, "下载完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        ClientDiagnostics.Log("error", "[文件共享] 文件夹打包下载失败: " + ex.Message);
                        AppMessageBox.Show(Window.GetWindow(this), "下载失败：" + ex.Message, "下载", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                return;
            }
            // Single files also go into a chosen folder; the service decides the file name inside
            // it.
            var fileDlg = new OpenFolderDialog { Title = "选择保存位置" };
            if (fileDlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                try
                {
                    await Task.Run(() => _svc.Download(item, fileDlg.FolderName));
                    ClientDiagnostics.Log("info", "[文件共享] 文件下载成功: " + item.Name + " -> " + fileDlg.FolderName);
                    AppMessageBox.Show(Window.GetWindow(this), "已下载到：" + fileDlg.FolderName, "下载完成", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Log("error", "[文件共享] 文件下载失败: " + ex.Message);
                    AppMessageBox.Show(Window.GetWindow(this), "下载失败：" + ex.Message, "下载", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void Rename_Click(object sender, RoutedEventArgs e)
        {
            var item = FileCards.SelectedItem as FileItem;
            if (item == null) { AppMessageBox.Show(Window.GetWindow(this), "请先选中一个文件或文件夹。", "重命名", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Rename and delete both run the per-item permission check, which for files may also
            // enforce ownership.
            if (!CheckFilePermission(item)) return;
            var dlg = new InputDialog("输入新名称：", "重命名", item.Name) { Owner = Window.GetWindow(this) };
            // A name equal to the current one (ordinal comparison) skips the service call.
            if (dlg.ShowDialog() == true && dlg.Value != item.Name)
            {
                try
                {
                    _svc.Rename(item, dlg.Value);
                    ClientDiagnostics.Log("info", "[文件共享] 重命名: " + item.Name + " -> " + dlg.Value);
                    await NavigateToAsync(_currentDiskRoot, _currentRelative);
                }
                catch (Exception ex)
                {
                    ClientDiagnostics.Log("error", "[文件共享] 重命名失败: " + ex.Message);
                    AppMessageBox.Show(Window.GetWindow(this), "重命名失败：" + ex.Message, "重命名", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var item = FileCards.SelectedItem as FileItem;
            if (item == null) { AppMessageBox.Show(Window.GetWindow(this), "请先选中一个文件或文件夹。", "删除", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (!CheckFilePermission(item)) return;
            // Requires an explicit Yes; No or closing the box leaves the item alone.
            var res = AppMessageBox.Show(Window.GetWindow(this), "确定删除“" + item.Name + "”吗？此操作不可恢复。", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;
            try
            {
                _svc.Delete(item);
                ClientDiagnostics.Log("info", "[文件共享] 删除成功: " + item.Name);
                await NavigateToAsync(_currentDiskRoot, _currentRelative);
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Log("error", "[文件共享] 删除失败: " + ex.Message);
                AppMessageBox.Show(Window.GetWindow(this), "删除失败：" + ex.Message, "删除", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Recycle_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the refresh below runs only after the recycle bin closes.
            new RecycleDialog { Owner = Window.GetWindow(this) }.ShowDialog();
            // 恢复的文件回到原位置：关闭回收站后刷新当前目录
            await NavigateToAsync(_currentDiskRoot, _currentRelative);
        }

        private bool CheckFilePermission(FileItem item)
        {
            // 未选中项不做校验
            if (item == null) return true;
            // Folders need CanManageFolders, files need CanEditFiles, and admins bypass both; a
            // null item passes.
            var p = PermissionService.Current;
            bool isAdmin = PermissionService.IsAdmin;
            if (item.IsFolder)
            {
                if (!p.CanManageFolders && !isAdmin)
                {
                    AppMessageBox.Show(Window.GetWindow(this), "你没有“文件夹管理”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            else
            {
                if (!p.CanEditFiles && !isAdmin)
                {
                    AppMessageBox.Show(Window.GetWindow(this), "你没有“文件增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
                // 非管理员且仅能操作自己上传的文件
                if (!isAdmin && p.OwnFilesOnly)
                {
                    // Ownership is enforced only for non-admins with OwnFilesOnly. An empty owner,
                    // the owners "系统" and "主机", or an unknown current user name all let the action
                    // through; otherwise the trimmed names must match exactly.
                    var current = Services.AuthService.Instance.CurrentUser;
                    string owner = (item.Owner ?? "").Trim();
                    string me = (current?.Name ?? "").Trim();
                    if (owner.Length > 0 && owner != "系统" && owner != "主机" && me.Length > 0 && owner != me)
                    {
                        AppMessageBox.Show(Window.GetWindow(this), "系统仅允许编辑自己上传的文件，你无权操作该文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                }
            }
            return true;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FileCards == null) return;
            // A keyword that is empty after trimming restores the full list through RefreshList;
            // otherwise a new collection holds case-insensitive substring matches, e.g. "rep"
            // matches "Report.pdf".
            var keyword = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(keyword)) { RefreshList(); return; }
            var filtered = new ObservableCollection<FileItem>(_allEntries.Where(x => x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)));
            FileCards.ItemsSource = null;
            FileCards.ItemsSource = filtered;
        }

        private async void FileShareView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the view becomes visible, the sidebar is rebuilt and the first location
            // opened, unless locate protection suppresses navigation.
            if (IsVisible) await RefreshLocationsAsync();
        }

        private void FileCards_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Right-clicking an item selects it first so the menu commands act on that item; a
            // click on empty space shows only New Folder, and only when folder management is
            // allowed.
            bool hitItem = HitTestFileItem(e.OriginalSource as DependencyObject);

            if (hitItem)
            {
                var depItem = e.OriginalSource as DependencyObject;
                while (depItem != null && !(depItem is ListBoxItem)) depItem = System.Windows.Media.VisualTreeHelper.GetParent(depItem);
                if (depItem is ListBoxItem hitLbi && FileCards.SelectedItem != hitLbi.DataContext)
                {
                    FileCards.SelectedItem = hitLbi.DataContext;
                }
                CtxNewFolder.Visibility = _canManageFolders ? Visibility.Visible : Visibility.Collapsed;
                CtxDownload.Visibility = Visibility.Visible;
                CtxShare.Visibility = Visibility.Visible;
                CtxRename.Visibility = _canEditFiles ? Visibility.Visible : Visibility.Collapsed;
                CtxDelete.Visibility = _canEditFiles ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtxNewFolder.Visibility = _canManageFolders ? Visibility.Visible : Visibility.Collapsed;
                CtxDownload.Visibility = Visibility.Collapsed;
                CtxShare.Visibility = Visibility.Collapsed;
                CtxRename.Visibility = Visibility.Collapsed;
                CtxDelete.Visibility = Visibility.Collapsed;
            }
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            var item = FileCards.SelectedItem as FileItem;
            if (item == null)
            {
                AppMessageBox.Show(Window.GetWindow(this), "请先选中一个文件或文件夹。", "分享", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // The dialog gets a callback that asks the service for a link with the chosen
            // visibility and expiry seconds, so a link is requested only when the dialog invokes
            // it.
            var dlg = new LanCollab.Desktop.Views.ShareLinkDialog(item.Name, (visibility, expireSeconds) =>
            {
                return _svc.GetShareUrlAsync(item, visibility, expireSeconds);
            }, "分享")
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
        }

        /// <summary>单击空白处清除选中。</summary>
        private void FileCards_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool hitItem = HitTestFileItem(e.OriginalSource as DependencyObject);
            if (!hitItem)
                FileCards.SelectedItem = null;
        }

        /// <summary>判断单击/右键点击是否命中某个文件 ListBoxItem（从点击点向上遍历，直至找到 ListBoxItem 或 ListBox）。</summary>
        private static bool HitTestFileItem(DependencyObject? node)
        {
            // Walks up the visual tree: reaching a ListBoxItem first means an item was hit, while
            // reaching the ListBox or the top of the tree means empty space.
            while (node != null)
            {
                if (node is ListBoxItem) return true;
                if (node is ListBox) return false; // 已走到 ListBox 自身（空白区域）
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        /// <summary>双击：目录 → 进入；文件 → 预览（图片 / PDF / 视频）或交给系统默认程序打开。</summary>
        private async void FileCards_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FileCards.SelectedItem is not FileItem item) return;
            if (item.IsFolder)
            {
                // Rebuilds the disk root and relative path from the item's full path;
                // GetRelativePath returns platform separators, which NavigateToAsync normalizes to
                // '/'.
                string rootFolder = FindDiskRoot(item.FullPath);
                string rel = Path.GetRelativePath(rootFolder, item.FullPath);
                await NavigateToAsync(rootFolder, rel);
            }
            else
            {
                // Errors from preview or shell launch surface here as a message that suggests
                // downloading the file instead.
                try { await OpenOrPreviewFileAsync(item); }
                catch (Exception ex)
                {
                    ClientDiagnostics.Log("error", "[文件共享] 打开/预览失败: " + item.Name + ": " + ex.Message);
                    AppMessageBox.Show(Window.GetWindow(this), "打开失败：" + ex.Message + "\n\n如果这台电脑没有安装可查看该文件类型的软件，请先在工具栏「下载」把文件保存到本地。", "打开文件", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task OpenOrPreviewFileAsync(FileItem item)
        {
            // Checked in the order image, PDF, video; any other type gets a local copy and is
            // handed to the shell's associated program.
            if (FileShareService.IsImageName(item.Name))
            {
                await ShowPreviewWindowAsync(item, FilePreviewKind.Image, "正在下载图片，请稍候…");
                return;
            }
            if (FileShareService.IsPdfName(item.Name))
            {
                await ShowPreviewWindowAsync(item, FilePreviewKind.Pdf, "正在下载 PDF，请稍候…");
                return;
            }
            if (FileShareService.IsVideoName(item.Name))
            {
                await ShowPreviewWindowAsync(item, FilePreviewKind.Video, "正在下载视频，请稍候…");
                return;
            }

            // 其他类型：取得本地文件后交给系统默认程序打开（无关联程序则给出明确提示）
            string? path = await EnsureLocalCopyAsync(item, "正在下载文件，请稍候…");
            try
            {
                // UseShellExecute lets the OS choose the program by file type; a launch failure is
                // rethrown as IOException carrying the original as its inner exception.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path!) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                throw new IOException("系统没有关联程序可打开该类型文件，或关联程序启动失败（" + ex.Message + "）。", ex);
            }
        }

        /// <summary>预览窗口统一入口：取得本地文件后弹出（图片 / PDF / 视频）。</summary>
        private async Task ShowPreviewWindowAsync(FileItem item, FilePreviewKind kind, string hint)
        {
            string? path = await EnsureLocalCopyAsync(item, hint);
            // 子标题显示「文件大小 · 修改日期」
            string meta = item.Size + " · " + item.Modified;
            // path! relies on EnsureLocalCopyAsync either returning a path or throwing.
            var win = new FilePreviewWindow(kind, item.Name, meta, path!, showHeader: true)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }

        /// <summary>取得可本地访问的预览文件路径：本地模式直接用共享原路径；远程模式先下载到本地缓存。</summary>
        private async Task<string?> EnsureLocalCopyAsync(FileItem item, string hint)
        {
            // Local mode uses the shared file in place and throws FileNotFoundException if it is
            // gone. Remote mode shows the hint plus the file name in the status bar while the
            // service fetches a preview copy, and restores the normal status in finally.
            if (!_svc.IsRemoteMode)
            {
                if (string.IsNullOrEmpty(item.FullPath) || !File.Exists(item.FullPath))
                    throw new FileNotFoundException("文件不存在或已被移动/删除。", item.Name);
                return item.FullPath;
            }
            StatusText.Text = hint + item.Name;
            try { return await _svc.EnsurePreviewFileAsync(item)!; }
            finally { UpdateStatus(); }
        }

        private async Task LoadThumbnailsAsync()
        {
            // Local mode returns at once; only remote mode fetches thumbnails.
            if (!_svc.IsRemoteMode) return;
            int gen = ++_thumbGeneration;
            // Snapshot of the image files taken now, so later changes to _allEntries do not affect
            // this run.
            var images = _allEntries.Where(f => !f.IsFolder && FileShareService.IsImageName(f.Name)).ToList();
            foreach (var it in images)
            {
                // Stops as soon as a newer run has started.
                if (gen != _thumbGeneration || !FileShareService.IsImageName(it.Name)) return;
                // The gate is shared by all runs, so overlapping runs together make at most two
                // EnsureThumbAsync calls at a time; within one run, images load one after another.
                await _thumbGate.WaitAsync();
                string? thumb = null;
                // A failed thumbnail is ignored, and the loop moves on to the next image.
                try { thumb = await _svc.EnsureThumbAsync(it); }
                catch { }
                finally { _thumbGate.Release(); }
                if (gen == _thumbGeneration && !string.IsNullOrEmpty(thumb))
                {
                    // The generation is checked again on the dispatcher, because another
                    // navigation may have started between the fetch and this callback.
                    Dispatcher.BeginInvoke(() => { if (gen == _thumbGeneration) it.ThumbnailPath = thumb; });
                }
            }
        }

        private string FindDiskRoot(string fullPath)
        {
            // Blank input and paths under no shared disk both fall back to SharedRoot.
            if (string.IsNullOrWhiteSpace(fullPath)) return _svc.SharedRoot;
            string full = Path.GetFullPath(fullPath);
            foreach (var d in _svc.SharedDisks)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                // With root D:\Share, the path D:\Share\a.txt matches because the next character
                // is a separator, while D:\Share2\a.txt does not.
                var root = Path.GetFullPath(d);
                // Prefix match on a path boundary: the first listed root that contains the path
                // wins, and nested shared roots depend on list order.
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && (full.Length == root.Length
                        || Path.EndsInDirectorySeparator(root)
                        || full[root.Length] == Path.DirectorySeparatorChar
                        || full[root.Length] == Path.AltDirectorySeparatorChar))
                    return root;
            }
            return _svc.SharedRoot;
        }

        private string FormatDiskName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "共享根目录";
            // A configured display name for the disk wins over the path.
            SharedDiskConfig? cfg = SettingsService.Instance.GetDiskConfig(path);
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.Name)) return cfg.Name;
            try
            {
                // Otherwise the full path is rebuilt from its root plus the trimmed rest, e.g.
                // "D:\Share\" becomes "D:\Share"; a bare drive such as "D:\" is returned as is,
                // and any exception returns the input unchanged.
                var full = Path.GetFullPath(path);
                var root = Path.GetPathRoot(full);
                string rest = !string.IsNullOrEmpty(root)
                    ? full.Substring(root.Length).Trim('\\', '/')
                    : full;
                return string.IsNullOrEmpty(rest) ? full : root + rest;
            }
            catch { return path; }
        }
    }
}
