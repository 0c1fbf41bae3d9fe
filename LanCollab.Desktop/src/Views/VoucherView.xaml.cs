/*
 * Shows the shared voucher collection from AppDataService as a filtered, sorted list and lets
 * users create, approve and reject vouchers, while admins can also export, import and clear
 * approved ones. Role flags computed once in the constructor decide which buttons and which list
 * mode are used: either a status-tab view for approvers or a mine-only view for applicants. Every
 * change to a voucher follows the same order: edit the shared item, call SaveVouchers, push it to
 * ApprovalStoreService, then RefreshList. RefreshList rebuilds the visible list and always ends in
 * UpdateAuditControls, which sets up the detail pane. A 15-second timer and, in remote-store mode,
 * collection-change events keep the list current while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Win32;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views
{
    public partial class VoucherView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the active status tab; it is compared directly with VoucherItem.State in
        /// RefreshList, except that "全部" turns the status filter off. Tab_Checked replaces it with
        /// the clicked RadioButton's Tag.
        /// </summary>
        private string _tabFilter = "待审核";
        /// <summary>
        /// Backing field for SelectedVoucher; AppendHistory and the approve and reject handlers all
        /// act on whatever this holds.
        /// </summary>
        private VoucherItem? _selectedVoucher;
        /// <summary>
        /// Created in the constructor, started on Loaded and stopped on Unloaded, so polling only
        /// runs while the control is in the visual tree.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _serverSyncTimer = null!;
        /// <summary>
        /// True only for users who are neither admins nor approvers; such users see only their own
        /// applications, with no tabs and no audit controls. It is fixed for the lifetime of the
        /// control.
        /// </summary>
        private readonly bool _isMyView;
        private readonly bool _canApply;

        public VoucherView()
        {
            InitializeComponent();
            DataContext = this;
            // Any admin gets false here because of the first condition, so admins always get the
            // tabbed approval view.
            _isMyView = !IsCurrentAdmin() && !PermissionService.Current.CanApproveVouchers;
            _canApply = IsCurrentAdmin() || PermissionService.Current.CanApplyVouchers;
            TemplateManagerBtn.Visibility = (IsCurrentAdmin() || PermissionService.Current.CanManageTemplates) ? Visibility.Visible : Visibility.Collapsed;
            NewFormBtn.Visibility = _canApply ? Visibility.Visible : Visibility.Collapsed;
            TabPanel.Visibility = _isMyView ? Visibility.Collapsed : Visibility.Visible;
            MineOnlyTip.Visibility = _isMyView ? Visibility.Visible : Visibility.Collapsed;
            // Export, import and clear all require admin rights; each click handler checks the
            // same condition again before acting.
            var adminToolsVisibility = (!_isMyView && IsCurrentAdmin()) ? Visibility.Visible : Visibility.Collapsed;
            ExportVouchersBtn.Visibility = adminToolsVisibility;
            ImportVouchersBtn.Visibility = adminToolsVisibility;
            ClearApprovedBtn.Visibility = adminToolsVisibility;
            // In local-store mode, server approval data is pulled in once before the first list
            // build. A failure is only logged, and the list is then built from whatever local data
            // exists.
            if (!AppDataService.Instance.UseRemoteStore)
            {
                try { ApprovalStoreService.Instance.SyncToLocal(); }
                catch (Exception syncEx) { ClientDiagnostics.Log("error", "[审批] 服务器审批数据同步失败: " + syncEx.Message); }
            }
            // Builds the list at once, so the control is filled before the first timer tick 15
            // seconds later.
            RefreshList();
            _serverSyncTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _serverSyncTimer.Tick += ServerSyncTimer_Tick;
            if (AppDataService.Instance.UseRemoteStore)
                AppDataService.Instance.Vouchers.CollectionChanged += Vouchers_CollectionChanged;
            // Removing the handler before adding it keeps exactly one subscription, even though
            // the constructor already subscribed and Loaded can fire again after each Unloaded.
            Loaded += (_, _) =>
            {
                _serverSyncTimer.Start();
                if (!AppDataService.Instance.UseRemoteStore) return;
                AppDataService.Instance.Vouchers.CollectionChanged -= Vouchers_CollectionChanged;
                AppDataService.Instance.Vouchers.CollectionChanged += Vouchers_CollectionChanged;
            };
            // Detaching also runs in local mode, where no handler was attached; removing a handler
            // that is not attached has no effect on a .NET event.
            Unloaded += (_, _) =>
            {
                _serverSyncTimer.Stop();
                AppDataService.Instance.Vouchers.CollectionChanged -= Vouchers_CollectionChanged;
            };
        }

        private void Vouchers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // BeginInvoke queues the refresh on the UI thread instead of running it inside the
            // change notification. This lets changes raised off the UI thread be handled, and each
            // Insert or Remove made by this view also queues one extra refresh.
            Dispatcher.BeginInvoke(new Action(RefreshList));
        }

        private void ServerSyncTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // In remote mode the shared collection is already current, so each tick only
                // redraws. In local mode the list is rebuilt only when SyncToLocal reports true.
                if (AppDataService.Instance.UseRemoteStore) { RefreshList(); return; }
                if (ApprovalStoreService.Instance.SyncToLocal()) RefreshList();
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Returns true if the logged-in session's role is "管理员", or if the current person record
        /// has that role or full permissions. With no session it returns false, whatever the person
        /// record says.
        /// </summary>
        private bool IsCurrentAdmin()
        {
            var session = AuthService.Instance.CurrentUser;
            if (session == null) return false;
            if (session.Role == "管理员") return true;
            var person = PermissionService.CurrentPerson;
            return person?.Role == "管理员" || (person?.PermissionsDetail.IsFull ?? false);
        }

        /// <summary>
        /// Exposes the app-wide collection itself, so every Insert, Add or Remove made in this view
        /// changes the data shared with the rest of the app.
        /// </summary>
        public ObservableCollection<VoucherItem> Vouchers => AppDataService.Instance.Vouchers;

        public VoucherItem? SelectedVoucher
        {
            get => _selectedVoucher;
            // Raises PropertyChanged on every assignment, even when the value has not changed, so
            // bindings on the detail pane refresh each time.
            set { _selectedVoucher = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedVoucher))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // ==================== 新建申请 ====================

        private void NewForm_Click(object sender, RoutedEventArgs e)
        {
            // The new voucher is used only when the dialog returns true and also provides a
            // Result.
            var dlg = new MaterialFillDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                // Inserting at index 0 puts the new item first in the raw collection; the
                // displayed order still comes from the sort in RefreshList.
                Vouchers.Insert(0, dlg.Result);
                AppDataService.Instance.SaveVouchers();
                // The local save has already happened, so a failed server write only triggers a
                // warning; the voucher is kept on this machine.
                if (ApprovalStoreService.Instance.IsConfigured && !ApprovalStoreService.Instance.SaveVoucher(dlg.Result))
                    AppMessageBox.Show("服务器共享文件夹不可用，该申请单仅保存在本机。请检查“设置 → 数据管理 → 审批数据配置”。", "审批数据未同步到服务器", icon: MessageBoxImage.Warning);
                RefreshList();
                // Set after RefreshList so the new voucher becomes the selection instead of the
                // first item RefreshList would pick.
                SelectedVoucher = dlg.Result;
            }
        }

        // ==================== 清空已审批单据 ====================

        private void ClearApproved_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the admin check from the constructor, so the action is refused even if the
            // button is reached while hidden.
            if (_isMyView || !IsCurrentAdmin()) return;
            // Only the two final states count; items in "待审核" are never removed here.
            var approved = Vouchers.Where(v => v.State == "已通过" || v.State == "已驳回").ToList();
            if (approved.Count == 0)
            {
                AppMessageBox.Show("当前没有已审批（已通过/已驳回）的单据。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            var result = AppMessageBox.Show(
                $"将从软件内清除 {approved.Count} 张已审批单据（含已通过、已驳回）。\n\n" +
                "仅删除软件中的单据记录，本机/共享文件夹里的单据备份与附件图片等文件会完整保留。\n\n确定继续吗？",
                "清空已审批", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            // Checked before the removal, because after the loop the selected item would no longer
            // be in the collection to compare against.
            var removedSelected = SelectedVoucher != null && approved.Contains(SelectedVoucher);
            // The loop walks the separate approved list, not Vouchers, so removing items from
            // Vouchers does not disturb the enumeration.
            foreach (var v in approved)
                Vouchers.Remove(v);
            AppDataService.Instance.SaveVouchers();
            // Clearing the selection first lets RefreshList select the first visible item rather
            // than keep a reference to a deleted voucher.
            if (removedSelected) SelectedVoucher = null;
            RefreshList();
            AppMessageBox.Show($"已清空 {approved.Count} 张已审批单据。", "完成", icon: MessageBoxImage.Information);
        }

        // ==================== 导出/导入审核单备份（仅管理员） ====================

        // 导出当前软件中的全部审核单到一个文件，便于之后清空「已审批」后仍能在导入页找回
        private void ExportVouchers_Click(object sender, RoutedEventArgs e)
        {
            if (_isMyView || !IsCurrentAdmin()) return;
            // Copies the collection so that the count shown and the items written come from the
            // same moment.
            var snapshot = Vouchers.ToList();
            if (snapshot.Count == 0)
            {
                AppMessageBox.Show("当前软件中没有审核单可导出。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "导出审核单备份",
                Filter = "NORVALOR 审核单数据 (*.json)|*.json",
                FileName = $"审核单据备份_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                DefaultExt = ".json",
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // Export reports success through its return value and gives the failure text through
            // the out parameter, which is shown to the user as is.
            if (VoucherBackupService.Export(snapshot, dlg.FileName, out var error))
                AppMessageBox.Show($"已导出 {snapshot.Count} 张审核单到：\n{dlg.FileName}\n\n" +
                    "之后若执行了「清空已审批」等操作，可随时在本页点「导入单据」恢复。", "导出成功", icon: MessageBoxImage.Information);
            else
                AppMessageBox.Show("导出失败：" + error, "错误", icon: MessageBoxImage.Error);
        }

        // 导入审核单备份，恢复到当前软件；编号为空或已存在的单据会被跳过，不会覆盖现有单据
        private void ImportVouchers_Click(object sender, RoutedEventArgs e)
        {
            if (_isMyView || !IsCurrentAdmin()) return;
            var dlg = new OpenFileDialog
            {
                Title = "选择审核单备份文件",
                Filter = "NORVALOR 审核单数据 (*.json)|*.json|所有文件|*.*",
                Multiselect = false
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // A null result means the file could not be parsed, with the reason in error; an empty
            // list means it parsed but held no vouchers.
            var parsed = VoucherBackupService.Parse(dlg.FileName, out var error);
            if (parsed == null)
            {
                AppMessageBox.Show(error ?? "无法解析该文件。", "导入失败", icon: MessageBoxImage.Error);
                return;
            }
            if (parsed.Count == 0)
            {
                AppMessageBox.Show("该文件中没有可导入的审核单。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            var confirm = AppMessageBox.Show(
                $"文件包含 {parsed.Count} 张审核单。\n\n导入将把单据恢复到软件中（附件以原路径关联，原文件仍存在即可正常查看）。\n" +
                "若单据编号在软件中已存在，将自动跳过、不会覆盖现有单据。\n\n确定导入吗？",
                "导入审核单", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            // Ids are compared ignoring case, and empty ids are left out, so they never count as a
            // match.
            var existing = new HashSet<string>(
                Vouchers.Select(v => v.Id).Where(id => !string.IsNullOrEmpty(id)),
                StringComparer.OrdinalIgnoreCase);
            int added = 0, skipped = 0;
            var addedVouchers = new List<VoucherItem>();
            foreach (var v in parsed)
            {
                // Adding each accepted Id to existing also drops repeats inside the file itself.
                // For example, if the file holds A, a and B while B already exists, only A is
                // added, and added=1, skipped=2.
                if (string.IsNullOrEmpty(v.Id) || existing.Contains(v.Id)) { skipped++; continue; }
                existing.Add(v.Id);
                Vouchers.Add(v);
                addedVouchers.Add(v);
                added++;
            }
            // When nothing was added, the method returns before SaveVouchers, so nothing is
            // written.
            if (added == 0)
            {
                AppMessageBox.Show($"未导入新单据：文件中的 {parsed.Count} 张单据编号均已存在于软件中。", "导入完成", icon: MessageBoxImage.Information);
                return;
            }
            AppDataService.Instance.SaveVouchers();
            // 客户端模式下写入服务器
            if (!AppDataService.Instance.UseRemoteStore && ApprovalStoreService.Instance.IsConfigured)
                foreach (var v in addedVouchers)
                    try { ApprovalStoreService.Instance.SaveVoucher(v); }
                    catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            RefreshList();
            var msg = $"导入完成：新增 {added} 张审核单。";
            if (skipped > 0) msg += $"\n跳过 {skipped} 张（编号已存在，未覆盖现有单据）。";
            AppMessageBox.Show(msg, "导入完成", icon: MessageBoxImage.Information);
        }

        // ==================== 模板管理 ====================

        private void TemplateManager_Click(object sender, RoutedEventArgs e)
        {
            // Same permission test as the one that controls the button's visibility, repeated for
            // a click that arrives anyway.
            if (!IsCurrentAdmin() && !PermissionService.Current.CanManageTemplates)
            {
                AppMessageBox.Show("你没有“新建审批模板”权限，请联系管理员授权。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            var dlg = new TemplateManagerDialog { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        // ==================== Tab 切换 ====================

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Only a RadioButton with a string Tag changes the filter; any other sender is
            // ignored.
            if (sender is RadioButton { Tag: string tag })
            {
                _tabFilter = tag;
                RefreshList();
            }
        }

        // ==================== 审核者身份判断 ====================

        private bool CanAudit(VoucherItem v)
        {
            // Returns whether the current user may act on v: a general permission check, then a
            // match on the level's auditor name, with admins always allowed.
            if (v == null) return false;
            // 既无审批权限也不是管理员时，不允许审核（由按钮可见性控制，此处做二次保险）
            if (!PermissionService.Current.CanApproveVouchers && !PermissionService.IsAdmin) return false;
            // A missing session gives an empty name, which can never match, because both branches
            // below require a non-empty auditor name.
            var currentUserName = AuthService.Instance.CurrentUser?.Name ?? "";
            // 多级审批链模式：当前审核人取 AuditorChain[AuditLevel-1]，管理员始终可审
            if (v.AuditorChain.Count > 0)
            {
                // Names are compared with ==, which is ordinal and case-sensitive, unlike the
                // case-insensitive Applicant match in RefreshList.
                if (!string.IsNullOrEmpty(v.CurrentAuditor) && v.CurrentAuditor == currentUserName) return true;
                if (IsCurrentAdmin()) return true;
                return false;
            }
            // 兼容单审核人模式
            if (!string.IsNullOrEmpty(v.Auditor) && v.Auditor == currentUserName) return true;
            if (IsCurrentAdmin()) return true;
            return false;
        }

        // ==================== 审批操作 ====================

        private void Approve_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVoucher == null) return;
            if (SelectedVoucher.State != "待审核")
            {
                AppMessageBox.Show("该申请已审核，无法重复操作。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            if (!CanAudit(SelectedVoucher))
            {
                AppMessageBox.Show("只有当前级审核人或管理员才能执行审核操作。", "提示", icon: MessageBoxImage.Information);
                return;
            }

            // The comment is read before AppendHistory, because AppendHistory clears CommentBox.
            var v = SelectedVoucher;
            var comment = CommentBox.Text.Trim();
            var currentUserName = AuthService.Instance.CurrentUser?.Name ?? "";

            // 多级审批模式检查：是否还有下一级
            var chain = v.AuditorChain;
            // Advances instead of finishing only when the chain has more than one level and this
            // is not the last one. With a three-level chain, levels 1 and 2 advance, level 3 gives
            // the final approval, and a one-level chain always goes straight to the final
            // approval.
            if (chain.Count > 1 && v.AuditLevel < chain.Count)
            {
                // Saved before the increment so the history line names the level that was just
                // approved.
                var finishedLevel = v.AuditLevel;
                v.ActualAuditor = currentUserName;
                // 推进到下一级
                v.AuditLevel++;
                // Must come after the increment so that Auditor takes the next level's auditor.
                // State stays "待审核", so the voucher remains pending for that person.
                v.Auditor = v.CurrentAuditor; // 同步兼容字段
                // Intermediate levels are recorded in the history and saved, but
                // NotifyApprovalResult is only called for the final decision.
                AppendHistory($"第 {finishedLevel} 级通过，转交 {v.Auditor} 审核", comment);
                AppDataService.Instance.SaveVouchers();
                ApprovalStoreService.Instance.UpdateVoucher(v);
                RefreshList();
                UpdateAuditControls();
                return;
            }

            // 最后一级审核（或单级审核）：终审通过，通知发起人
            v.State = "已通过";
            v.ActualAuditor = currentUserName;
            AppendHistory("已通过", comment);
            AppDataService.Instance.SaveVouchers();
            ApprovalStoreService.Instance.UpdateVoucher(v);
            // Called after both saves, so a failed notification cannot undo the approval; it only
            // writes to the log.
            NotifyApprovalResult(v, "已通过");
            RefreshList();
            UpdateAuditControls();
        }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVoucher == null) return;
            if (SelectedVoucher.State != "待审核")
            {
                AppMessageBox.Show("该申请已审核，无法重复操作。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            if (!CanAudit(SelectedVoucher))
            {
                AppMessageBox.Show("只有当前级审核人或管理员才能执行审核操作。", "提示", icon: MessageBoxImage.Information);
                return;
            }

            // A rejection at any level is final; AuditLevel is left where it was.
            SelectedVoucher.State = "已驳回";
            SelectedVoucher.ActualAuditor = AuthService.Instance.CurrentUser?.Name ?? "";
            AppendHistory("已驳回", CommentBox.Text.Trim());
            AppDataService.Instance.SaveVouchers();
            ApprovalStoreService.Instance.UpdateVoucher(SelectedVoucher);
            NotifyApprovalResult(SelectedVoucher, "已驳回");
            RefreshList();
            UpdateAuditControls();
        }

        /// <summary>
        /// Sends the final result to the API. Both a false result and an exception are only logged,
        /// so the approve or reject action always completes from the user's point of view.
        /// </summary>
        private void NotifyApprovalResult(VoucherItem v, string state)
        {
            try
            {
                var (ok, msg) = NorvalorApiClient.Instance.ApproveVoucher(v.Id, state);
                if (!ok) ClientDiagnostics.Log("error", $"[审批] {state}系统消息通知发送失败: {msg}");
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Log("error", $"[审批] {state}系统消息通知发送异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a line to SelectedVoucher.History in the form "yyyy-MM-dd HH:mm action", plus
        /// "：comment" when a comment is given, joined by newlines. Callers must have checked that
        /// SelectedVoucher is not null.
        /// </summary>
        private void AppendHistory(string action, string comment)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm} {action}" + 
                       (string.IsNullOrWhiteSpace(comment) ? "" : $"：{comment.Trim()}");
            SelectedVoucher!.History = string.IsNullOrWhiteSpace(SelectedVoucher.History) 
                ? line 
                : SelectedVoucher.History + "\n" + line;
            // Clearing the box here means callers must read CommentBox before calling this method.
            CommentBox.Clear();
        }

        // ==================== 列表刷新 ====================

        private void RefreshList()
        {
            // A new collection is built on each call and assigned as ItemsSource, so the ListBox
            // never sees the shared collection directly.
            var view = new ObservableCollection<VoucherItem>();
            var currentUserName = AuthService.Instance.CurrentUser?.Name ?? "";

            var snapshot = Vouchers.ToList();
            // Newest date first. Dates that cannot be parsed become DateTime.MinValue and sink to
            // the bottom, and equal dates are ordered by Id string, descending.
            var ordered = snapshot
                .OrderByDescending(v => ParseSortDate(v.Date))
                .ThenByDescending(v => v.Id)
                .ToList();

            foreach (var x in ordered)
            {
                // 我的申请视图：只显示由当前用户发起的申请单
                if (_isMyView)
                {
                    // In the mine-only view the status tab is ignored; every voucher whose
                    // Applicant matches the user, ignoring case, is shown.
                    if (!string.Equals(x.Applicant, currentUserName, StringComparison.OrdinalIgnoreCase)) continue;
                }
                else
                {
                    // 审批视图：按状态 Tab 过滤
                    if (_tabFilter != "全部" && x.State != _tabFilter) continue;
                }
                view.Add(x);
            }

            ListBox.ItemsSource = view;
            ListEmptyHint.Visibility = view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Keeps the current selection while it is still visible; otherwise it falls back to
            // the first item, or to null when the list is empty.
            if (SelectedVoucher == null || !view.Contains(SelectedVoucher))
                SelectedVoucher = view.FirstOrDefault();

            UpdateAuditControls();
        }

        /// <summary>
        /// Uses DateTime.TryParse with the current culture; null, empty or malformed text gives
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ParseSortDate(string? s) =>
            DateTime.TryParse(s, out var d) ? d : DateTime.MinValue;

        // ==================== 列表/选择 ====================

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-voucher selection leaves SelectedVoucher unchanged, but the pane is
            // still updated.
            if (ListBox.SelectedItem is VoucherItem v) SelectedVoucher = v;
            UpdateAuditControls();
        }

        // ==================== 右侧面板显示/隐藏 & 审批按钮可用性 ====================

        private void UpdateAuditControls()
        {
            var v = SelectedVoucher;
            var noSelection = (v == null);

            // 空状态
            EmptyHint.Visibility = noSelection ? Visibility.Visible : Visibility.Collapsed;
            DetailBody.Visibility = noSelection ? Visibility.Collapsed : Visibility.Visible;
            // Shows the controls for any selection first; the branches below then hide them again
            // for the mine-only view or when the user cannot act.
            SetAuditControlsVisible(!noSelection);

            if (noSelection) return;

            // Each attachment panel appears only when its field holds non-blank text.
            AttachmentPanel.Visibility = !string.IsNullOrWhiteSpace(v!.Attachment) ? Visibility.Visible : Visibility.Collapsed;
            OtherAttachmentPanel.Visibility = !string.IsNullOrWhiteSpace(v.OtherAttachment) ? Visibility.Visible : Visibility.Collapsed;

            // 我的申请视图：不显示审核操作区，只展示单据信息
            if (_isMyView)
            {
                SetAuditControlsVisible(false);
                AuditStatusTip.Visibility = Visibility.Collapsed;
                return;
            }

            var isPending = v.State == "待审核";
            var canAudit = CanAudit(v);

            if (isPending && canAudit)
            {
                // 只有待审核 + 有审核权限时才显示审批操作区
                SetAuditControlsVisible(true);
                AuditStatusTip.Visibility = Visibility.Collapsed;
                RejectBtn.IsEnabled = ApproveBtn.IsEnabled = true;

                // 多级链模式提示当前级
                if (v.AuditorChain.Count > 1)
                {
                    // For example, a three-level chain at AuditLevel 2 reads "已通过 1 级，当前为第 2/3
                    // 级，由您审核".
                    AuditStatusTip.Text = v.AuditLevel > 1
                        ? $"已通过 {v.AuditLevel - 1} 级，当前为第 {v.AuditLevel}/{v.AuditorChain.Count} 级，由您审核"
                        : $"第 {v.AuditLevel}/{v.AuditorChain.Count} 级，由您审核";
                    AuditStatusTip.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // 已审核 or 不是当前审核人：隐藏审批操作区，给出友好提示
                SetAuditControlsVisible(canAudit && isPending);
                RejectBtn.IsEnabled = ApproveBtn.IsEnabled = false;
                if (!isPending)
                {
                    // The completed count is AuditLevel-1, capped at the chain length; for
                    // example, a voucher rejected at level 2 of 3 shows 1 completed level.
                    AuditStatusTip.Text = v.AuditorChain.Count > 1
                        ? $"该申请已{v.State}（共 {v.AuditorChain.Count} 级，完成 {Math.Min(v.AuditLevel - 1, v.AuditorChain.Count)} 级），不可再次操作"
                        : $"该申请已{v.State}，不可再次操作";
                    AuditStatusTip.Visibility = Visibility.Visible;
                }
                else if (!canAudit)
                {
                    // For a chain, the tip names the person now expected to act, so other users
                    // can see who holds the voucher.
                    AuditStatusTip.Text = v.AuditorChain.Count > 1
                        ? $"等待第 {v.AuditLevel} 级审核人「{v.CurrentAuditor}」审核"
                        : $"仅指定审核人或管理员可操作";
                    AuditStatusTip.Visibility = Visibility.Visible;
                }
                else
                {
                    AuditStatusTip.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Shows or hides the comment label, the comment box and both action buttons together.
        /// </summary>
        private void SetAuditControlsVisible(bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            CommentLabel.Visibility = vis;
            CommentBox.Visibility = vis;
            RejectBtn.Visibility = vis;
            ApproveBtn.Visibility = vis;
        }

        // ==================== 附件 ====================

        private void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVoucher == null || string.IsNullOrWhiteSpace(SelectedVoucher.Attachment)) return;
            // Attachment holds ';'-separated paths. Missing files are dropped without a message as
            // long as at least one file still exists.
            var paths = SelectedVoucher.Attachment.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(File.Exists).ToList();
            if (paths.Count == 0)
            {
                AppMessageBox.Show("附件文件不存在或已被移动。", "提示", icon: MessageBoxImage.Information);
                return;
            }
            try
            {
                // Each file opens with its shell association. An exception stops the remaining
                // files from opening and is shown once.
                foreach (var path in paths)
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("无法打开附件：" + ex.Message, "错误", icon: MessageBoxImage.Error);
            }
        }

        private void OpenOtherAttachment_Click(object sender, RoutedEventArgs e)
        {
            // The path comes from the clicked element's DataContext, which must be a non-blank
            // string; any other sender does nothing.
            if (sender is FrameworkElement fe && fe.DataContext is string path && !string.IsNullOrWhiteSpace(path))
            {
                if (!File.Exists(path))
                {
                    AppMessageBox.Show("附件文件不存在或已被移动。", "提示", icon: MessageBoxImage.Information);
                    return;
                }
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppMessageBox.Show("无法打开附件：" + ex.Message, "错误", icon: MessageBoxImage.Error);
                }
            }
        }

        // ==================== 复制（悬浮图标点击复制内容） ====================

        private void CopyText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Copies the TextBlock's text; a blank or non-TextBlock sender does nothing.
            if (sender is not TextBlock tb || string.IsNullOrWhiteSpace(tb.Text)) return;
            try
            {
                Clipboard.SetText(tb.Text);
                var tip = new ToolTip
                {
                    Content = "已复制",
                    PlacementTarget = tb,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                    HorizontalOffset = 6,
                    VerticalOffset = -6,
                    IsOpen = true,
                    StaysOpen = false
                };
                // A one-shot timer closes the "已复制" tip after one second and then stops itself.
                // Since StaysOpen is false, the tip can also close earlier when the user clicks
                // elsewhere.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (_, _) => { tip.IsOpen = false; timer.Stop(); };
                timer.Start();
            }
            catch (Exception ex)
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, and the error is shown instead of propagating.
                AppMessageBox.Show("复制失败：" + ex.Message, "错误", icon: MessageBoxImage.Error);
            }
        }
    }
}
