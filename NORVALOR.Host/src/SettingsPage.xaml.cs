/*
 * Backs the host's settings panel: the shared folders, the data and store paths, auto-launch, the
 * nightly install hour and the single admin account. Two stores are involved,
 * ConfigService.Current and SettingsService.Instance. Reload copies both into the controls, and
 * Save_Click writes the controls back into both before telling the owner window to apply and sync.
 * Shared-folder rows live in _diskEntries: the add and remove buttons change only that list until
 * Save_Click, while context-menu edits write to SettingsService at once and push the share roots
 * to the server. The admin button either creates the admin account in HostDb and the auth service,
 * or deletes it if one exists.
 */
using Microsoft.Win32;
using NORVALOR.Host.Services;
using NORVALOR.Shared.Controls;
using TextInputWindow = LanCollab.Desktop.Views.TextInputWindow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORVALOR.Host;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Owner window, used for logging, pushing config to the running server and reapplying
    /// settings.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// Rows bound to ShareRootsList. This is the page's working copy of the shared folders, and it
    /// can differ from SettingsService.SharedDisks until Save_Click copies it back.
    /// </summary>
    private readonly List<SharedDiskEntry> _diskEntries = new();

    public SettingsPage(MainWindow owner)
    {
        InitializeComponent();
        _owner = owner;
        // The combo items must exist before Reload sets SelectedValue to the configured hour, or
        // the selection would find no match.
        PopulateInstallHours();
        Reload();
    }

    private void PopulateInstallHours()
    {
        InstallHourCombo.Items.Clear();
        // Builds 24 anonymous items. For example, h = 7 gives Text "07:00" and Hour 7.
        // SelectedValuePath makes SelectedValue the int Hour, which Save_Click converts back.
        for (int h = 0; h < 24; h++)
            InstallHourCombo.Items.Add(new { Text = $"{h:D2}:00", Hour = h });
        InstallHourCombo.DisplayMemberPath = "Text";
        InstallHourCombo.SelectedValuePath = "Hour";
    }

    /// <summary>
    /// Refills every control from storage and discards unsaved edits on the page. It also saves any
    /// config changes it makes along the way (the migration and the company name).
    /// </summary>
    public void Reload()
    {
        var cfg = ConfigService.Current;
        var settings = LanCollab.Desktop.Services.SettingsService.Instance;

        // 迁移兼容：如果旧 config 里有 ShareRoots 但新 settings 为空，就迁移过去
        if (settings.SharedDisks.Count == 0 && cfg.ShareRoots.Count > 0)
        {
            // Copies the legacy roots only while the new list is empty, so after the first Save a
            // later Reload does not repeat it.
            settings.SharedDisks.Clear();
            foreach (var r in cfg.ShareRoots) settings.SharedDisks.Add(r);
            settings.Save();
        }


        // Rows are rebuilt after the migration so that migrated roots appear.
        BuildDiskEntries();
        RefreshDiskList();
        ChatStoreBox.Text = settings.ChatStorePath;
        ApprovalStoreBox.Text = settings.ApprovalStorePath;
        OtherDataBox.Text = settings.OtherDataPath;
        DataRootBox.Text = cfg.DataRoot;
        // The activation state's company name takes precedence. When it is not blank and differs
        // from the config, it is written into the config and saved. When it is blank, the box
        // shows a placeholder.
        var company = ActivationStore.State.Company;
        if (!string.IsNullOrWhiteSpace(company) && company != cfg.CompanyName)
        {
            cfg.CompanyName = company;
            ConfigService.Save(cfg);
        }
        CompanyNameBox.Text = string.IsNullOrWhiteSpace(company) ? "未设置（需登录官网账号）" : company;
        PortText.Text = cfg.Port.ToString();
        // Either of the two flags turns the checkbox on; Save_Click writes both from it.
        AutoLaunchCheck.IsChecked = cfg.AutoLaunch || cfg.AutoStart;
        InstallHourCombo.SelectedValue = cfg.InstallHour;
        InstallHint.Text = $"当前：每天 {cfg.InstallHour:D2}:00 自动安装。系统计划任务 NORVALOR-AutoUpdate-host 负责到点拉起。";
        UpdateDataHint();
        LoadAdmin();
    }

    /// <summary>
    /// Adds a row to the page list only; SettingsService.SharedDisks is untouched until Save_Click.
    /// The path is trimmed and made absolute, so a relative path resolves against the process's
    /// current directory. A path equal to an existing row, ignoring case, is dropped. The name and
    /// password flag come from any disk config already stored for that path.
    /// </summary>
    private void AddShareRoot(string path)
    {
        path = path.Trim();
        if (string.IsNullOrEmpty(path)) return;
        path = System.IO.Path.GetFullPath(path);
        if (_diskEntries.Any(e => string.Equals(e.Path, path,
                StringComparison.OrdinalIgnoreCase))) return;
        var s = LanCollab.Desktop.Services.SettingsService.Instance;
        _diskEntries.Add(new SharedDiskEntry(path,
            s.GetDiskConfig(path)?.Name ?? "",
            s.DiskHasPassword(path)));
        RefreshDiskList();
    }

    /// <summary>
    /// Shows only the first admin account. The button turns red for reset when an admin exists and
    /// blue for save when none does, which matches the test AdminAction_Click uses to pick its
    /// branch. The password boxes are always cleared.
    /// </summary>
    private void LoadAdmin()
    {
        var admins = HostDb.Data.Accounts.Where(a => a.Role == "admin").ToList();
        if (admins.Count > 0)
        {
            AdminNameBox.Text = admins[0].Account;
            AdminPwdBox.Password = "";
            AdminPwd2Box.Password = "";
            AdminActionBtn.Content = "重置账号";
            AdminActionBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(226, 92, 92));
        }
        else
        {
            AdminNameBox.Text = "";
            AdminPwdBox.Password = "";
            AdminPwd2Box.Password = "";
            AdminActionBtn.Content = "保存设置";
            AdminActionBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(45, 125, 240));
        }
    }

    private void UpdateDataHint()
    {
        // The hint is empty only when the box is blank; its text does not depend on the path
        // itself.
        if (DataRootBox.Text.Trim().Length == 0) { DataHint.Text = ""; return; }
        DataHint.Text = "将生成：账号库 hostdb.json · 个人资料 profiles/ · 聊天记录 chat/ · 共享缓存 cache/";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "添加共享目录" };
        if (dlg.ShowDialog() == true)
            AddShareRoot(dlg.FolderName);
    }

    private void AddShareRoot_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "添加共享目录" };
        if (dlg.ShowDialog() == true)
            AddShareRoot(dlg.FolderName);
    }

    private void RemoveShareRoot_Click(object sender, RoutedEventArgs e)
    {
        // Removes the row from the page list only; the removal reaches settings and the server
        // when Save_Click runs.
        if (ShareRootsList.SelectedItem is SharedDiskEntry entry)
        {
            _diskEntries.Remove(entry);
            RefreshDiskList();
        }
    }

    // 右键选中定位
    private void ShareRootsList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right-click does not select a ListBox item on its own. Selecting the container under
        // the click lets the context-menu handlers act on the clicked row through SelectedItem.
        var item = ItemsControl.ContainerFromElement(ShareRootsList, e.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;
        if (item != null && item.Content is SharedDiskEntry entry)
            ShareRootsList.SelectedItem = entry;
    }

    private void CtxDiskRename_Click(object sender, RoutedEventArgs e)
    {
        if (ShareRootsList.SelectedItem is not SharedDiskEntry entry) return;
        TextInputWindow dlg = new("重命名共享磁盘", "为 " + entry.Path + " 设置显示名称（留空则清除）：", entry.Name);
        if (dlg.ShowDialog() != true) return;
        // Writes the name into SettingsService immediately; a blank result clears it.
        LanCollab.Desktop.Services.SettingsService.Instance.SetDiskName(entry.Path, dlg.ResultText);
        SaveDiskConfigAndSync();
    }

    private void CtxDiskSetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (ShareRootsList.SelectedItem is not SharedDiskEntry entry) return;
        PasswordInputWindow dlg = new("设置访问密码", "为 " + entry.Path + " 设置访问密码（留空则清除）：");
        if (dlg.ShowDialog() != true) return;
        LanCollab.Desktop.Services.SettingsService.Instance.SetDiskPassword(entry.Path, dlg.ResultPassword);
        SaveDiskConfigAndSync();
    }

    private void CtxDiskResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (ShareRootsList.SelectedItem is not SharedDiskEntry entry) return;
        if (AppMessageBox.Show("确定清除「" + entry.Path + "」的访问密码吗？",
                "重置访问密码", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Passing an empty password clears it, as the confirmation says.
        LanCollab.Desktop.Services.SettingsService.Instance.SetDiskPassword(entry.Path, "");
        SaveDiskConfigAndSync();
    }

    private void CtxDiskRemove_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the Remove button, this removes the folder from SettingsService, drops its disk
        // config, saves and syncs straight away.
        if (ShareRootsList.SelectedItem is not SharedDiskEntry entry) return;
        if (AppMessageBox.Show("确定将「" + entry.Path + "」移出共享吗？",
                "移出共享", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var service = LanCollab.Desktop.Services.SettingsService.Instance;
        service.SharedDisks.Remove(entry.Path);
        service.RemoveDiskConfig(entry.Path);
        service.Save();
        _diskEntries.Remove(entry);
        RefreshDiskList();
        SyncDiskChanges();
    }

    /// <summary>
    /// Every context-menu edit goes through this sequence: save, re-read each row's name and
    /// password flag from settings, then sync. The rows keep the page's unsaved additions and
    /// removals, and a new folder keeps its name and password; Save_Click prunes the configs.
    /// </summary>
    private void SaveDiskConfigAndSync()
    {
        var service = LanCollab.Desktop.Services.SettingsService.Instance;
        service.Save();
        for (int i = 0; i < _diskEntries.Count; i++)
        {
            string path = _diskEntries[i].Path;
            // Entries are immutable, so each row is replaced rather than updated in place.
            _diskEntries[i] = new SharedDiskEntry(path, service.GetDiskConfig(path)?.Name ?? "", service.DiskHasPassword(path));
        }
        RefreshDiskList();
        SyncDiskChanges();
    }

    private void SyncDiskChanges()
    {
        var cfg = ConfigService.Current;
        var settings = LanCollab.Desktop.Services.SettingsService.Instance;
        // The roots are taken from SettingsService, not from the page rows. Folders added on the
        // page but not yet saved are therefore not sent.
        cfg.ShareRoots = settings.SharedDisks.ToList();
        cfg.ShareRoot = cfg.ShareRoots.FirstOrDefault() ?? "";
        ConfigService.Save(cfg);
        // NotifyConfigSynced hands the share roots to the running server. ApplySettings is not
        // called here: it reloads this page from storage, which would drop its unsaved edits.
        _owner.NotifyConfigSynced();
        _owner.Log($"共享磁盘配置已更新并同步（{settings.SharedDisks.Count} 个）");
    }

    private void BuildDiskEntries()
    {
        var settings = LanCollab.Desktop.Services.SettingsService.Instance;
        _diskEntries.Clear();
        foreach (string path in settings.SharedDisks)
        {
            // Blank paths in settings are skipped, so there can be fewer rows than SharedDisks
            // entries.
            if (string.IsNullOrWhiteSpace(path)) continue;
            _diskEntries.Add(new SharedDiskEntry(path,
                settings.GetDiskConfig(path)?.Name ?? "",
                settings.DiskHasPassword(path)));
        }
    }

    private void RefreshDiskList()
    {
        // Setting the source to null first forces the ListBox to re-read the list. Reassigning the
        // same List instance alone would not refresh it, because List raises no change
        // notifications.
        ShareRootsList.ItemsSource = null;
        ShareRootsList.ItemsSource = _diskEntries;
    }

    private void DataBrowse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "选择主机端数据根路径" };
        if (dlg.ShowDialog() == true)
        {
            // Only the box changes; nothing is stored until Save_Click.
            DataRootBox.Text = dlg.FolderName;
            UpdateDataHint();
        }
    }

    private void ChatBrowse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "选择聊天数据目录" };
        if (dlg.ShowDialog() == true)
            ChatStoreBox.Text = dlg.FolderName;
    }

    private void ApprovalBrowse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "选择审批数据目录" };
        if (dlg.ShowDialog() == true)
            ApprovalStoreBox.Text = dlg.FolderName;
    }

    private void OtherBrowse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "选择其他数据目录" };
        if (dlg.ShowDialog() == true)
            OtherDataBox.Text = dlg.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var cfg = ConfigService.Current;
        // Reads paths from the ListBox items, drops blanks, trims, normalises with GetFullPath and
        // removes duplicates ignoring case. For example, "D:\Share " and "d:\share" become the
        // single entry "D:\Share", the first one kept.
        var shareRoots = ShareRootsList.Items.OfType<SharedDiskEntry>().Select(i => i.Path)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => System.IO.Path.GetFullPath(r.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var dataRoot = DataRootBox.Text.Trim();

        // Both checks run before anything is written, so a rejected save leaves config and
        // settings unchanged.
        if (shareRoots.Count == 0)
        {
            _owner.Log("设置保存失败：未添加任何共享目录");
            AppMessageBox.Show("请至少添加一个共享目录。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (dataRoot.Length == 0)
        {
            _owner.Log("设置保存失败：数据存储路径为空");
            AppMessageBox.Show("数据存储路径不能为空。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        cfg.ShareRoots = shareRoots;
        // The first share root doubles as the single legacy ShareRoot. It is empty only when the
        // list is empty, which the check above rejects.
        cfg.ShareRoot = cfg.ShareRoots.FirstOrDefault() ?? "";
        cfg.DataRoot = dataRoot;
        cfg.AutoLaunch = cfg.AutoStart = AutoLaunchCheck.IsChecked == true;
        // SelectedValue is the int Hour from the combo items; Convert.ToInt32 returns 0 if it is
        // null.
        cfg.InstallHour = Convert.ToInt32(InstallHourCombo.SelectedValue);

        // Missing folders are created. Failures are ignored, so one bad path does not stop the
        // save.
        foreach (var r in cfg.ShareRoots)
            try { Directory.CreateDirectory(r); } catch { }
        try { Directory.CreateDirectory(cfg.DataRoot); } catch { }


        var settings = LanCollab.Desktop.Services.SettingsService.Instance;
        settings.SharedDisks.Clear();
        foreach (var r in cfg.ShareRoots) settings.SharedDisks.Add(r);
        settings.ChatStorePath = ChatStoreBox.Text.Trim();
        settings.ApprovalStorePath = ApprovalStoreBox.Text.Trim();
        settings.OtherDataPath = OtherDataBox.Text.Trim();
        // Runs once SharedDisks holds the final list. The rows are then rebuilt from the saved
        // settings so the page matches storage.
        settings.PruneDiskConfigs();
        settings.Save();
        BuildDiskEntries();
        RefreshDiskList();

        // The config is saved before HostDb is reinitialised on the new data root and before the
        // owner applies settings and syncs. The scheduled task is then registered for the chosen
        // hour, pointing at the host executable in the app's base directory.
        ConfigService.Save(cfg);
        HostDb.Init(cfg.DataRoot);
        _owner.ApplySettings();
        _owner.ApplyAutoLaunch(cfg.AutoLaunch);
        _owner.NotifyConfigSynced();
        NORVALOR.Shared.Updates.AppUpdater.EnsureScheduledTask(cfg.InstallHour, "host",
            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORVALOR.Host.exe"));
        InstallHint.Text = $"当前：每天 {cfg.InstallHour:D2}:00 自动安装。系统计划任务 NORVALOR-AutoUpdate-host 负责到点拉起。";

        _owner.Log($"系统设置已保存并同步（共享磁盘 {cfg.ShareRoots.Count} 个，数据路径 {cfg.DataRoot}）");
        AppMessageBox.Show("数据已同步到所有在线用户端。", "提示",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ==================== 私有类型 ====================
    private sealed class SharedDiskEntry
    {
        public string Path { get; }
        public string Name { get; }
        public bool HasPassword { get; }
        public string DisplayText
        {
            get
            {
                if (!HasPassword) return Name.Length > 0 ? Path + "（" + Name + "）" : Path;
                return Name.Length > 0 ? Path + "（" + Name + "）🔒" : Path + " 🔒";
            }
        }

        // The ListBox has no item template, so each row shows ToString().
        public override string ToString() => DisplayText;

        public SharedDiskEntry(string path, string name, bool hasPassword)
        {
            // A null name becomes empty so that DisplayText can test Name.Length.
            Path = path; Name = name ?? ""; HasPassword = hasPassword;
        }
    }

    /// <summary>
    /// Uses the same test as LoadAdmin. With an admin present, the button resets it after
    /// confirmation; otherwise it creates one from the form.
    /// </summary>
    private void AdminAction_Click(object sender, RoutedEventArgs e)
    {
        var admins = HostDb.Data.Accounts.Where(a => a.Role == "admin").ToList();
        if (admins.Count > 0)
        {
            if (AppMessageBox.Show("确定要重置系统管理员账号吗？重置后需重新设置。", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Only the first admin is removed; if several exist, LoadAdmin then shows the next
            // one.
            var admin = HostDb.Data.Accounts.FirstOrDefault(a => a.Role == "admin");
            if (admin != null)
            {
                try
                {
                    // The same-named account in the auth service is deleted too. Errors there are
                    // logged, and the HostDb removal still goes ahead.
                    if (LanCollab.Desktop.Services.AuthService.Instance.AccountExists(admin.Account))
                        LanCollab.Desktop.Services.AuthService.Instance.DeleteUser(admin.Account);
                }
                catch (Exception ex) { _owner.Log("同步删除协同账号异常: " + ex.Message); }
                HostDb.Data.Accounts.Remove(admin);
                HostDb.Save();
            }
            _owner.Log("系统管理员账号已重置");
            LoadAdmin();
            return;
        }

        var account = AdminNameBox.Text.Trim();
        var password = AdminPwdBox.Password;
        // Both fields must be non-empty. The account is trimmed, but the password is compared
        // exactly as typed.
        if (account.Length == 0 || password.Length == 0)
        {
            _owner.Log("管理员账号保存失败：用户名和密码需同时填写");
            AppMessageBox.Show("管理员账号需同时填写用户名和密码。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        if (password != AdminPwd2Box.Password)
        {
            _owner.Log("管理员账号保存失败：两次密码不一致");
            AppMessageBox.Show("两次输入的密码不一致。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }

        // HostDb is saved first. The auth service is then brought in line by deleting any
        // same-named account and registering it again, so an existing account there takes this
        // password. Auth errors are logged but do not undo the HostDb entry.
        HostDb.Data.Accounts.Add(new AccountEntry { Name = "系统管理员", Account = account, Password = password, Role = "admin" });
        HostDb.Save();

        try
        {
            if (LanCollab.Desktop.Services.AuthService.Instance.AccountExists(account))
                LanCollab.Desktop.Services.AuthService.Instance.DeleteUser(account);
            LanCollab.Desktop.Services.AuthService.Instance.Register("系统管理员", account, password, "管理员");
        }
        catch (Exception ex) { _owner.Log("同步协同账号异常: " + ex.Message); }

        _owner.Log("系统管理员账号已保存：" + account);
        AppMessageBox.Show("管理员账号已保存。", "提示",
            MessageBoxButton.OK, MessageBoxImage.Information);
        // Reloading switches the button to reset mode, since an admin now exists.
        LoadAdmin();
    }
}
