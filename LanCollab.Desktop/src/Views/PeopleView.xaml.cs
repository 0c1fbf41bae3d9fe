/*
 * Lists people in a filterable grid with a department sidebar and keeps their online state in step
 * with LAN discovery. _all holds a working copy of the stored people, and ApplyFilter builds the
 * grid rows and the status line from it, the selected department and the search text. Network
 * online and offline events are posted through the Dispatcher before they touch _all. Edits and
 * deletions pass a permission check, persist through SavePeople, then rebuild the sidebar counts
 * and reapply the filter.
 */
using System.Windows;
using System.Windows.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class PeopleView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Working list of every person shown by this view. The grid only ever gets a filtered snapshot
    /// of it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PersonItem> _all = new();
    /// <summary>
    /// Tag of the selected department. The "全部成员" value turns the department filter off in
    /// ApplyFilter.
    /// </summary>
    private string _currentDept = "全部成员";

    public PeopleView()
    {
        InitializeComponent();
        DataContext = this;
        LoadPeople();
        LanNetworkService.Instance.DeviceOnline += OnDeviceOnline;
        LanNetworkService.Instance.DeviceOffline += OnDeviceOffline;
        // Devices collection changes also refresh the members list. They come from the network
        // threads, so the refresh is posted to the UI thread.
        LanNetworkService.Instance.Devices.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyFilter));
        AvatarService.Instance.Downloaded += OnAvatarDownloaded;
        // On each Loaded the handlers are removed and then added again. This restores them after
        // OnUnloaded without doubling the subscriptions made in the constructor. The avatar
        // prefetch is fire-and-forget.
        Loaded += (_, _) =>
        {
            LanNetworkService.Instance.DeviceOnline -= OnDeviceOnline;
            LanNetworkService.Instance.DeviceOnline += OnDeviceOnline;
            LanNetworkService.Instance.DeviceOffline -= OnDeviceOffline;
            LanNetworkService.Instance.DeviceOffline += OnDeviceOffline;
            _ = PrefetchAvatarsAsync();
        };
    }

    void OnAvatarDownloaded()
    {
        // Refresh re-reads the existing rows so bound avatars update. It is posted to the UI
        // thread because the event may be raised elsewhere.
        Dispatcher.BeginInvoke(() => PersonGrid.Items.Refresh());
    }

    async System.Threading.Tasks.Task PrefetchAvatarsAsync()
    {
        await AvatarService.Instance.PrefetchAsync(_all);
        // Runs after the await, back on the UI thread where the Loaded handler started the
        // prefetch.
        PersonGrid.Items.Refresh();
    }

    void OnDeviceOnline(LanDevice device)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Matches by account, ignoring case, or else by exact name. A person with an empty
            // account or name never matches on that field.
            var match = _all.FirstOrDefault(p =>
                (!string.IsNullOrEmpty(p.Account) && p.Account.Equals(device.Account, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(p.Name) && p.Name == device.Name));

            // A known person who is already online is left as is. An unknown device becomes a new
            // entry in "在线设备", whose avatar is the first character of the name (name "Lin" gives
            // "L").
            if (match != null && !match.IsOnline)
            {
                match.IsOnline = true;
                match.Status = "在线";
            }
            else if (match == null)
            {
                // auto add discovered peer into local list
                var np = new PersonItem
                {
                    Avatar = device.Name.Length > 0 ? device.Name.Substring(0,1) : "友",
                    Name = device.Name,
                    Account = device.Account,
                    Department = "在线设备",
                    Role = "成员",
                    Status = "在线",
                    IsOnline = true
                };
                // Added to _all only, not to the stored people, so the next LoadPeople drops it.
                _all.Add(np);
            }

            // Grid and status counts are recomputed, but the sidebar counts are not rebuilt here.
            ApplyFilter();
        });
    }

    void OnDeviceOffline(LanDevice device)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var match = _all.FirstOrDefault(p =>
                (!string.IsNullOrEmpty(p.Account) && p.Account.Equals(device.Account, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(p.Name) && p.Name == device.Name));

            // Only a matched person who is currently online is switched off. Unknown devices are
            // ignored.
            if (match != null && match.IsOnline)
            {
                match.IsOnline = false;
                match.Status = "离线";
            }

            ApplyFilter();
        });
    }

    void LoadPeople()
    {
        // Replaces the working list with the stored people. The sidebar is built before filtering
        // because it resets the selection.
        _all.Clear();
        foreach (var p in AppDataService.Instance.People) _all.Add(p);
        RebuildDeptList();
        ApplyFilter();
    }
    void RebuildDeptList()
    {
        DeptList.Items.Clear();
        var deptList = AppDataService.Instance.Departments.ToList();
        // Puts an all-members entry at the top when the stored departments lack one.
        if (!deptList.Any(d => d.Name == "全部成员")) deptList.Insert(0, new DepartmentItem { Name = "全部成员" });
        // Counts people per department. With two people in A and one in B, the result is A=2 and
        // B=1, a department with nobody shows 0, and all-members shows the total of 3.
        var counts = _all.GroupBy(p => p.Department).ToDictionary(g => g.Key, g => g.Count());
        foreach (var dept in deptList)
        {
            int c = dept.Name == "全部成员" ? _all.Count : counts.GetValueOrDefault(dept.Name, 0);
            DeptList.Items.Add(CreateDeptItem(dept.Name, c));
        }
        // Selecting index 0 raises DeptList_SelectionChanged, which resets _currentDept to the
        // first entry's name and refilters.
        DeptList.SelectedIndex = 0;
    }
    System.Windows.Controls.ListBoxItem CreateDeptItem(string name, int count)
    {
        // Tag carries the plain department name that DeptList_SelectionChanged reads. Content is
        // for display only.
        var item = new System.Windows.Controls.ListBoxItem { Tag = name };
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = name, FontSize = 13 });
        sp.Children.Add(new TextBlock { Text = count.ToString(), FontSize = 11, Foreground=(System.Windows.Media.Brush)FindResource("TextLightBrush"), Margin=new System.Windows.Thickness(6,0,0,0), VerticalAlignment=System.Windows.VerticalAlignment.Center });
        item.Content = sp;
        return item;
    }

    void ApplyFilter()
    {
        // A null SearchBox counts as an empty keyword.
        string keyword = SearchBox?.Text.Trim() ?? "";
        IEnumerable<PersonItem> data = _all;
        // The department filter runs first, then the keyword is checked against name, account or
        // department, ignoring case. For example, keyword "li" keeps a person named "Li Na".
        if (_currentDept != "全部成员") data = data.Where(p => p.Department == _currentDept);
        if (!string.IsNullOrEmpty(keyword))
            data = data.Where(p =>
                p.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                p.Account.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                p.Department.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        // ToList takes a snapshot, so later changes to _all appear only after the next
        // ApplyFilter.
        PersonGrid.ItemsSource = data.ToList();
        // Status figures count the whole list, not the filtered rows.
        int online = _all.Count(p => p.IsOnline);
        int admin = _all.Count(p => p.Role == "管理员");
        StatusText.Text = $"共 {_all.Count} 名成员 · 在线 {online} 人 · 管理员 {admin} 人";
    }

    // open new management window
    void ManageMembers_Click(object sender, RoutedEventArgs e)
    {
        // Admins pass even without the individual permission.
        if (!PermissionService.Current.CanManagePeople && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“录入人员信息（账号）”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new MemberManagementDialog(Window.GetWindow(this));
        if (win.ShowDialog() == true)
        {
            // Reloads from the store only when the dialog returns true.
            LoadPeople();
        }
    }
    void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
    void DeptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeptList.SelectedItem is System.Windows.Controls.ListBoxItem item)
        {
            // Tag is the department name set in CreateDeptItem.
            _currentDept = item.Tag as string;
            ApplyFilter();
        }
    }

    // -- Row operations --
    static PersonItem GetRowItem(object sender)
    {
        // Falls back to a new PersonItem instead of null. Callers reject it when its Name is
        // empty.
        return (sender as FrameworkElement)?.DataContext as PersonItem ?? new PersonItem();
    }
    void Edit_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“人员的增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var item = GetRowItem(sender);
        if (string.IsNullOrEmpty(item.Name)) return;
        // The all-members entry is not a real department, so it is left out of the choices.
        var departments = AppDataService.Instance.Departments.Where(d => d.Name != "全部成员").ToList();
        var win = new PersonDialog(departments, item)
        { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true)
        {
            // On confirm the store is saved and the sidebar rebuilt, since department counts may
            // have changed.
            AppDataService.Instance.SavePeople();
            RebuildDeptList();
            ApplyFilter();
        }
    }
    /// <summary>
    /// Flips the online state locally, with no permission check, and persists it. A later network
    /// event for the same person can set it again.
    /// </summary>
    void Toggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var item = GetRowItem(sender);
        if (string.IsNullOrEmpty(item.Name)) return;
        if (item.IsOnline) { item.IsOnline = false; item.Status = "离线"; }
        else { item.IsOnline = true; item.Status = "在线"; }
        AppDataService.Instance.SavePeople();
        ApplyFilter();
    }
    void Delete_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“人员的增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var item = GetRowItem(sender);
        if (string.IsNullOrEmpty(item.Name)) return;
        if (AppMessageBox.Show(Window.GetWindow(this), $"确定删除成员“{item.Name}”吗？", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removed from both the working list and the store before saving.
        _all.Remove(item);
        AppDataService.Instance.People.Remove(item);
        if (!string.IsNullOrWhiteSpace(item.Account))
        {
            var currentUser = AuthService.Instance.CurrentUser;
            if (currentUser != null && !string.IsNullOrWhiteSpace(currentUser.Account))
                _ = NorvalorApiClient.Instance.DeleteAccountRemote(currentUser.Account, currentUser.Password, item.Account);
        }
        AppDataService.Instance.SavePeople();
        RebuildDeptList();
        ApplyFilter();
    }
    void OnUnloaded(object s, RoutedEventArgs e)
    {
        // Only the online and offline handlers are detached here. Loaded attaches them again.
        LanNetworkService.Instance.DeviceOnline -= OnDeviceOnline;
        LanNetworkService.Instance.DeviceOffline -= OnDeviceOffline;
    }
}
