/*
 * Shows the shared project list as cards and, once a card is picked or a project is created, swaps
 * to a detail pane whose content host holds a members, files or progress subview for the current
 * project. The cards bind straight to the collection held by AppDataService, so adding to or
 * removing from it updates the list. CurrentProject is the selection state that every handler
 * reads or replaces. Create, edit and delete each check PermissionService (admin or the specific
 * right), then persist through AppDataService before changing the collection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>项目管理主视图：包含项目列表和项目详情（任务/文件/成员）</summary>
public partial class ProjectView : UserControl, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public ProjectView()
    {
        InitializeComponent();
        // Binding to the control itself lets the XAML resolve Projects and CurrentProject
        // directly.
        DataContext = this;
        // 非管理员需要“新建项目”权限
        NewProjectBtn.Visibility = (PermissionService.IsAdmin || PermissionService.Current.CanCreateProjects)
            ? Visibility.Visible : Visibility.Collapsed;
        // Runs once here so the detail host already holds a progress view of the initial project
        // before any card is clicked.
        ShowTab("Board");
    }

    public ObservableCollection<ProjectItem> Projects => AppDataService.Instance.Projects;

    /// <summary>
    /// Falls back to an empty ProjectItem when there are no projects, so bindings and subviews
    /// never receive null.
    /// </summary>
    private ProjectItem _currentProject = AppDataService.Instance.Projects.Count > 0
        ? AppDataService.Instance.Projects[0]
        : new ProjectItem();

    public ProjectItem CurrentProject
    {
        get { return _currentProject; }
        // Raising the notification does not rebuild the hosted subview, because each subview takes
        // the project in its constructor; callers follow up with ShowTab.
        set { _currentProject = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentProject))); }
    }

    private void ProjectCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.DataContext is ProjectItem project)
        {
            CurrentProject = project;
            ShowTab("Board");
            ProjectListPanel.Visibility = Visibility.Collapsed;
            ProjectDetailPanel.Visibility = Visibility.Visible;
        }
    }

    private void BackToList_Click(object sender, RoutedEventArgs e)
    {
        ProjectDetailPanel.Visibility = Visibility.Collapsed;
        ProjectListPanel.Visibility = Visibility.Visible;
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tab)
        {
            ShowTab(tab);
        }
    }

    private void ShowTab(string tab)
    {
        // A new subview is built on every call; "Board" and any unrecognised tag fall through to
        // the progress view.
        DetailContentHost.Content = tab switch
        {
            "Members" => new ProjectDetailMembersView(CurrentProject),
            "Files"   => new ProjectDetailFilesView(CurrentProject),
            _         => new ProjectDetailProgressView(CurrentProject),
        };
    }

    private void OpenRootFolder_Click(object sender, RoutedEventArgs e)
    {
        var root = FileShareService.Instance.SharedRoot;
        try
        {
            FileShareService.Instance.EnsureRoot();
            // UseShellExecute = true lets the shell open the folder path with its default handler,
            // which a plain process start of a directory cannot do.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            AppMessageBox.Show(Window.GetWindow(this), "打开失败：" + ex.Message, "打开目录", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EditProject_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Current.CanDefineProjectPaths && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“定义项目文件存放位置”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The project comes from the button's Tag; anything else makes the click do nothing.
        if (sender is not Button btn || btn.Tag is not ProjectItem project) return;
        var dlg = new EditProjectDialog(project) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            AppDataService.Instance.SaveProject(project);
            // 刷新列表：通知属性变更
            var idx = Projects.IndexOf(project);
            // Removing and reinserting at the same index raises collection-change notifications,
            // so the edited card re-renders in its original position.
            if (idx >= 0) { Projects.RemoveAt(idx); Projects.Insert(idx, project); }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
        }
    }

    private void DeleteProjectCard_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Current.CanDeleteProjects && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“删除项目及子节点”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (sender is not Button btn || btn.Tag is not ProjectItem project) return;
        if (AppMessageBox.Show(Window.GetWindow(this), $"确定删除项目“{project.Name}”吗？项目下所有阶段、任务、文件记录将被删除。",
            "删除项目", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Storage is deleted before the in-memory list is changed.
        AppDataService.Instance.DeleteProject(project);
        Projects.Remove(project);
        // If the open project was deleted, select the first remaining one (or an empty
        // placeholder) and return to the list, so the detail pane never shows a removed project.
        if (CurrentProject == project)
        {
            CurrentProject = Projects.Count > 0 ? Projects[0] : new ProjectItem();
            BackToList_Click(sender, e);
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
    }

    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        if (!PermissionService.Current.CanCreateProjects && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(Window.GetWindow(this), "你没有“新建项目”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new NewProjectDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            var newProject = dlg.CreatedProject;
            // A confirmed dialog that produced no project is ignored.
            if (newProject == null) return;
            // The project is added to the shared collection so its card appears, saved, and then
            // opened in the detail pane the same way a card click would open it.
            AppDataService.Instance.Projects.Add(newProject);
            AppDataService.Instance.SaveProject(newProject);
            CurrentProject = newProject;
            ShowTab("Board");
            ProjectListPanel.Visibility = Visibility.Collapsed;
            ProjectDetailPanel.Visibility = Visibility.Visible;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
        }
    }
}
