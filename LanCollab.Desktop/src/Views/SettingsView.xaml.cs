/*
 * Code-behind for a settings page whose bindings point at the SettingsService singleton. A
 * category list shows one panel at a time. Most edits change SettingsService and call Save at
 * once. In remote mode (AppDataService.UseRemoteStore), the shared-disk list and the three
 * data-folder paths are read from the host through NorvalorApiClient. They are written back as a
 * payload built from the text boxes and the local DiskConfigs, and SyncLocalSharedDisks then
 * copies that payload into local settings. Edit rights combine the administrator role string with
 * PermissionService flags. Device events from LanNetworkService are attached in the constructor
 * and detached in OnUnloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Win32;
using NORVALOR.Shared;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// The order of these calls matters. InitializeComponent must run first so the named
        /// controls exist, and DataContext must be set before the bindings read settings.
        /// PopulateInstallHours selects the saved hour, which raises SelectionChanged; the equality
        /// check in InstallHourCombo_SelectionChanged turns that call into a no-op. The three
        /// subscriptions are the only ones, and OnUnloaded removes exactly these.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
            DataContext = SettingsService.Instance;
            PopulateInstallHours();
            RefreshConnectionStatus();
            ApplyAdminPermission();
            LanNetworkService.Instance.Devices.CollectionChanged += OnDevicesChanged;
            LanNetworkService.Instance.DeviceOnline   += OnDeviceChanged;
            LanNetworkService.Instance.DeviceOffline  += OnDeviceChanged;
        }

        /// <summary>
        /// Builds one item per hour, from "00:00" to "23:00", each tagged with its int hour. With
        /// SelectedValuePath set to Tag, SelectedValue is that int, so InstallHour 7 selects
        /// "07:00". A stored hour outside 0–23 matches no item, and nothing is selected.
        /// </summary>
        private void PopulateInstallHours()
        {
            // Clearing first keeps the list at exactly 24 items if this method is called again.
            InstallHourCombo.Items.Clear();
            for (int h = 0; h < 24; h++)
            {
                InstallHourCombo.Items.Add(new ComboBoxItem { Content = $"{h:D2}:00", Tag = h });
            }
            InstallHourCombo.DisplayMemberPath = "Content";
            InstallHourCombo.SelectedValuePath = "Tag";
            // Setting SelectedValue here raises SelectionChanged, so the handler runs once during
            // construction with the already-saved hour.
            InstallHourCombo.SelectedValue = SettingsService.Instance.InstallHour;
        }

        private void InstallHourCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when nothing is selected; the pattern match then fails and the
            // handler exits.
            if (InstallHourCombo.SelectedValue is not int hour) return;
            // Skips the save and the scheduled-task rewrite when the hour has not changed, as
            // happens when the combo is first filled.
            if (hour == SettingsService.Instance.InstallHour) return;
            SettingsService.Instance.InstallHour = hour;
            // The hour is saved before the scheduled task is touched, so a failure below does not
            // lose the new setting.
            SettingsService.Instance.Save();
            // 立即更新计划任务触发时间
            try
            {
                // The client executable is expected in the application's base directory; the
                // scheduled task is pointed at that path.
                var exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORVALOR.Client.exe");
                // Any exception is passed to ClientDiagnostics.Swallow and not shown, so the combo
                // keeps the new hour even if the task could not be updated.
                NORVALOR.Shared.Updates.AppUpdater.EnsureScheduledTask(hour, "client", exe);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// The LanNetworkService singleton outlives this view. Without these removals it would keep
        /// a reference to the view and keep queuing refreshes for controls that are no longer
        /// shown.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // These must match the three subscriptions in the constructor one for one.
            LanNetworkService.Instance.Devices.CollectionChanged -= OnDevicesChanged;
            LanNetworkService.Instance.DeviceOnline   -= OnDeviceChanged;
            LanNetworkService.Instance.DeviceOffline  -= OnDeviceChanged;
        }

        /// <summary>
        /// The collection change may be raised off the UI thread. BeginInvoke queues
        /// RefreshConnectionStatus on this view's dispatcher without blocking the raiser; several
        /// changes in a row each queue one refresh.
        /// </summary>
        private void OnDevicesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(RefreshConnectionStatus));
        /// <summary>
        /// Online and offline events share this handler. The device argument is ignored because the
        /// refresh recounts every device.
        /// </summary>
        private void OnDeviceChanged(LanDevice device) =>
            Dispatcher.BeginInvoke(new Action(RefreshConnectionStatus));

        // ── 导航 ─────────────────────────────────────────────────
        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each category item carries a string Tag that matches one of the six panel keys
            // below. Items without a string Tag are ignored.
            if (CategoryList.SelectedItem is not ListBoxItem item || item.Tag is not string key) return;
            // Selection can change before the named panels are assigned, for example while the
            // XAML is still loading; the null check avoids touching them then.
            if (PanelBasic == null) return;
            // Exactly one panel is shown when the key matches. An unknown key collapses all six.
            PanelBasic.Visibility      = key == "Basic"      ? Visibility.Visible : Visibility.Collapsed;
            PanelData.Visibility       = key == "Data"       ? Visibility.Visible : Visibility.Collapsed;
            PanelConnection.Visibility = key == "Connection" ? Visibility.Visible : Visibility.Collapsed;
            PanelNotify.Visibility     = key == "Notify"     ? Visibility.Visible : Visibility.Collapsed;
            PanelSecurity.Visibility   = key == "Security"   ? Visibility.Visible : Visibility.Collapsed;
            PanelAbout.Visibility      = key == "About"      ? Visibility.Visible : Visibility.Collapsed;
            // The Data and Connection panels reload each time they are opened, so host or network
            // changes made since the last visit show up.
            if (key == "Data") RefreshSharedDisks();
            if (key == "Connection") RefreshConnectionStatus();
        }

        // ── 恢复默认 ─────────────────────────────────────────────
        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // Checks permission before asking for confirmation, so a user without rights never
            // sees the question.
            if (!RequireAdmin()) return;
            if (AppMessageBox.Show("确定要恢复所有设置为默认值吗？", "恢复默认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Reset only changes the in-memory settings; the Save that follows persists the
            // defaults.
            SettingsService.Instance.Reset();
            SettingsService.Instance.Save();
        }

        // ── LOGO ─────────────────────────────────────────────────
        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            // The file filter and CheckFileExists limit the choice to an existing .png file. How
            // the file is stored is up to SetLogo.
            if (!RequireAdmin()) return;
            var dlg = new OpenFileDialog
            {
                Title = "选择公司 LOGO（PNG）",
                Filter = "PNG 图片 (*.png)|*.png",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool; only an explicit true counts as OK.
            if (dlg.ShowDialog() != true) return;
            SettingsService.Instance.SetLogo(dlg.FileName);
            SettingsService.Instance.Save();
            LogoHintText.Text = "LOGO 已更新";
        }

        private void RemoveLogo_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireAdmin()) return;
            // Without a logo there is nothing to remove, so the method returns without saving and
            // keeps the hint text.
            if (!SettingsService.Instance.HasLogo) return;
            // Passing null to SetLogo is how the logo is cleared.
            SettingsService.Instance.SetLogo(null);
            SettingsService.Instance.Save();
            LogoHintText.Text = "仅支持 PNG 格式";
        }

        // ── 数据存储 ──────────────────────────────────────────────
        /// <summary>处于远程模式（工作站）：共享磁盘配置存于主机，须可添加共享磁盘以便规划主机数据位置。</summary>
        private bool IsRemoteMode => AppDataService.Instance.UseRemoteStore;

        /// <summary>
        /// True only when a user is logged in and the role equals the administrator role string,
        /// compared without regard to case. A null session gives false.
        /// </summary>
        private bool IsAdminUser =>
            string.Equals(AuthService.Instance.CurrentUser?.Role, "管理员", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The administrator role passes every check below; other users depend on the matching
        /// PermissionService flag.
        /// </summary>
        private bool CanGlobalSettings =>
            IsAdminUser || PermissionService.Current.CanManageGlobalSettings;

        private bool CanSharedDisks =>
            IsAdminUser || PermissionService.Current.CanManageSharedDisks;

        private bool CanHostSettings =>
            IsAdminUser || PermissionService.Current.CanChangeHostSettings;

        /// <summary>按打开后的用户权限禁用相关编辑控件。</summary>
        private void ApplyAdminPermission()
        {
            // Called only from the constructor, so the read-only and enabled states reflect the
            // user at the time the view was created.
            bool canGlobal = CanGlobalSettings;
            // 基本设置（全局系统配置）
            CompanyNameBox.IsReadOnly = !canGlobal;
            BrowseLogoBtn.IsEnabled = canGlobal;
            RemoveLogoBtn.IsEnabled = canGlobal;
            ResetSettingsBtn.IsEnabled = canGlobal;
            // 云端服务器（全局系统配置）
            CloudServerBox.IsReadOnly = !canGlobal;
            CloudSaveBtn.IsEnabled = canGlobal;
        }

        /// <summary>执行全局系统配置相关操作前的权限检查。返回 false 时提示并中止。</summary>
        private bool RequireAdmin()
        {
            // The handlers call this as well, because disabled controls are not the only path to
            // these actions. Returns true without any message when allowed.
            if (CanGlobalSettings) return true;
            AppMessageBox.Show("该操作为全局系统配置，需要「全局系统配置」权限（仅系统管理员或已授权成员可修改）。", "无权限",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// The permission is checked before the mode is, so users without shared-disk rights are
        /// stopped in both modes.
        /// </summary>
        private async void AddSharedDisk_Click(object sender, RoutedEventArgs e)
        {
            if (!CanSharedDisks)
            {
                AppMessageBox.Show("添加共享磁盘需要「共享目录管理」权限。", "无权限", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // In remote mode the disk list lives on the host, so the local folder picker is
            // skipped entirely.
            if (IsRemoteMode)
            {
                await AddRemoteSharedDiskAsync();
                return;
            }
            var dlg = new OpenFolderDialog
            {
                Title = "选择共享磁盘",
                InitialDirectory = ResolveLocalDialogStart(SettingsService.Instance.SharedDisks.FirstOrDefault())
            };
            if (dlg.ShowDialog() != true) return;
            var settings = SettingsService.Instance;
            // The duplicate test ignores case, so "D:\Share" and "d:\share" count as the same
            // disk.
            if (settings.SharedDisks.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase))
            {
                SharedDiskHint.Text = "该磁盘已在列表中";
                return;
            }
            // The new disk is written to local settings at once, and the list is rebuilt from
            // them.
            settings.SharedDisks.Add(dlg.FolderName);
            settings.Save();
            RefreshSharedDisks();
            SharedDiskHint.Text = "已添加，保存后生效";
        }

        /// <summary>
        /// Reads the host's current configuration first and builds the new list from that reply, so
        /// a disk another client added in the meantime is kept.
        /// </summary>
        private async Task AddRemoteSharedDiskAsync()
        {
            var hostConfig = await NorvalorApiClient.Instance.GetShareConfigAsync();
            if (hostConfig == null || !hostConfig.Ok)
            {
                SharedDiskHint.Text = "读取主机配置失败";
                return;
            }
            var hostPaths = hostConfig.HostPaths ?? new List<string>();
            // The cache is replaced only when the host returns paths, so an empty reply keeps
            // earlier suggestions for the path dialogs.
            if (hostPaths.Count > 0) _hostDriveCache = hostPaths;
            var dlg = new HostPathInputWindow("添加主机共享磁盘", hostPaths, null)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() != true) return;
            string path = dlg.ResultPath;

            // The current list comes from the host's reply just read, not the local SharedDisks.
            var disks = new List<string>(hostConfig.SharedDisks ?? new List<string>());
            // The payload takes its three paths from these text boxes. Filling empty boxes from
            // the host reply keeps the save from sending blank paths.
            if (string.IsNullOrWhiteSpace(ChatStoreBox.Text)) ChatStoreBox.Text = hostConfig.ChatStorePath ?? "";
            if (string.IsNullOrWhiteSpace(ApprovalStoreBox.Text)) ApprovalStoreBox.Text = hostConfig.ApprovalStorePath ?? "";
            if (string.IsNullOrWhiteSpace(OtherDataBox.Text)) OtherDataBox.Text = hostConfig.OtherDataPath ?? "";
            // Duplicates are checked against the host list without regard to case. A duplicate
            // returns before anything is sent.
            if (disks.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                SharedDiskHint.Text = "该磁盘已在列表中";
                return;
            }
            disks.Add(path);

            // Saving to the host needs the account and password of the current session; without an
            // account the change is not sent.
            var session = AuthService.Instance.CurrentUser;
            if (session == null || string.IsNullOrWhiteSpace(session.Account))
            {
                AppMessageBox.Show("当前会话无登录账号，无法保存配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Besides the disk list, the payload carries the local DiskConfigs and the current
            // text of the three path boxes.
            var payload = BuildRemotePayload(disks);
            var (ok, msg) = await NorvalorApiClient.Instance.SaveShareConfigAsync(session.Account, session.Password, payload);
            if (!ok)
            {
                AppMessageBox.Show($"保存到主机失败：{msg}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Local settings are updated only after the host accepts the payload, so a failed save
            // leaves them unchanged.
            SyncLocalSharedDisks(payload);
            RefreshSharedDisks();
            SharedDiskHint.Text = "已添加并保存到主机";
        }

        /// <summary>
        /// This handler has no permission check of its own; it relies on the context menu, which
        /// SharedDiskMenu_Opened enables only with shared-disk rights.
        /// </summary>
        private async void RemoveSharedDisk_Click(object sender, RoutedEventArgs e)
        {
            if (SharedDiskList.SelectedItem is not SharedDiskEntry entry) return;
            var path = entry.Path;
            if (IsRemoteMode)
            {
                var session = AuthService.Instance.CurrentUser;
                if (session == null || string.IsNullOrWhiteSpace(session.Account))
                {
                    AppMessageBox.Show("当前会话无登录账号，无法保存配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // In remote mode the list shown on screen is the host list loaded by
                // RefreshSharedDisks, so removing from it gives the list to send.
                var disks = GetLocalDiskList();
                // The path comes from the entry itself, so the exact-match Remove finds it.
                disks.Remove(path);
                var payload = BuildRemotePayload(disks);
                var (ok, msg) = await NorvalorApiClient.Instance.SaveShareConfigAsync(session.Account, session.Password, payload);
                if (!ok)
                {
                    AppMessageBox.Show($"保存到主机失败：{msg}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The disk's local config is dropped only after the host accepted the new list.
                SettingsService.Instance.RemoveDiskConfig(path);
                SyncLocalSharedDisks(payload);
                RefreshSharedDisks();
                SharedDiskHint.Text = "已移除并保存到主机";
                return;
            }

            // Local mode writes settings directly. NotifySharedDisksChanged is called after Save
            // so that listeners read the saved list.
            var local = SettingsService.Instance;
            local.SharedDisks.Remove(path);
            local.RemoveDiskConfig(path);
            local.Save();
            local.NotifySharedDisksChanged();
            RefreshSharedDisks();
            SharedDiskHint.Text = "已移除";
        }

        private void RefreshSharedDisks()
        {
            // This can run before the controls are created, for example when Data is selected
            // during loading; the null check covers that.
            if (SharedDiskList == null) return;

            // 本机模式：直接从本地 Settings 显示
            if (!IsRemoteMode)
            {
                DataModeHint.Text = "当前为本机模式：修改将直接写入本机（主机）配置。";
                ApplyEditPermission(true);
                // The entries get their names and lock flags from local DiskConfigs; see
                // BuildEntries.
                SharedDiskList.ItemsSource = BuildEntries(SettingsService.Instance.SharedDisks);
                // 加载三类数据文件位置
                ChatStoreBox.Text = SettingsService.Instance.ChatStorePath ?? "";
                ApprovalStoreBox.Text = SettingsService.Instance.ApprovalStorePath ?? "";
                OtherDataBox.Text = SettingsService.Instance.OtherDataPath ?? "";
                return;
            }

            // 远程模式（工作站）：从主机拉取配置并显示
            bool canEdit = CanSharedDisks;
            // canEdit is captured before the fetch and used again when the reply arrives, so the
            // rights applied match those checked now.
            DataModeHint.Text = canEdit
                ? $"正在从主机 {NorvalorApiClient.Instance.Files.Host} 读取配置…"
                : "当前登录账号不是管理员，主机共享配置为只读。";
            // Editing waits for the host config, so a save cannot send an empty list in its place.
            ApplyEditPermission(false);

            // The synchronous GetShareConfig runs on the thread pool so the UI thread is not
            // blocked. The continuation also runs on the pool, so all control updates go through
            // Dispatcher.BeginInvoke.
            _ = Task.Run(() => NorvalorApiClient.Instance.GetShareConfig()).ContinueWith(t =>
            {
                var resp = t.Result;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On failure only the hint changes: the list and boxes keep their old content,
                    // and editing stays disabled.
                    if (resp == null || !resp.Ok)
                    {
                        SharedDiskHint.Text = "读取主机配置失败";
                        return;
                    }
                    // Unlike AddRemoteSharedDiskAsync, this replaces the cache even with an empty
                    // list.
                    _hostDriveCache = resp.HostPaths ?? new List<string>();
                    var disks = resp.SharedDisks ?? new List<string>();
                    SharedDiskList.ItemsSource = BuildEntries(disks);
                    ChatStoreBox.Text = resp.ChatStorePath ?? "";
                    ApprovalStoreBox.Text = resp.ApprovalStorePath ?? "";
                    OtherDataBox.Text = resp.OtherDataPath ?? "";
                    // Editing is turned back on only after the host values are in place.
                    ApplyEditPermission(canEdit);
                    SharedDiskHint.Text = $"已从主机读取配置（{disks.Count} 个共享磁盘）";
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>按权限禁用/启用写操作控件。</summary>
        private void ApplyEditPermission(bool canEdit)
        {
            // The four browse and add buttons and the save button share one switch, so all of them
            // are on or off together.
            AddSharedDiskBtn.IsEnabled = canEdit;
            ChatBrowseBtn.IsEnabled = canEdit;
            ApprovalBrowseBtn.IsEnabled = canEdit;
            OtherBrowseBtn.IsEnabled = canEdit;
            // 保存设置按钮本地模式总能用（写本地 config）
            DataSaveBtn.IsEnabled = canEdit;
        }

        // ── 三类数据文件 ──────────────────────────────────────────
        private void BrowseChatStore_Click(object sender, RoutedEventArgs e)
        {
            // 远程模式：输入主机路径（工作站在远程模式使用主机路径）
            if (IsRemoteMode)
            {
                // Remote mode only puts the chosen host path in the text box. It reaches the host
                // when Save settings builds the payload from the box.
                var dlg = new HostPathInputWindow("选择聊天数据存储目录（主机路径）", _hostDriveCache, ChatStoreBox.Text)
                {
                    Owner = Window.GetWindow(this)
                };
                // Cancelling leaves both the text box and the hint unchanged.
                if (dlg.ShowDialog() == true)
                {
                    ChatStoreBox.Text = dlg.ResultPath;
                    SharedDiskHint.Text = "点击「保存设置」将写入主机";
                }
                return;
            }
            // 本机模式：本地文件夹选择器
            var fd = new OpenFolderDialog
            {
                Title = "选择聊天数据存储文件夹",
                InitialDirectory = ResolveLocalDialogStart(SettingsService.Instance.ChatStorePath)
            };
            // In local mode the folder is saved at once and the text box mirrors the stored value.
            if (fd.ShowDialog() == true)
            {
                SettingsService.Instance.ChatStorePath = fd.FolderName;
                SettingsService.Instance.Save();
                ChatStoreBox.Text = fd.FolderName;
                SharedDiskHint.Text = "聊天数据目录已设置";
            }
        }

        /// <summary>
        /// Same two paths as the chat-folder handler: remote edits only the text box, local saves
        /// the chosen folder at once.
        /// </summary>
        private void BrowseApprovalStore_Click(object sender, RoutedEventArgs e)
        {
            if (IsRemoteMode)
            {
                var dlg = new HostPathInputWindow("选择审批数据存储目录（主机路径）", _hostDriveCache, ApprovalStoreBox.Text)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true)
                {
                    ApprovalStoreBox.Text = dlg.ResultPath;
                    SharedDiskHint.Text = "点击「保存设置」将写入主机";
                }
                return;
            }
            var fd = new OpenFolderDialog
            {
                Title = "选择审批数据存储文件夹",
                InitialDirectory = ResolveLocalDialogStart(SettingsService.Instance.ApprovalStorePath)
            };
            if (fd.ShowDialog() == true)
            {
                SettingsService.Instance.ApprovalStorePath = fd.FolderName;
                SettingsService.Instance.Save();
                ApprovalStoreBox.Text = fd.FolderName;
                SharedDiskHint.Text = "审批数据目录已设置";
            }
        }

        /// <summary>
        /// Same pattern as the other browse handlers, for the third data folder.
        /// </summary>
        private void BrowseOtherData_Click(object sender, RoutedEventArgs e)
        {
            if (IsRemoteMode)
            {
                var dlg = new HostPathInputWindow("选择其他数据存储目录（主机路径）", _hostDriveCache, OtherDataBox.Text)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() == true)
                {
                    OtherDataBox.Text = dlg.ResultPath;
                    SharedDiskHint.Text = "点击「保存设置」将写入主机";
                }
                return;
            }
            var fd = new OpenFolderDialog
            {
                Title = "选择其他数据存储文件夹",
                InitialDirectory = ResolveLocalDialogStart(SettingsService.Instance.OtherDataPath)
            };
            if (fd.ShowDialog() == true)
            {
                SettingsService.Instance.OtherDataPath = fd.FolderName;
                SettingsService.Instance.Save();
                OtherDataBox.Text = fd.FolderName;
                SharedDiskHint.Text = "其他数据目录已设置";
            }
        }

        /// <summary>
        /// Remote mode tests the text currently typed in the box. Local mode tests the saved
        /// setting, so an unsaved edit in the box is not what gets tested.
        /// </summary>
        private async void TestChatStore_Click(object sender, RoutedEventArgs e)
        {
            if (IsRemoteMode)
            {
                await TestRemotePathAsync(ChatStoreBox.Text.Trim(), "聊天数据目录");
                return;
            }
            AppMessageBox.Show(TestServerPath(SettingsService.Instance.ChatStorePath, "聊天数据目录"), "测试连接", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Same split as the chat test: remote checks the box text on the host, local checks the
        /// saved setting.
        /// </summary>
        private async void TestApprovalStore_Click(object sender, RoutedEventArgs e)
        {
            if (IsRemoteMode)
            {
                await TestRemotePathAsync(ApprovalStoreBox.Text.Trim(), "审批数据目录");
                return;
            }
            AppMessageBox.Show(TestServerPath(SettingsService.Instance.ApprovalStorePath, "审批数据目录"), "测试连接", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// A blank path is reported before any request is made.
        /// </summary>
        private async Task TestRemotePathAsync(string path, string name)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                AppMessageBox.Show($"{name}未配置，请先填写主机路径。", "测试连接", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var (ok, exists, msg) = await NorvalorApiClient.Instance.TestHostPathAsync(path);
            // Both flags must be true. A reachable host that reports the path as missing (ok true,
            // exists false) gets the warning together with the host's message.
            if (ok && exists)
                AppMessageBox.Show($"主机路径连接正常：{path}", "测试连接", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                AppMessageBox.Show($"主机路径不可访问：{path}\n{msg}", "测试连接", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Suggested host paths for the HostPathInputWindow dialogs. It stays empty until a host
        /// read succeeds, so the dialogs open with no suggestions before then.
        /// </summary>
        private List<string> _hostDriveCache = new List<string>();

        /// <summary>
        /// Remote mode saves to the host only while the Data panel is visible. From any other
        /// panel, even in remote mode, the local branch below runs.
        /// </summary>
        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // 远程模式（工作站）且当前在数据存储页：保存共享磁盘配置+三类文件位置到主机
            if (IsRemoteMode && PanelData.Visibility == Visibility.Visible)
            {
                // Local settings are saved first, so other local edits persist even when the
                // checks below stop the host save.
                SettingsService.Instance.Save();
                // Without shared-disk rights the method returns here without a message; only the
                // local save above has happened.
                if (!CanSharedDisks) return;
                var session = AuthService.Instance.CurrentUser;
                if (session == null || string.IsNullOrWhiteSpace(session.Account))
                {
                    AppMessageBox.Show("当前会话无登录账号，无法保存配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The disk list is taken from the list on screen, which holds the host's list
                // after RefreshSharedDisks.
                var disks = GetLocalDiskList();
                var payload = BuildRemotePayload(disks);
                var (ok, msg) = await NorvalorApiClient.Instance.SaveShareConfigAsync(session.Account, session.Password, payload);
                if (!ok)
                {
                    ClientDiagnostics.Log("error", $"[设置] 保存共享配置到主机失败: {msg}");
                    AppMessageBox.Show($"保存到主机失败：{msg}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Local settings are copied from the payload that was sent, then the list is
                // reloaded from the host.
                SyncLocalSharedDisks(payload);
                RefreshSharedDisks();
                ClientDiagnostics.Log("info", $"[设置] 共享磁盘配置已保存到主机: {session.Account}");
                AppMessageBox.Show("已保存到主机（服务器）配置。其他电脑重新登录后将同步生效。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 本机模式：尝试创建其他数据存储目录
            try
            {
                // An empty path skips creating the folder. If creating it fails, the method
                // returns before Save, so nothing is saved.
                if (!string.IsNullOrWhiteSpace(SettingsService.Instance.OtherDataPath))
                    Directory.CreateDirectory(SettingsService.Instance.OtherDataPath);
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Log("error", $"[设置] 创建其他数据存储目录失败: {ex.Message}");
                AppMessageBox.Show("创建其他数据存储目录失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Save runs only after the folder step succeeded or was skipped.
            SettingsService.Instance.Save();
            ClientDiagnostics.Log("info", $"[设置] 设置已保存 (OtherDataPath={SettingsService.Instance.OtherDataPath})");
            AppMessageBox.Show("设置已保存到 config.json", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── 共享磁盘条目（含显示名/访问密码） ───────────────────
        private sealed class SharedDiskEntry
        {
            /// <summary>
            /// The full path, used as the key for every disk config call; the display text never
            /// replaces it.
            /// </summary>
            public string Path { get; }
            public string? Name { get; }
            public bool HasPassword { get; }
            public string DisplayText { get; }
            public SharedDiskEntry(string path, string? name, bool hasPassword)
            {
                Path = path;
                // A blank name becomes null, and a name is trimmed, so a name that is only spaces
                // falls back to the path.
                Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                HasPassword = hasPassword;
                // For example, name "Finance", path "D:\Fin" and a password give "Finance（D:\Fin）
                // 🔒"; with no name and no password the text is just "D:\Fin".
                DisplayText = ((Name != null ? Name + "（" + path + "）" : path)) + (HasPassword ? "  🔒" : "");
            }
        }

        /// <summary>
        /// Blank paths are skipped. Names and lock flags come from local DiskConfigs, not from a
        /// host reply, and a disk without a config shows only its path.
        /// </summary>
        private List<SharedDiskEntry> BuildEntries(IEnumerable<string> disks)
        {
            var s = SettingsService.Instance;
            return disks
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d =>
                {
                    var cfg = s.GetDiskConfig(d);
                    // A disk counts as protected only when its config exists and its PasswordHash
                    // is not blank.
                    return new SharedDiskEntry(d, cfg?.Name, cfg != null && !string.IsNullOrWhiteSpace(cfg.PasswordHash));
                })
                .ToList();
        }

        // ── 共享磁盘右键菜单 ─────────────────────────────────────
        private void SharedDiskList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 右键命中条目时先将其选中，便于菜单作用到该条目
            if (e.OriginalSource is DependencyObject src)
            {
                // ContainerFromElement walks up from the clicked element to its ListBoxItem. A
                // click on empty space gives null and keeps the current selection.
                var container = ItemsControl.ContainerFromElement(SharedDiskList, src) as ListBoxItem;
                if (container != null) SharedDiskList.SelectedItem = container.DataContext;
            }
        }

        private void SharedDiskMenu_Opened(object sender, RoutedEventArgs e)
        {
            // In both modes the menu items need the shared-disk permission, as adding a disk does.
            // Every item also needs a selected entry.
            bool canEdit = CanSharedDisks;
            // The selection check matches the guard at the top of each menu handler.
            bool hasSel = SharedDiskList.SelectedItem is SharedDiskEntry;
            CtxDiskRename.IsEnabled = canEdit && hasSel;
            CtxDiskRemove.IsEnabled = canEdit && hasSel;
            CtxDiskSetPwd.IsEnabled = canEdit && hasSel;
            CtxDiskResetPwd.IsEnabled = canEdit && hasSel;
        }

        private async void CtxDiskRename_Click(object sender, RoutedEventArgs e)
        {
            if (SharedDiskList.SelectedItem is not SharedDiskEntry entry) return;
            var s = SettingsService.Instance;
            // The old name is captured before any change so that a failed host sync can restore
            // it.
            string oldName = s.GetDiskConfig(entry.Path)?.Name ?? "";

            var dlg = new TextInputWindow("重命名共享磁盘",
                "设置该磁盘在所有用户端显示的共享名称（由管理员维护，同步到所有端）。留空可恢复为原始路径名称。",
                s.GetDiskDisplayName(entry.Path)) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // A blank result clears the name, so the entry shows its path again.
            s.SetDiskName(entry.Path, dlg.ResultText);
            s.Save();

            if (IsRemoteMode)
            {
                // The local change is saved first and then pushed with the list on screen. On a
                // false result the old name is restored and saved, so local and host stay the
                // same.
                if (!await SaveConfigToHostAsync(GetLocalDiskList()))
                {
                    // 同步失败则回滚本地改动
                    s.SetDiskName(entry.Path, oldName);
                    s.Save();
                    RefreshSharedDisks();
                    return;
                }
                SharedDiskHint.Text = string.IsNullOrEmpty(dlg.ResultText) ? "已恢复原始名称并同步到主机" : "已设置显示名称，同步到所有端";
            }
            else
            {
                RefreshSharedDisks();
                SharedDiskHint.Text = string.IsNullOrEmpty(dlg.ResultText) ? "已恢复原始名称" : "已设置显示名称，同步到所有端";
            }
        }

        private async void CtxDiskSetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (SharedDiskList.SelectedItem is not SharedDiskEntry entry) return;
            var s = SettingsService.Instance;
            // An existing password must be cleared with the reset command before a new one can be
            // set.
            if (s.DiskHasPassword(entry.Path))
            {
                AppMessageBox.Show("该磁盘已设置访问密码。如需修改请先「重置访问密码」再重新设置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new PasswordInputWindow("设置访问密码",
                $"为共享磁盘「{s.GetDiskDisplayName(entry.Path)}」设置访问密码。设置后所有用户端访问该磁盘时都需要输入密码。")
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // An empty or blank password is refused before anything is stored.
            if (string.IsNullOrWhiteSpace(dlg.ResultPassword))
            {
                AppMessageBox.Show("密码不能为空。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The plain password goes to SetDiskPassword and is not kept here. Rollback below
            // calls the same method with an empty string to clear it.
            s.SetDiskPassword(entry.Path, dlg.ResultPassword);
            s.Save();

            if (IsRemoteMode)
            {
                if (!await SaveConfigToHostAsync(GetLocalDiskList()))
                {
                    // 同步失败则回滚本地改动
                    s.SetDiskPassword(entry.Path, "");
                    s.Save();
                    return;
                }
                SharedDiskHint.Text = "已设置访问密码并同步到主机";
            }
            else
            {
                RefreshSharedDisks();
                SharedDiskHint.Text = "已设置访问密码，同步到所有端";
            }
        }

        private async void CtxDiskResetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (SharedDiskList.SelectedItem is not SharedDiskEntry entry) return;
            var s = SettingsService.Instance;
            if (!s.DiskHasPassword(entry.Path))
            {
                AppMessageBox.Show("该磁盘未设置访问密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (AppMessageBox.Show($"确定清除共享磁盘「{s.GetDiskDisplayName(entry.Path)}」的访问密码？清除后所有用户端可直接访问。",
                "重置访问密码", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The null-forgiving operator relies on a config existing once DiskHasPassword
            // returned true.
            var cfg = s.GetDiskConfig(entry.Path)!;
            // The hash and salt are kept because the plain password is not available. Rollback
            // must restore these exact values and cannot set the password again.
            var (oldHash, oldSalt) = (cfg.PasswordHash, cfg.Salt);
            // An empty string clears the password, as in the rollback of CtxDiskSetPassword_Click.
            s.SetDiskPassword(entry.Path, "");
            s.Save();

            if (IsRemoteMode)
            {
                if (!await SaveConfigToHostAsync(GetLocalDiskList()))
                {
                    // 同步失败则回滚本地改动
                    (cfg.PasswordHash, cfg.Salt) = (oldHash, oldSalt);
                    s.Save();
                    return;
                }
                SharedDiskHint.Text = "已重置访问密码并同步到主机";
            }
            else
            {
                RefreshSharedDisks();
                SharedDiskHint.Text = "已重置访问密码，同步到所有端";
            }
        }

        /// <summary>将共享磁盘列表+配置保存到主机（管理员操作）。</summary>
        private async Task<bool> SaveConfigToHostAsync(List<string> sharedDisks)
        {
            // Returns false after showing a message when there is no account or the host refuses
            // the save. Returns true only after local settings are synced and the list is
            // reloaded; callers roll back on false.
            var session = AuthService.Instance.CurrentUser;
            if (session == null || string.IsNullOrWhiteSpace(session.Account))
            {
                AppMessageBox.Show("当前会话无登录账号，无法保存配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            var payload = BuildRemotePayload(sharedDisks);
            var (ok, msg) = await NorvalorApiClient.Instance.SaveShareConfigAsync(session.Account, session.Password, payload);
            if (!ok)
            {
                AppMessageBox.Show($"保存到主机失败：{msg}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            SyncLocalSharedDisks(payload);
            RefreshSharedDisks();
            return true;
        }

        /// <summary>从当前 UI 列表取出应保存的共享磁盘路径。</summary>
        private List<string> GetLocalDiskList()
        {
            // Returns an empty list when ItemsSource is not a list of entries, for example before
            // the first load.
            var list = new List<string>();
            if (SharedDiskList.ItemsSource is IEnumerable<SharedDiskEntry> entries)
                list.AddRange(entries.Select(e => e.Path));
            return list;
        }

        /// <summary>基于当前 UI 控件值构建远程保存载荷。</summary>
        private RemoteShareSettingsPayload BuildRemotePayload(List<string> sharedDisks) =>
            new()
            {
                SharedDisks     = sharedDisks,
                DiskConfigs     = SettingsService.Instance.DiskConfigs,
                ChatStorePath   = ChatStoreBox.Text.Trim(),
                ApprovalStorePath = ApprovalStoreBox.Text.Trim(),
                OtherDataPath   = OtherDataBox.Text.Trim()
            };

        /// <summary>将服务端返回的共享配置写入本地 config.json，使磁盘/聊天/审批等功能使用主机路径。</summary>
        private void SyncLocalSharedDisks(RemoteShareSettingsPayload payload)
        {
            // The list is cleared and then filled again, skipping blanks and duplicates that
            // differ only in case. For example, ["D:\A", "d:\a", ""] becomes ["D:\A"].
            var s = SettingsService.Instance;
            s.SharedDisks.Clear();
            foreach (var d in payload.SharedDisks)
            {
                if (!string.IsNullOrWhiteSpace(d) &&
                    !s.SharedDisks.Contains(d, StringComparer.OrdinalIgnoreCase))
                    s.SharedDisks.Add(d);
            }
            // A null DiskConfigs in the payload leaves the local configs as they are. A non-null
            // set replaces them and is then pruned.
            if (payload.DiskConfigs != null)
            {
                s.DiskConfigs = payload.DiskConfigs;
                s.PruneDiskConfigs();
            }
            // Blank paths in the payload do not clear the local values, so each stored path is
            // only ever overwritten with a real one.
            if (!string.IsNullOrWhiteSpace(payload.ChatStorePath)) s.ChatStorePath = payload.ChatStorePath;
            if (!string.IsNullOrWhiteSpace(payload.ApprovalStorePath)) s.ApprovalStorePath = payload.ApprovalStorePath;
            if (!string.IsNullOrWhiteSpace(payload.OtherDataPath)) s.OtherDataPath = payload.OtherDataPath;
            s.Save();
            // Listeners are notified after Save, so they see the saved state.
            s.NotifySharedDisksChanged();
        }

        /// <summary>本机模式对话框起始目录：优先仍存在的本地目录，否则文档目录。</summary>
        private static string ResolveLocalDialogStart(string? configured)
        {
            // The Documents folder is the fallback for blank, network (\\ prefix), relative,
            // missing or unreadable paths.
            string fallback = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(configured)) return fallback;
            string p = configured.Trim();
            // Paths that start with two backslashes, as network share paths do, are never used as
            // a start folder.
            if (p.StartsWith(@"\\", StringComparison.Ordinal)) return fallback;
            try
            {
                // For example, " D:\Data " is trimmed to "D:\Data" and returned only if that
                // folder exists; any exception from the checks also gives the fallback.
                return Path.IsPathRooted(p) && Directory.Exists(p) ? p : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns a message instead of throwing. The folder is created if it is missing, and then
        /// a temporary file is written and deleted to prove write access.
        /// </summary>
        private string TestServerPath(string? path, string name)
        {
            if (string.IsNullOrWhiteSpace(path))
                return name + "未配置，请先填写路径。";
            try
            {
                Directory.CreateDirectory(path);
                // The GUID in the file name keeps two tests, run at the same time or one after
                // another, from colliding.
                var testFile = Path.Combine(path, $".write_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
                return name + "连接正常：" + path;
            }
            catch (Exception ex)
            {
                return $"{name}不可访问：{path}\n{ex.Message}";
            }
        }

        private void AutoStart_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Primitives.ToggleButton toggle) return;
            // IsChecked is a nullable bool; only true enables auto start.
            bool enable = toggle.IsChecked == true;
            // The registry is written first and the setting saved after, even if the registry
            // write failed, because ApplyAutoStart swallows its errors.
            ApplyAutoStart(enable);
            SettingsService.Instance.AutoStart = enable;
            SettingsService.Instance.Save();
        }

        private void ApplyAutoStart(bool enable)
        {
            try
            {
                const string key = @"Software\Microsoft\Windows\CurrentVersion\Run";
                // OpenSubKey returns null when the Run key does not exist; nothing is written
                // then.
                using var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, writable: true);
                if (regKey == null) return;
                // The path is quoted so a folder with spaces still launches. A null ProcessPath
                // gives an empty string.
                string exePath = Environment.ProcessPath ?? "";
                if (enable)
                    regKey.SetValue("LanCollab.Desktop", $"\"{exePath}\"");
                else
                    regKey.DeleteValue("LanCollab.Desktop", throwOnMissingValue: false);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        // ── 连接状态 ────────────────────────────────────────────
        private void RefreshConnectionStatus()
        {
            var net = LanNetworkService.Instance;
            bool running = net.IsRunning;
            // One fixed colour for running and another for stopped, applied to both the dot and
            // the status text.
            var color = running ? Color.FromRgb(34, 197, 94) : Color.FromRgb(229, 72, 77);
            ConnStatusDot.Fill = new SolidColorBrush(color);
            ConnStatusText.Text = running ? "运行中" : "已停止";
            ConnStatusText.Foreground = new SolidColorBrush(color);
            ConnPortText.Text = running ? net.TcpPort.ToString() : "-";
            // Counts only devices whose IsOnline is true; the collection may also hold offline
            // devices.
            ConnDeviceText.Text = $"{net.Devices.Count(d => d.IsOnline)} 台在线";
            // Exactly one of Start and Stop is visible, matching the current state.
            StartServerBtn.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            StopServerBtn.Visibility  = running ? Visibility.Visible  : Visibility.Collapsed;
            CloudStatusText.Text = CloudConnectionService.Instance.StatusText;
        }

        private void StartLocalServer_Click(object sender, RoutedEventArgs e)
        {
            if (!CanHostSettings)
            {
                AppMessageBox.Show("启动本地服务器需要「主机连接设置」权限。", "无权限",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var s = SettingsService.Instance;
            var net = LanNetworkService.Instance;
            // Starting twice is a no-op. The display name falls back to the machine name when it
            // is blank.
            if (net.IsRunning) return;
            net.Start(string.IsNullOrWhiteSpace(s.DisplayName) ? Environment.MachineName : s.DisplayName, s.Account);
            RefreshConnectionStatus();
            AppMessageBox.Show("本地服务器已启动，局域网设备现在可以自动发现并连接本机。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void StopLocalServer_Click(object sender, RoutedEventArgs e)
        {
            if (!CanHostSettings)
            {
                AppMessageBox.Show("关闭本地服务器需要「主机连接设置」权限。", "无权限",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var net = LanNetworkService.Instance;
            // Stopping a server that is not running returns at once, with no confirmation.
            if (!net.IsRunning) return;
            if (AppMessageBox.Show(
                    "确定要关闭本地服务器吗？\n\n关闭后其他设备将无法发现并连接本机，聊天离线信箱与审批数据同步也将暂停。",
                    "关闭本地服务器", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            net.Stop();
            RefreshConnectionStatus();
            AppMessageBox.Show("本地服务器已关闭。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SaveCloudServer_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireAdmin()) return;
            var s = SettingsService.Instance;
            // The address is read from SettingsService, not from the text box, so it must already
            // be set there. A blank address stops before Save.
            if (string.IsNullOrWhiteSpace(s.CloudServerAddress))
            {
                AppMessageBox.Show("请输入云端服务器 IP 地址。\n\n注意：云端连接功能尚未开放，当前仅保存地址作为配置占位，也可以留空后保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Save runs only after the address check; the status line is then refreshed.
            s.Save();
            RefreshConnectionStatus();
            AppMessageBox.Show(
                "云端服务器地址已保存：" + s.CloudServerAddress + "\n\n云端连接功能将在后续版本开放，届时将自动配置服务器并上传本地数据库、账号密码等数据。",
                "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Plays the notification sound with a null argument; the choice of sound is left to
        /// NotificationSoundService.
        /// </summary>
        private void PreviewSound_Click(object sender, RoutedEventArgs e) =>
            NotificationSoundService.Play(null);

        /// <summary>
        /// Checks run in order: both old and new filled in, then new equal to the confirmation,
        /// then length of at least 4 ("abc" is refused, "abcd" passes). The remote call is
        /// synchronous on the UI thread.
        /// </summary>
        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            string oldPwd = OldPasswordBox.Password;
            string newPwd = NewPasswordBox.Password;
            string confirm = ConfirmPasswordBox.Password;
            if (string.IsNullOrEmpty(oldPwd) || string.IsNullOrEmpty(newPwd))
            {
                AppMessageBox.Show("请输入原密码和新密码", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (newPwd != confirm)
            {
                AppMessageBox.Show("两次输入的新密码不一致", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (newPwd.Length < 4)
            {
                AppMessageBox.Show("新密码至少 4 位", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var session = AuthService.Instance.CurrentUser;
            var account = session?.Account;
            if (string.IsNullOrWhiteSpace(account))
            {
                AppMessageBox.Show("当前会话无登录账号。", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // This is the only call that changes the password; every check above runs before it.
            var (ok, msg) = NorvalorApiClient.Instance.ChangePasswordRemote(account, oldPwd, newPwd);
            if (!ok)
            {
                AppMessageBox.Show($"原密码错误：{msg}", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            OldPasswordBox.Password = "";
            NewPasswordBox.Password = "";
            ConfirmPasswordBox.Password = "";
            // The session keeps the new password because the host saves here send the session
            // password with each request.
            if (AuthService.Instance.CurrentUser != null)
                AuthService.Instance.CurrentUser.Password = newPwd;
            AppMessageBox.Show("密码修改成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
