/*
 * Adds a department, or renames one in AppDataService, and rejects blank, reserved and duplicate
 * names. It closes with DialogResult true once saved, and Department then holds the added or
 * edited item.
 */
using System.Windows;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class DepartmentDialog : DialogWindowBase
{
    private readonly DepartmentItem? _editDept;

    public string WindowTitle => _editDept != null ? "编辑部门" : "添加部门";

    public DepartmentDialog(Window owner, DepartmentItem? editDept = null)
    {
        Owner = owner;
        _editDept = editDept;

        InitializeComponent();
        DataContext = this;

        if (_editDept != null) DeptNameBox.Text = _editDept.Name;
        Loaded += (_, _) => DeptNameBox.Focus();
    }

    public DepartmentItem? Department { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = DeptNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            AppMessageBox.Show("请输入部门名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 重名校验（"全部成员" 是成员列表的标签，不能作为部门名）
        var app = AppDataService.Instance;
        var dup = app.Departments.FirstOrDefault(d => d.Name == name);
        // The name compare is exact and case-sensitive. Finding the edited department itself is
        // allowed, so saving an unchanged name passes.
        if ((dup != null && dup != _editDept) || name == "全部成员")
        {
            AppMessageBox.Show("该部门已存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_editDept != null)
        {
            // 成员按部门名称归属：改名时同步改成员的部门
            var oldName = _editDept.Name;
            // The edited item is changed in place, so the caller's instance and the list entry
            // both carry the new name.
            _editDept.Name = name;
            if (oldName != name)
            {
                foreach (var p in app.People.Where(p => p.Department == oldName)) p.Department = name;
                app.SavePeople();
            }
            app.SaveDepartments();
            Department = _editDept;
        }
        else
        {
            // SortOrder equals the count before adding, which places the new department last: with
            // three departments it gets 3.
            Department = new DepartmentItem { Name = name, SortOrder = app.Departments.Count };
            app.Departments.Add(Department);
            app.SaveDepartments();
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
