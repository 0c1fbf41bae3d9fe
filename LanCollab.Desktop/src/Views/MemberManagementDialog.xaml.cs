/*
 * Drives a modal window that edits the shared department, member and position lists held by
 * AppDataService. LoadData copies the people into a local collection and builds the department
 * list. Selecting a department sets _currentDept and refilters the member grid, while positions
 * sit in their own grid. Each add, edit or delete handler checks PermissionService first, then
 * opens a sub-dialog or a confirmation, updates the in-memory lists, saves through AppDataService
 * and refreshes the affected view. Each successful change sets _hasChanges, which becomes the
 * dialog result when Close_Click closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NORVALOR.Shared.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views
{
    public partial class MemberManagementDialog : DialogWindowBase
    {
        /// <summary>
        /// Local copy of AppDataService.Instance.People made in LoadData. The add and delete
        /// handlers update both this and the shared list so counts and filters match what gets
        /// saved.
        /// </summary>
        private readonly ObservableCollection<PersonItem> _allPeople = new();
        /// <summary>
        /// Department whose members the grid shows; null means no filter, so ApplyFilter lists
        /// everyone.
        /// </summary>
        private DepartmentItem? _currentDept;
        /// <summary>
        /// Set by every successful edit and handed back as DialogResult on close.
        /// </summary>
        private bool _hasChanges;

        public MemberManagementDialog(Window owner)
        {
            Owner = owner;
            InitializeComponent();
            // 普通用户需要管理员授予“新建部门”权限才能显示入口
            AddDeptBtn.Visibility = (PermissionService.IsAdmin || PermissionService.Current.CanCreateDepartments) ? Visibility.Visible : Visibility.Collapsed;
            // Loading here fills both grids before the window is first shown.
            LoadData();
        }

        private void LoadData()
        {
            _allPeople.Clear();
            foreach (var p in AppDataService.Instance.People)
            {
                _allPeople.Add(p);
            }
            RebuildDeptList();
            LoadPositions();
        }

        private void RebuildDeptList()
        {
            // Rows are rebuilt from scratch, so after any department change every row's Tag and
            // click handlers refer to the current DepartmentItem objects.
            DeptList.Items.Clear();
            // The department named 全部成员 is left out of this list. The rest sort by SortOrder, with
            // ties broken by Name.
            var depts = AppDataService.Instance.Departments
                .Where(d => d.Name != "全部成员")
                .OrderBy(d => d.SortOrder)
                .ThenBy(d => d.Name);
            foreach (var dept in depts)
            {
                DeptList.Items.Add(CreateDeptItem(dept));
            }
            // Clearing the items drops the selection, so setting index 0 raises a fresh selection
            // change for the first row. With no departments nothing is selected and _currentDept
            // keeps its previous value.
            if (DeptList.Items.Count > 0)
                DeptList.SelectedIndex = 0;
        }

        private ListBoxItem CreateDeptItem(DepartmentItem dept)
        {
            // Tag carries the DepartmentItem so the selection handler can recover it from the row.
            var item = new ListBoxItem { Tag = dept };
            var grid = new Grid();
            // The star column takes the free width for the name; the two Auto columns size to the
            // edit and delete links.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // 编辑/删除操作区（hover 显示）
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = dept.Name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextBrush")
            };
            Grid.SetColumn(nameBlock, 0);
            grid.Children.Add(nameBlock);

            // 编辑“文字按钮”
            var editText = new TextBlock
            {
                Text = "编辑",
                FontSize = 11,
                Foreground = (Brush)FindResource("AccentBrush"),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0),
                Visibility = Visibility.Collapsed
            };
            // The lambda captures this row's dept, so the link acts on its own department
            // whichever row is selected.
            editText.MouseLeftButtonUp += (_, _) => EditDept(dept);
            Grid.SetColumn(editText, 1);
            grid.Children.Add(editText);

            // 删除“文字按钮”— 危险操作
            var delText = new TextBlock
            {
                Text = "删除",
                FontSize = 11,
                Foreground = (Brush)FindResource("DangerBrush"),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Visibility = Visibility.Collapsed
            };
            delText.MouseLeftButtonUp += (_, _) => DeleteDept(dept);
            Grid.SetColumn(delText, 2);
            grid.Children.Add(delText);

            item.Content = grid;
            // Both links start collapsed and appear only while the pointer is over the row.
            item.MouseEnter += (_, _) => { editText.Visibility = Visibility.Visible; delText.Visibility = Visibility.Visible; };
            item.MouseLeave += (_, _) => { editText.Visibility = Visibility.Collapsed; delText.Visibility = Visibility.Collapsed; };
            return item;
        }

        private void DeptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one left after the list is cleared, or a row without a
            // DepartmentItem Tag, is ignored.
            if (DeptList.SelectedItem is ListBoxItem item && item.Tag is DepartmentItem dept)
            {
                _currentDept = dept;
                MemberTitle.Text = dept.Name == "全部成员" ? "成员" : dept.Name + " 成员";
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            // Members are matched to the department by its name string, not by object.
            IEnumerable<PersonItem> filtered = _allPeople;
            if (_currentDept != null)
                filtered = filtered.Where(p => p.Department == _currentDept.Name);
            // A new list is assigned on every call so the grid rebinds and reflects the current
            // filter and any edits.
            var list = filtered.ToList();
            MemberGrid.ItemsSource = list;
        }

        // 部门操作
        private void AddDept_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here even though the constructor hides the button from users without
            // this permission.
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“新建部门”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new DepartmentDialog(this, null);
            if (dialog.ShowDialog() == true)
            {
                RebuildDeptList();
                _hasChanges = true;
            }
        }

        private void EditDept(DepartmentItem dept)
        {
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“新建部门”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new DepartmentDialog(this, dept);
            if (dialog.ShowDialog() == true)
            {
                // Reference comparison: if the edited department is the one on show, _currentDept
                // moves to the dialog's Department object before the list is rebuilt.
                if (_currentDept == dept)
                    _currentDept = dialog.Department;
                RebuildDeptList();
                ApplyFilter();
                _hasChanges = true;
            }
        }

        private void DeleteDept(DepartmentItem dept)
        {
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“新建部门”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Counted by name only to pick the warning text. For example, 3 matching members give
            // the longer message stating that 3 people will become unassigned.
            int memberCount = _allPeople.Count(p => p.Department == dept.Name);
            string msg = memberCount > 0
                ? $"部门“{dept.Name}”还有 {memberCount} 名成员，删除后这些成员将变为未分配部门。确定删除吗？"
                : $"确定删除部门“{dept.Name}”吗？";
            if (AppMessageBox.Show(this, msg, "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // 解除该部门成员的归属
            foreach (var person in _allPeople.Where(p => p.Department == dept.Name).ToList())
                person.Department = "未分配";

            // Both lists are saved because the loop above moved this department's members to 未分配.
            AppDataService.Instance.Departments.Remove(dept);
            AppDataService.Instance.SaveDepartments();
            AppDataService.Instance.SavePeople();
            RebuildDeptList();
            ApplyFilter();
            _hasChanges = true;
        }

        // 人员操作
        private void AddMember_Click(object sender, RoutedEventArgs e)
        {
            // 录入（账号）需要“人员增删改查”权限
            if (!PermissionService.Current.CanManagePeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“录入人员信息（账号）”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var depts = AppDataService.Instance.Departments
                .Where(d => d.Name != "全部成员").ToList();
            // Captured before the dialog opens so the Loaded handler preselects the department
            // that was on show when Add was pressed.
            var preselectDept = _currentDept;
            var dlg = new PersonDialog(depts, null) { Owner = this };

            if (preselectDept != null)
            {
                // Preselection waits for Loaded so DeptBox already holds its items. The match is
                // by name, and if none matches, the dialog keeps its own default.
                dlg.Loaded += (_, _) =>
                {
                    var target = dlg.DeptBox.Items.Cast<DepartmentItem>().FirstOrDefault(d =>
                        d.Name == preselectDept.Name);
                    if (target != null)
                        dlg.DeptBox.SelectedItem = target;
                };
            }

            if (dlg.ShowDialog() == true)
            {
                // Added to both the local copy and the shared list, so the new member appears in
                // the grid and is saved.
                _allPeople.Add(dlg.Result);
                AppDataService.Instance.People.Add(dlg.Result);
                AppDataService.Instance.SavePeople();
                ApplyFilter();
                _hasChanges = true;
            }
        }

        /// <summary>
        /// Row links inherit the row's PersonItem as DataContext. Any other sender yields null,
        /// which callers treat as nothing to do.
        /// </summary>
        private static PersonItem? GetRowItem(object sender)
            => (sender as FrameworkElement)?.DataContext as PersonItem;

        private void EditMember_Click(object sender, MouseButtonEventArgs e)
        {
            // Editing and deleting check CanEditPeople, while adding checks CanManagePeople.
            if (!PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“人员的增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var person = GetRowItem(sender);
            if (person == null)
            {
                return;
            }
            var depts = AppDataService.Instance.Departments.Where(d => d.Name != "全部成员").ToList();
            var dlg = new PersonDialog(depts, person) { Owner = this };
            // Only saving and refiltering happen here. The object passed to the dialog is the one
            // held in both lists, so any change the dialog makes to it in place is what gets
            // saved.
            if (dlg.ShowDialog() == true){ AppDataService.Instance.SavePeople(); ApplyFilter(); _hasChanges = true; }
        }

        private void DeleteMember_Click(object sender, MouseButtonEventArgs e)
        {
            if (!PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“人员的增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var person = GetRowItem(sender);
            if (person == null) return;
            if (AppMessageBox.Show(this, $"确定删除成员“{person.Name}”吗？", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Removed from both lists before saving so the grid and the stored data drop the
            // member together.
            _allPeople.Remove(person);
            AppDataService.Instance.People.Remove(person);
            // 成员带有账号时，以当前登录账号的身份同步删除服务端账号
            if (!string.IsNullOrWhiteSpace(person.Account))
            {
                // The remote delete runs only when both the member and the signed-in user have a
                // non-blank account. Otherwise only the local record is removed.
                var currentUser = AuthService.Instance.CurrentUser;
                if (currentUser != null && !string.IsNullOrWhiteSpace(currentUser.Account))
                    NorvalorApiClient.Instance.DeleteAccountRemote(currentUser.Account, currentUser.Password, person.Account);
            }
            AppDataService.Instance.SavePeople();
            ApplyFilter();
            _hasChanges = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Returns whether anything changed, so the caller can tell if it needs to reload.
            DialogResult = _hasChanges;
            Close();
        }

        // 职位操作
        private void LoadPositions()
        {
            // Sorted by SortOrder, then Name, into a new list so the grid rebinds on every
            // refresh.
            PosGrid.ItemsSource = AppDataService.Instance.Positions.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList();
        }

        private void AddPos_Click(object sender, RoutedEventArgs e)
        {
            // Managing positions needs CanCreateDepartments or CanEditPeople, or admin rights.
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有管理职位的权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new PositionDialog(this, null);
            if (dialog.ShowDialog() == true)
            {
                LoadPositions();
                _hasChanges = true;
            }
        }

        private static PositionItem? GetPosRow(object sender)
            => (sender as FrameworkElement)?.DataContext as PositionItem;

        private void EditPos_Click(object sender, MouseButtonEventArgs e)
        {
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有管理职位的权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var pos = GetPosRow(sender);
            if (pos == null) return;
            var dialog = new PositionDialog(this, pos);
            if (dialog.ShowDialog() == true)
            {
                LoadPositions();
                _hasChanges = true;
            }
        }

        private void DeletePos_Click(object sender, MouseButtonEventArgs e)
        {
            if (!PermissionService.Current.CanCreateDepartments && !PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有管理职位的权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var pos = GetPosRow(sender);
            if (pos == null) return;
            int usedCount = _allPeople.Count(p => p.Role == pos.Name);
            // A position still held by members also needs CanEditPeople or admin, since deleting
            // it clears their roles. For example, a user with only CanCreateDepartments can delete
            // an unused position but is stopped when 2 members hold it.
            if (usedCount > 0 && !PermissionService.Current.CanEditPeople && !PermissionService.IsAdmin)
            { AppMessageBox.Show(this, "你没有“人员的增删查改”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            string msg = usedCount > 0
                ? $"职位“{pos.Name}”正在被 {usedCount} 名成员使用，删除后这些成员的职位将置空。确定删除吗？"
                : $"确定删除职位“{pos.Name}”吗？";
            if (AppMessageBox.Show(this, msg, "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Roles are matched by position name and cleared to an empty string before the
            // position is removed and both lists are saved.
            foreach (var person in _allPeople.Where(p => p.Role == pos.Name).ToList())
                person.Role = "";
            AppDataService.Instance.Positions.Remove(pos);
            AppDataService.Instance.SavePositions();
            AppDataService.Instance.SavePeople();
            LoadPositions();
            // Refreshes the member grid so the cleared roles show at once.
            ApplyFilter();
            _hasChanges = true;
        }

    }
}
