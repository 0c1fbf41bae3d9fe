/*
 * Lists a project's members and lets admins, or users with member-management rights, add and
 * remove members, change a member's role and set a member's node count. Each action edits
 * CurrentProject.Members or a member in place, then saves the whole project through
 * AppDataService.SaveProject. Add, edit and assign also refresh the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class ProjectDetailMembersView : UserControl
{
    public ProjectItem CurrentProject { get; }

    /// <summary>
    /// Uses the first loaded project, or an empty ProjectItem when no projects exist.
    /// </summary>
    public ProjectDetailMembersView() { InitializeComponent();
        CurrentProject = AppDataService.Instance.Projects.Count > 0 ? AppDataService.Instance.Projects[0] : new ProjectItem();
    }
    /// <summary>
    /// The property is get-only, so the binding in XAML reads it once during InitializeComponent;
    /// the project overload sets it before that call.
    /// </summary>
    public ProjectDetailMembersView(ProjectItem project) { CurrentProject = project; InitializeComponent(); }

    /// <summary>
    /// Admins and holders of member rights pass. Everyone else gets a notice and false, which stops
    /// the calling handler.
    /// </summary>
    private bool CanManageMembers()
    {
        if (PermissionService.IsAdmin || PermissionService.Current.CanManageProjectMembers) return true;
        AppMessageBox.Show(Window.GetWindow(this), "你没有“项目成员管理”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageMembers()) return;
        // The department named "全部成员" is left out of the choices passed to the dialog.
        var depts = AppDataService.Instance.Departments.Where(d => d.Name != "全部成员").ToList();
        var dlg = new PersonDialog(depts, null) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            // Duplicates are detected by name only, so a second person with the same name is
            // refused.
            var existing = CurrentProject.Members.FirstOrDefault(m => m.Name == dlg.Result.Name);
            if (existing != null) { AppMessageBox.Show(Window.GetWindow(this), $"成员“{dlg.Result.Name}”已在项目中。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // A new member starts with a TaskCount of 0.
            CurrentProject.Members.Add(new ProjectMember
            {
                Name = dlg.Result.Name, Role = dlg.Result.Role, Avatar = dlg.Result.Avatar, Department = dlg.Result.Department, TaskCount = 0
            });
            AppDataService.Instance.SaveProject(CurrentProject);
            MembersGrid.Items.Refresh();
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageMembers()) return;
        if (MembersGrid.SelectedItem is not ProjectMember m) return;
        if (AppMessageBox.Show(Window.GetWindow(this), $"确定从项目中移除“{m.Name}”吗？", "移除成员", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removes the selected member object, then saves the project.
        CurrentProject.Members.Remove(m);
        AppDataService.Instance.SaveProject(CurrentProject);
    }

    /// <summary>
    /// Returns an empty ProjectMember when the sender has no bound member, and its empty Name makes
    /// the handlers below return early.
    /// </summary>
    private static ProjectMember GetRowItem(object sender) => (sender as FrameworkElement)?.DataContext as ProjectMember ?? new ProjectMember();

    private void Edit_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CanManageMembers()) return;
        // Rows without a name, including the fallback from GetRowItem, are ignored.
        var m = GetRowItem(sender); if (string.IsNullOrEmpty(m.Name)) return;
        var dlg = new InputDialog("输入新的项目角色：", "编辑成员", m.Role) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            m.Role = dlg.Value; AppDataService.Instance.SaveProject(CurrentProject); MembersGrid.Items.Refresh();
        }
    }

    private void Assign_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CanManageMembers()) return;
        var m = GetRowItem(sender); if (string.IsNullOrEmpty(m.Name)) return;
        var dlg = new InputDialog($"为 {m.Name} 分配小节点数：", "分配小节点", m.TaskCount.ToString()) { Owner = Window.GetWindow(this) };
        // The count changes only if the input parses as an int. For example, "5" sets 5, "-2" sets
        // -2, and "abc" leaves the value unchanged.
        if (dlg.ShowDialog() == true && int.TryParse(dlg.Value, out var n))
        {
            m.TaskCount = n; AppDataService.Instance.SaveProject(CurrentProject); MembersGrid.Items.Refresh();
        }
    }
}
