/*
 * Collects a project name, period, description, root folder and a list of stages, and returns a
 * filled ProjectItem through CreatedProject. Each stage's FolderPath is derived from the root
 * folder and project name by RefreshPaths, which runs again after every folder pick and stage
 * edit. Create_Click checks permission, the name and the stage count, then commits pending text
 * box edits and recomputes paths. It then fills the project and creates the project, stage and
 * task folders, either on disk or through FileShareService in remote mode. If folder creation
 * throws, a warning is shown but the dialog still closes with DialogResult true.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Win32;
using NORVALOR.Shared.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanCollab.Desktop.Views;

public partial class NewProjectDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Filled only in Create_Click, then handed to the caller through CreatedProject.
    /// </summary>
    private readonly ProjectItem _project;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Bound to the stage cards, and assigned to the project's Stages when the project is created.
    /// </summary>
    public ObservableCollection<ProjectStage> EditableStages { get; } = new();

    public NewProjectDialog()
    {
        InitializeComponent();
        _project = new ProjectItem();
        DataContext = this;
        StageItemsControl.ItemsSource = EditableStages;
        // 默认两个大节点
        EditableStages.Add(new ProjectStage { Name = "新大节点", Accent = "#2F6BFF" });
        EditableStages.Add(new ProjectStage { Name = "新大节点", Accent = "#7C3AED" });
        // Gives the two default stages paths from whatever the name and root boxes hold at
        // start-up.
        RefreshPaths();
    }

    /// <summary>根据项目名 + 根目录，为每个大节点计算绝对路径</summary>
    private void RefreshPaths()
    {
        // Trailing backslashes are dropped so the join below never doubles them: root "D:\Share\"
        // with name "Alpha" and stage "Design" yields "D:\Share\Alpha\Design".
        var root = RootFolderBox.Text.Trim().TrimEnd('\\');
        var projectName = ProjectNameBox.Text.Trim();
        // With a blank project name the stage folders sit directly under the root.
        var projectRoot = string.IsNullOrWhiteSpace(projectName) ? root : root + "\\" + projectName;

        foreach (var stage in EditableStages)
        {
            stage.FolderPath = projectRoot + "\\" + (stage.Name ?? "").Trim();
        }
    }

    /// <summary>
    /// Walks the whole visual tree depth-first and pushes each TextBox's Text into its binding
    /// source. This way a stage name still being edited reaches ProjectStage.Name before paths are
    /// computed or the project is built.
    /// </summary>
    private void CommitTextBoxBindings(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb)
            {
                var be = tb.GetBindingExpression(TextBox.TextProperty);
                be?.UpdateSource();
            }
            CommitTextBoxBindings(child);
        }
    }

    private void SelectFolder_Click(object sender, RoutedEventArgs e)
    {
        // In remote mode a share-aware picker replaces the local file dialog, seeded with the
        // current root text.
        if (FileShareService.Instance.IsRemoteMode)
        {
            var dlg = new ProjectFolderPickerDialog(RootFolderBox.Text.Trim())
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                RootFolderBox.Text = dlg.SelectedPath;
                RefreshPaths();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditableStages)));
            }
            return;
        }

        // 用 OpenFileDialog 的文件夹模式
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择服务器根文件夹",
            FileName = "选择文件夹",
            CheckFileExists = false,
            CheckPathExists = true,
            ValidateNames = false,
        };
        // The file dialog is used as a folder picker. The user opens a folder and accepts the
        // placeholder file name, and CheckFileExists false lets that name through.
        if (dialog.ShowDialog() == true)
        {
            // Strips the placeholder file name, so "D:\Share\选择文件夹" becomes "D:\Share".
            var selectedPath = Path.GetDirectoryName(dialog.FileName);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                RootFolderBox.Text = selectedPath;
                RefreshPaths();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditableStages)));
            }
        }
    }

    private void AddStage_Click(object sender, RoutedEventArgs e)
    {
        var colors = new[] { "#2F6BFF", "#7C3AED", "#10B981", "#F59E0B", "#EF4444", "#0EA5E9" };
        // Accents cycle by the current count: with 7 stages the new one gets index 7 % 6 = 1, the
        // second color.
        var accent = colors[EditableStages.Count % colors.Length];
        var stage = new ProjectStage { Name = "新大节点", Accent = accent };
        EditableStages.Add(stage);
        RefreshPaths();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditableStages)));
    }

    private void RemoveStage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is ProjectStage stage)
        {
            // Confirmation is asked only when the stage still holds tasks; an empty stage is
            // removed at once.
            if (stage.Tasks.Count > 0)
            {
                if (AppMessageBox.Show($"大节点 “{stage.Name}” 下还有 {stage.Tasks.Count} 个小节点，将一并删除。\n确定吗？",
                    "删除大节点", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;
            }
            EditableStages.Remove(stage);
            RefreshPaths();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditableStages)));
        }
    }

    private void StageCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is ProjectStage stage)
        {
            // Commits edits and refreshes paths so StageNodesDialog sees the stage's current name
            // and FolderPath.
            CommitTextBoxBindings(this);
            RefreshPaths();

            var dlg = new StageNodesDialog(stage) { Owner = this };
            dlg.ShowDialog();
            // Raised after the node dialog closes, whatever its result, so the card re-reads
            // edited tasks.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditableStages)));
        }
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Either the path-definition permission or admin rights is enough to create a project.
        if (!PermissionService.Current.CanDefineProjectPaths && !PermissionService.IsAdmin)
        {
            AppMessageBox.Show(this, "你没有\"定义项目文件存放位置\"权限，请联系管理员授权。",
                "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var name = ProjectNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            AppMessageBox.Show("请输入项目名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (EditableStages.Count == 0)
        {
            AppMessageBox.Show("至少添加一个大节点。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Must run before RefreshPaths and before stage names are read, or unfinished edits would
        // be missed.
        CommitTextBoxBindings(this);
        RefreshPaths();

        _project.Name = name;
        _project.TimeRange = ProjectPeriodBox.Text.Trim();
        _project.Period = ProjectPeriodBox.Text.Trim();
        _project.Description = ProjectDescBox.Text.Trim();
        _project.RootFolderPath = RootFolderBox.Text.Trim();
        _project.StageCount = EditableStages.Count;
        _project.Stages = EditableStages;
        // Runs after Stages is assigned, so the stats reflect the final stage list.
        _project.RecalculateStats();

        try
        {
            var root = _project.RootFolderPath;
            if (!string.IsNullOrWhiteSpace(root))
            {
                // Builds the project folder the same way RefreshPaths does, so stage folders land
                // inside it.
                var projectDir = root.TrimEnd('\\') + "\\" + name;
                if (FileShareService.Instance.IsRemoteMode)
                    CreateRemoteFolder(projectDir);
                else
                    Directory.CreateDirectory(projectDir);

                // Parents are created before children. Task paths are taken as stored on each task
                // and are not recomputed here.
                foreach (var stage in _project.Stages)
                {
                    if (!string.IsNullOrWhiteSpace(stage.FolderPath))
                    {
                        if (FileShareService.Instance.IsRemoteMode)
                            CreateRemoteFolder(stage.FolderPath);
                        else
                            Directory.CreateDirectory(stage.FolderPath);
                    }
                    foreach (var task in stage.Tasks)
                    {
                        if (!string.IsNullOrWhiteSpace(task.FolderPath))
                        {
                            if (FileShareService.Instance.IsRemoteMode)
                                CreateRemoteFolder(task.FolderPath);
                            else
                                Directory.CreateDirectory(task.FolderPath);
                        }
                    }
                }
            }
        }
        catch
        {
            // Any exception during folder creation ends up here; folders made before the failure
            // stay, and the project is still returned.
            AppMessageBox.Show("项目已保存，但目录创建失败，请检查路径权限。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // CreatedProject is set before DialogResult so the caller can read it once ShowDialog
        // returns true.
        CreatedProject = _project;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Splits the absolute path into a disk root and a relative path, then asks the share service
    /// to create the whole tree.
    /// </summary>
    private void CreateRemoteFolder(string absolutePath)
    {
        // Paths that cannot be split into a disk root and a relative path are skipped without notice.
        if (FileShareService.Instance.TrySplitRemotePath(absolutePath, out var diskRoot, out var relativePath))
            FileShareService.Instance.CreateFolderTree(diskRoot, relativePath);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // CreatedProject stays at its null! default on cancel, so callers should read it only
        // after a true result.
        DialogResult = false;
        Close();
    }

    public ProjectItem CreatedProject { get; private set; } = null!;
}
