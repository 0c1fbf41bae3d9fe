/*
 * Shows a roster of people grouped by department with checkboxes and returns the checked accounts
 * when OK is pressed. LoadData builds one MemberRow per distinct account, indexes the rows by
 * account and by department, then builds the department list with a synthetic "全部成员" row at the
 * top. All views share the same MemberRow objects, so ticking a person in one department also
 * shows them as ticked under "全部成员". The rows raise no change notifications, so after every bulk
 * toggle the code recomputes department counts and rebinds the lists to repaint them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class PersonPickerDialog : DialogWindowBase
{
    /// <summary>已确认选中的成员工号（关闭弹窗前填充）。</summary>
    public ObservableCollection<string> SelectedAccounts { get; } = new();

    public string DisplayName { get; set; } = "";

    public string DisplayAccount { get; set; } = "";

    private readonly List<MemberRow> _allMembers = new();
    private readonly ObservableCollection<DepartmentRow> _departments = new();
    /// <summary>
    /// Account keys compare case-insensitively, so "Abc" and "abc" count as one person; the first
    /// roster entry for that account wins.
    /// </summary>
    private readonly Dictionary<string, MemberRow> _byAccount = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by trimmed department name, with blank departments collected under "未分组". Each list
    /// holds the same row instances as _allMembers.
    /// </summary>
    private readonly Dictionary<string, List<MemberRow>> _byDept = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>预先选中的工号。</summary>
    public PersonPickerDialog(IEnumerable<string>? preselectedAccounts = null)
    {
        InitializeComponent();
        // Accounts preselected here that have no matching row are dropped and will not appear in
        // SelectedAccounts after OK.
        var preselected = new HashSet<string>(preselectedAccounts ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        LoadData(preselected);
        UpdateSummary();
    }

    private void LoadData(HashSet<string> preselected)
    {
        var svc = AppDataService.Instance;

        // 构建成员数据
        foreach (var p in svc.People)
        {
            // Blank accounts and repeats are skipped, so every account maps to exactly one row.
            var acc = p.Account;
            if (string.IsNullOrWhiteSpace(acc) || _byAccount.ContainsKey(acc))
            {
                continue;
            }

            // Display falls back in steps, e.g. Name "张三" with Department "研发" gives "张三（研发）", a
            // blank department gives just "张三", and a blank name gives the account itself.
            var row = new MemberRow
            {
                Account = acc,
                Display = string.IsNullOrWhiteSpace(p.Name)
                    ? acc
                    : string.IsNullOrWhiteSpace(p.Department)
                        ? p.Name
                        : $"{p.Name}（{p.Department}）",
                IsSelected = preselected.Contains(acc)
            };
            _allMembers.Add(row);
            _byAccount[acc] = row;

            var dept = string.IsNullOrWhiteSpace(p.Department) ? "未分组" : p.Department.Trim();
            if (!_byDept.TryGetValue(dept, out var list))
            {
                list = new List<MemberRow>();
                _byDept[dept] = list;
            }
            list.Add(row);
        }

        // 当前登录账号可能不在花名册，补进去让它出现在"某个部门/全部成员"里
        var displayAccount = DisplayAccount;
        // Adds a row for DisplayAccount when it is non-blank and not already on the roster. The
        // row is filed under "未分组" so it still has a department to appear in.
        if (!string.IsNullOrWhiteSpace(displayAccount) && !_byAccount.ContainsKey(displayAccount))
        {
            var row = new MemberRow
            {
                Account = displayAccount,
                Display = string.IsNullOrWhiteSpace(DisplayName) ? displayAccount : DisplayName,
                IsSelected = preselected.Contains(displayAccount)
            };
            _allMembers.Add(row);
            _byAccount[displayAccount] = row;
            const string ungroupedKey = "未分组";
            if (!_byDept.TryGetValue(ungroupedKey, out var list))
            {
                list = new List<MemberRow>();
                _byDept[ungroupedKey] = list;
            }
            list.Add(row);
        }

        // 构建部门列表
        var depts = svc.Departments
            .Where(d => !string.Equals(d.Name, "全部成员", StringComparison.OrdinalIgnoreCase))
            .Select(d => new DepartmentRow { Id = d.Id, Name = d.Name, SortOrder = d.SortOrder })
            .ToList();

        // 添加花名册中存在但部门表没有的部门名
        foreach (var key in _byDept.Keys)
        {
            // "全部成员" is reserved for the synthetic row inserted below, so a roster department with
            // that name gets no entry of its own.
            if (string.Equals(key, "全部成员", StringComparison.OrdinalIgnoreCase)) continue;
            if (!depts.Any(d => string.Equals(d.Name, key, StringComparison.OrdinalIgnoreCase)))
            {
                // Roster departments missing from the department table get SortOrder int.MaxValue,
                // so they sort after the listed ones and alphabetically among themselves.
                depts.Add(new DepartmentRow { Id = "", Name = key, SortOrder = int.MaxValue });
            }
        }

        // 在最顶部插入「全部成员」
        depts.Insert(0, new DepartmentRow
        {
            Id = "__ALL__",
            Name = "全部成员",
            SortOrder = -1,
            IsAllMembers = true
        });

        // 按 SortOrder 再按 Name 排序
        depts = depts.OrderBy(d => d.SortOrder).ThenBy(d => d.Name, StringComparer.CurrentCulture).ToList();

        // 计算总数/在册数
        foreach (var d in depts)
        {
            // The all-members row never shows a ticked box (IsAllOn false); its counts cover every
            // row. A listed department with no members keeps Total 0 and stays unticked.
            if (d.IsAllMembers)
            {
                d.Total = _allMembers.Count;
                d.Selected = _allMembers.Count(m => m.IsSelected);
                d.IsAllOn = false;
            }
            else
            {
                if (_byDept.TryGetValue(d.Name, out var grp))
                {
                    d.Total = grp.Count;
                    d.Selected = grp.Count(m => m.IsSelected);
                    // 只有 Total>0 且 Selected==Total 才全选
                    d.IsAllOn = d.Total > 0 && d.Selected == d.Total;
                }
            }
        }

        _departments.Clear();
        foreach (var d in depts)
            _departments.Add(d);

        // Selecting index 0 picks the first row after sorting. That is "全部成员" whenever every other
        // SortOrder is at least zero.
        DepartmentList.ItemsSource = _departments;
        if (_departments.Count > 0)
            DepartmentList.SelectedIndex = 0;

        UpdateDeptCounts();
        RefreshMembers();
    }

    private void RefreshMembers()
    {
        // With nothing selected, the member list is cleared and the empty hint is shown.
        var dept = (DepartmentList.SelectedItem as DepartmentRow)?.Name;
        if (dept == null)
        {
            MemberList.ItemsSource = null;
            EmptyHint.Visibility = Visibility.Visible;
            return;
        }

        // The all-members row uses the whole list. A department with no group, such as a listed
        // one with no people, shows an empty list and the hint.
        var members = (DepartmentList.SelectedItem as DepartmentRow)?.IsAllMembers == true
            ? _allMembers
            : _byDept.TryGetValue(dept, out var grp) ? grp : new List<MemberRow>();
        MemberList.ItemsSource = members;
        EmptyHint.Visibility = members.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebinding is what repaints the counts, because DepartmentRow has no change notification. The
    /// rebind can drop the selection, so index 0 is chosen again.
    /// </summary>
    private void UpdateDeptCounts()
    {
        // 强制 DataGrid/ItemsControl 刷新计数
        DepartmentList.ItemsSource = null;
        DepartmentList.ItemsSource = _departments;
        // 如果当前选中项被清空，补默认选中
        if (_departments.Count > 0 && DepartmentList.SelectedIndex < 0)
            DepartmentList.SelectedIndex = 0;
        RefreshMembers();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var selectedCount = _allMembers.Count(m => m.IsSelected);
        SummaryText.Text = $"已选 {selectedCount} 人 / 共 {_allMembers.Count} 人";
        // The preview shows at most 60 names joined by "、". For example, 75 selected people show
        // the first 60 names followed by " …".
        var previewNames = _allMembers.Where(m => m.IsSelected).Select(m => m.Display).Take(60).ToList();
        SelectedPreview.Text = previewNames.Count == 0
            ? "（暂无选中人员）"
            : string.Join("、", previewNames) + (selectedCount > previewNames.Count ? " …" : "");
    }

    private void DepartmentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshMembers();
    }

    private void DeptCheck_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.DataContext is not DepartmentRow d)
        {
            return;
        }

        // Only departments with a non-empty group can be bulk-toggled; other rows ignore the
        // click.
        if (!_byDept.TryGetValue(d.Name, out var grp) || grp.Count == 0)
        {
            return;
        }

        var on = cb.IsChecked == true;
        foreach (var m in grp)
            m.IsSelected = on;

        // 强制 MemberList 立即刷新（数据源是同一个 List<MemberRow>，需重新赋值触发 UI 更新）
        MemberList.ItemsSource = null;
        // The clicked department's members are shown, and reselecting d below keeps the department
        // list pointing at the same department.
        MemberList.ItemsSource = grp;

        RecalcDeptMeta();
        DepartmentList.ItemsSource = null;
        DepartmentList.ItemsSource = _departments;
        DepartmentList.SelectedItem = d;
        UpdateSummary();
    }

    /// <summary>重新计算每个部门的 Total / Selected / IsAllOn。</summary>
    private void RecalcDeptMeta()
    {
        foreach (var d in _departments)
        {
            // These counts mirror the ones computed in LoadData and must stay in step with them.
            if (d.IsAllMembers)
            {
                d.Total = _allMembers.Count;
                d.Selected = _allMembers.Count(m => m.IsSelected);
                d.IsAllOn = false;
            }
            else if (_byDept.TryGetValue(d.Name, out var grp))
            {
                d.Total = grp.Count;
                d.Selected = grp.Count(m => m.IsSelected);
                // 只有 Total > 0 且全选才显示"全选"
                d.IsAllOn = d.Total > 0 && d.Selected == d.Total;
            }
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var m in _allMembers) m.IsSelected = true;
        RefreshAfterToggle();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var m in _allMembers) m.IsSelected = false;
        RefreshAfterToggle();
    }

    private void RefreshAfterToggle()
    {
        var selectedRow = DepartmentList.SelectedItem;
        var dept = (selectedRow as DepartmentRow)?.Name;
        // A group is found only for a real department. With "全部成员" selected, no group is
        // reassigned here, and the member list is refreshed through reselecting the row below.
        if (dept != null && _byDept.TryGetValue(dept, out var grp))
        {
            MemberList.ItemsSource = null;
            MemberList.ItemsSource = grp;
        }
        RecalcDeptMeta();
        DepartmentList.ItemsSource = null;
        DepartmentList.ItemsSource = _departments;
        // The selected row object is restored after the rebind, so the user stays on the same
        // department.
        DepartmentList.SelectedItem = selectedRow;
        UpdateSummary();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedAccounts.Clear();
        // Accounts are returned in _allMembers order, which is roster order with the
        // DisplayAccount row last.
        foreach (var m in _allMembers.Where(x => x.IsSelected))
            SelectedAccounts.Add(m.Account);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private class MemberRow
    {
        public bool IsSelected { get; set; }
        public string Account { get; set; } = "";
        public string Display { get; set; } = "";
    }

    private class DepartmentRow
    {
        public int SortOrder { get; set; }
        public int Total { get; set; }
        public int Selected { get; set; }
        public bool IsAllMembers { get; set; }
        public bool IsAllOn { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
