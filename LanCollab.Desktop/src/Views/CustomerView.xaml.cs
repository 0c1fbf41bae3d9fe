/*
 * Shows the shared external contacts in a grid, filtered by a group list and a search box. The
 * group list is built from contact tags plus groups added in this view. RefreshView rebuilds the
 * groups and then the grid. It runs on load, after each add, edit or delete, and when the service
 * reports that the contacts table changed. Adds and edits go through CustomerDialog and are
 * written back with SaveContacts; a failed save is shown in a message box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>客户列表：表格 + 复用 CustomerDialog。</summary>
public partial class CustomerView : UserControl
{
    /// <summary>
    /// Sentinel group that turns off tag filtering; it is always first in the list and is kept out
    /// of the dialog's group choices.
    /// </summary>
    private const string AllGroup = "全部";
    private readonly AppDataService _app = AppDataService.Instance;
    /// <summary>
    /// Groups added with the group dialog, held only by this view until a contact uses them as its
    /// tag.
    /// </summary>
    private readonly List<string> _extraGroups = [];
    private string _currentGroup = AllGroup;
    /// <summary>
    /// Last filtered, name-sorted snapshot bound to the grid.
    /// </summary>
    private List<ExternalContactItem> _visible = [];

    public CustomerView()
    {
        InitializeComponent();
        _app.RemoteTableChanged += OnRemoteTableChanged;
        // Removes the handler when the control unloads, so the shared service stops calling into
        // this view.
        Unloaded += (_, _) => _app.RemoteTableChanged -= OnRemoteTableChanged;
        // 仅具备外部分组管理权限时显示新增分组入口
        AddGroupButton.Visibility = CanManageExternalGroups ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>是否具备外部分组管理权限。</summary>
    private bool CanManageExternalGroups =>
        PermissionService.Has(p => p.CanManageExternalGroups);

    private void OnRemoteTableChanged(string table)
    {
        if (table != "contacts") return;
        // Queued on the view's dispatcher so that RefreshView touches controls on the UI thread.
        Dispatcher.BeginInvoke(new System.Action(RefreshView));
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 联系人为空时兜底从服务端拉一次。
        try
        {
            if (_app.Contacts.Count == 0)
            {
                var rows = await NorvalorApiClient.Instance.GetDataTableAsync<ExternalContactItem>("contacts");
                // Count is checked again after the await, because contacts may have been filled
                // while the request was pending; adding the rows then would duplicate them.
                if (rows != null && rows.Count > 0 && _app.Contacts.Count == 0)
                    foreach (var c in rows) _app.Contacts.Add(c);
            }
        }
        catch (System.Exception ex) { ClientDiagnostics.Swallow(ex); }
        // Runs even if the fetch failed, so the view still shows whatever is already in memory.
        RefreshView();
    }

    private List<string> CollectGroups()
    {
        var list = new List<string> { AllGroup };
        // Blank tags are skipped, and the remaining distinct tags are sorted.
        foreach (var t in _app.Contacts.Select(c => c.Tag).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().OrderBy(t => t))
        {
            if (!list.Contains(t)) list.Add(t);
        }
        // Extra groups go after the sorted tags, skipping names a contact already uses.
        foreach (var g in _extraGroups) if (!list.Contains(g)) list.Add(g);
        return list;
    }

    private void RefreshView()
    {
        var groups = CollectGroups();
        GroupList.ItemsSource = groups;
        // Keeps the current selection if it still exists; otherwise it falls back to all. For
        // example, deleting the last contact tagged "VIP" drops that group.
        if (GroupList.SelectedItem == null || !groups.Contains(GroupList.SelectedItem as string))
            GroupList.SelectedItem = AllGroup;
        RefreshGrid();
    }

    private void RefreshGrid()
    {
        var q = SearchBox.Text?.Trim() ?? "";
        // A row must be visible to the current account (an empty string when no one is logged in)
        // and match the group by case-sensitive tag. The trimmed query must also occur in its
        // name, phone, company or remark, ignoring case; an empty query matches every row.
        _visible = _app.Contacts
            .Where(c => c.IsVisibleTo(AuthService.Instance.CurrentUser?.Account ?? "") &&
                (_currentGroup == AllGroup || string.Equals(c.Tag, _currentGroup, System.StringComparison.Ordinal)) &&
                (q.Length == 0
                    || (c.Name?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.Phone?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.Company?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false)
                    || (c.Remark?.Contains(q, System.StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderBy(c => c.Name).ToList();
        ContactGrid.ItemsSource = _visible;
    }

    private void SaveChanges()
    {
        try { _app.SaveContacts(); }
        catch (System.Exception ex)
        {
            AppMessageBox.Show(Window.GetWindow(this), "保存失败：" + ex.Message, "客户信息", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private ExternalContactItem? CurrentItem(object? sender)
    {
        // A row button's Tag wins over the grid selection, so each button acts on its own row.
        if (sender is Button b && b.Tag is ExternalContactItem from) return from;
        if (ContactGrid.SelectedItem is ExternalContactItem sel) return sel;
        return null;
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is string g) { _currentGroup = g; RefreshGrid(); }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshGrid();

    private void AddContact_Click(object sender, RoutedEventArgs e)
    {
        var c = new ExternalContactItem { Name = "", Owner = AuthService.Instance.CurrentUser?.Account ?? "" };
        // The new contact joins the collection only if the dialog is confirmed.
        if (CustomerDialog.Show(Window.GetWindow(this), c, CollectGroups().Where(g => g != AllGroup).ToList(), CanManageExternalGroups))
        {
            _app.Contacts.Add(c);
            SaveChanges();
            RefreshView();
        }
    }

    private void EditContact_Click(object sender, RoutedEventArgs e)
    {
        var c = CurrentItem(sender);
        if (c == null) return;
        if (CustomerDialog.Show(Window.GetWindow(this), c, CollectGroups().Where(g => g != AllGroup).ToList(), CanManageExternalGroups))
        { SaveChanges(); RefreshView(); }
    }

    private void DeleteContact_Click(object sender, RoutedEventArgs e)
    {
        var c = CurrentItem(sender);
        if (c == null) { AppMessageBox.Show(Window.GetWindow(this), "请先在列表中选择一个联系人。", "删除", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Any answer other than Yes cancels the delete.
        if (AppMessageBox.Show(Window.GetWindow(this), $"确定删除联系人「{c.Name} {c.Phone}」吗？\n删除后所有端同步移除。", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _app.Contacts.Remove(c);
        SaveChanges();
        RefreshView();
    }

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new GroupDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var name = dlg.GroupName;
        if (!_extraGroups.Contains(name)) _extraGroups.Add(name);
        GroupList.ItemsSource = CollectGroups();
        // Selecting the new group fires SelectionChanged, which filters the grid to that group.
        GroupList.SelectedItem = name;
    }
}
