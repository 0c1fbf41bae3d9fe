/*
 * Dialog that creates a new ProjectTask under a ProjectStage or edits an existing one in place.
 * The constructor loads people and departments from AppDataService and fills the controls either
 * from the existing task or from defaults, with the folder starting at the stage folder.
 * Create_Click checks the name, may rebuild the folder from it, then writes every field into the
 * existing task or a new CreatedTask. In create mode it also makes the folder on disk, through
 * FileShareService in remote mode. The caller reads CreatedTask after DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NORVALOR.Shared.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Win32;

namespace LanCollab.Desktop.Views;

public partial class AddTaskDialog : Window
{
    private readonly ProjectStage _stage;
    private readonly ProjectTask? _existing;
    /// <summary>
    /// Distinct, non-blank names of all people; Department_SelectionChanged filters this list for
    /// the owner box.
    /// </summary>
    private readonly List<string> _allPeople;
    /// <summary>True once the user has chosen a folder through the picker or file dialog.</summary>
    private bool _folderPicked;

    public ProjectTask? CreatedTask { get; private set; }
    /// <summary>true = edit mode (editing existing _existing), false = create new</summary>
    public bool IsEditMode => _existing != null;

    /// <summary>Create mode when existing is null, otherwise edit mode for the existing sub-node task</summary>
    public AddTaskDialog(ProjectStage stage, ProjectTask? existing = null)
    {
        InitializeComponent();
        _stage = stage;
        _existing = existing;
        _allPeople = LanCollab.Desktop.Services.AppDataService.Instance.People.Select(p => p.Name).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

        // The leading empty entry stands for no department and is selected by default in create
        // mode; departments taken from people come first, then department names not already
        // present.
        var depts = new List<string> { "" };
        depts.AddRange(LanCollab.Desktop.Services.AppDataService.Instance.People.Select(p => p.Department ?? "").Where(d => !string.IsNullOrWhiteSpace(d)).Distinct());
        depts.AddRange(LanCollab.Desktop.Services.AppDataService.Instance.Departments.Select(d => d.Name).Where(n => !string.IsNullOrWhiteSpace(n) && !depts.Contains(n)));
        DepartmentCombo.ItemsSource = depts;

        if (_existing != null)
        {
            HeaderText.Text = "编辑小节点";
            SubText.Text = $"编辑 “{_stage.Name}” 下的小节点";

            TaskNameBox.Text = _existing.Title;
            // A stored department missing from the list falls back to the first entry, the empty
            // one.
            DepartmentCombo.SelectedItem = depts.Contains(_existing.Department ?? "")
                ? (_existing.Department ?? "")
                : depts.FirstOrDefault();
            OwnerCombo.Text = _existing.Owner;
            DueDatePicker.SelectedDate = ParseDueDate(_existing.Due);
            // The stored priority is used only if it is one of the three listed values and the
            // combo's ItemsSource is a non-empty IList<object>; otherwise the middle value is
            // chosen, and the next check forces index 1 if nothing got selected.
            PriorityCombo.SelectedItem = (PriorityCombo.ItemsSource as IList<object>)?.Count > 0
                ? (new[] { "低", "中", "高" }.Contains(_existing.Priority) ? _existing.Priority : "中")
                : "中";
            if (PriorityCombo.SelectedItem == null || PriorityCombo.SelectedIndex < 0)
                PriorityCombo.SelectedIndex = 1;
            DescriptionBox.Text = _existing.Description;
            TaskFolderBox.Text = _existing.FolderPath;
            CreateButton.Content = "保存";
            // Edit mode returns before RefreshTaskFolder, so the task's stored folder path is
            // kept.
            return;
        }

        HeaderText.Text = "添加小节点";
        SubText.Text = $"为 “{stage.Name}” 添加子任务，文件将自动绑定到该大节点文件夹下";
        DepartmentCombo.SelectedIndex = 0;
        PriorityCombo.SelectedIndex = 1;

        // With the name still empty, this sets the folder box to the stage folder itself.
        RefreshTaskFolder();
    }

    /// <summary>
    /// Accepts four exact formats under the invariant culture; month-day forms take the current
    /// year, and any other text gives null, so the picker stays empty and saving would write "".
    /// </summary>
    private static DateTime? ParseDueDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var formats = new[] { "yyyy-MM-dd", "MM-dd", "yyyy/MM/dd", "MM/dd" };
        if (DateTime.TryParseExact(s.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return d;
        return null;
    }

    private void Department_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selectedDept = DepartmentCombo.SelectedItem as string;
        // A blank department shows everyone; otherwise a name is kept when the first person with
        // that name belongs to the selected department.
        var people = string.IsNullOrWhiteSpace(selectedDept)
            ? _allPeople
            : _allPeople.Where(p => LanCollab.Desktop.Services.AppDataService.Instance.People.FirstOrDefault(x => x.Name == p)?.Department == selectedDept || (LanCollab.Desktop.Services.AppDataService.Instance.People.FirstOrDefault(x => x.Name == p)?.Department ?? "") == selectedDept).ToList();
        // The owner typed or selected before the list changed is put back only if that person is
        // still in the filtered list.
        var cur = OwnerCombo.Text;
        OwnerCombo.ItemsSource = people;
        if (!string.IsNullOrWhiteSpace(cur) && people.Contains(cur))
            OwnerCombo.Text = cur;
    }

    private void RefreshTaskFolder()
    {
        // Trailing backslashes are dropped before joining; for example, stage folder "D:\P\S1\"
        // and name "Draw" give "D:\P\S1\Draw".
        var parent = (_stage.FolderPath ?? "").TrimEnd('\\');
        var name = (TaskNameBox.Text ?? "").Trim();
        TaskFolderBox.Text = string.IsNullOrWhiteSpace(name) ? parent : parent + "\\" + name;
    }

    private void SelectFolder_Click(object sender, RoutedEventArgs e)
    {
        // In remote mode the folder comes from the project picker rooted at the stage folder;
        // locally a file dialog stands in as a folder chooser.
        if (FileShareService.Instance.IsRemoteMode)
        {
            var picker = new ProjectFolderPickerDialog(_stage.FolderPath ?? "") { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedPath))
            { TaskFolderBox.Text = picker.SelectedPath; _folderPicked = true; }
            return;
        }

        // With CheckFileExists and ValidateNames off, the user can accept the placeholder file
        // name, and the folder containing it is taken.
        var dlg = new OpenFileDialog { Title = "选择任务文件夹", FileName = "选择文件夹", CheckFileExists = false, CheckPathExists = true, ValidateNames = false };
        if (dlg.ShowDialog() == true)
        {
            var dir = System.IO.Path.GetDirectoryName(dlg.FileName);
            if (!string.IsNullOrWhiteSpace(dir)) { TaskFolderBox.Text = dir; _folderPicked = true; }
        }
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = (TaskNameBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name)) { AppMessageBox.Show("请输入小节点名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var parent = (_stage.FolderPath ?? "").TrimEnd('\\');
        // A folder left at the stage folder, or at the folder built from the task's stored name, is
        // rebuilt from the current name, so renaming the task renames its folder; a picked or
        // other path is kept.
        var folder = (TaskFolderBox.Text ?? "").Trim().TrimEnd('\\');
        // For example, an edited task titled "A" whose folder is still parent\A and is renamed "B"
        // gets parent\B; a folder picked in this session is never rebuilt.
        if (!_folderPicked && (string.Equals(folder, parent, StringComparison.OrdinalIgnoreCase)
            || (IsEditMode && string.Equals(folder, parent + "\\" + (_existing!.Title ?? "").Trim(), StringComparison.OrdinalIgnoreCase))))
            RefreshTaskFolder();
        var ownerName = (OwnerCombo.Text ?? "").Trim();
        // Exact name match; a typed name with no matching person leaves the avatar unchanged.
        var owner = LanCollab.Desktop.Services.AppDataService.Instance.People.FirstOrDefault(p => p.Name == ownerName);

        if (IsEditMode && _existing != null)
        {
            // Edit mode: update existing task properties
            _existing.Title = name;
            _existing.Department = DepartmentCombo.SelectedItem as string ?? "";
            _existing.Owner = ownerName;
            _existing.Due = DueDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            _existing.Priority = PriorityCombo.SelectedItem as string ?? "中";
            _existing.Description = (DescriptionBox.Text ?? "").Trim();
            // Saved from the box, after any rebuild above, so the result follows
            // RefreshTaskFolder.
            _existing.FolderPath = TaskFolderBox.Text?.Trim() ?? "";
            if (owner != null) _existing.OwnerAvatar = owner.Avatar;
            // The task is changed in place, so its bindings are told that every property may have
            // changed.
            _existing.NotifyAllChanged();
            CreatedTask = _existing;
        }
        else
        {
            // Create mode: new task
            CreatedTask = new ProjectTask { Title = name };
            CreatedTask.Department = DepartmentCombo.SelectedItem as string ?? "";
            CreatedTask.Owner = ownerName;
            CreatedTask.Due = DueDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            CreatedTask.Priority = PriorityCombo.SelectedItem as string ?? "中";
            CreatedTask.Description = (DescriptionBox.Text ?? "").Trim();
            CreatedTask.FolderPath = TaskFolderBox.Text?.Trim() ?? "";
            CreatedTask.IsCompleted = false;
            if (owner != null) CreatedTask.OwnerAvatar = owner.Avatar;
            try
            {
                // Folders are created only in create mode and only for a non-empty path; in remote
                // mode, a path that cannot be split into scope and relative part creates nothing.
                if (!string.IsNullOrWhiteSpace(CreatedTask.FolderPath))
                {
                    if (FileShareService.Instance.IsRemoteMode)
                    {
                        if (FileShareService.Instance.TrySplitRemotePath(CreatedTask.FolderPath, out var scope, out var rel))
                            FileShareService.Instance.CreateFolderTree(scope, rel);
                    }
                    else
                        System.IO.Directory.CreateDirectory(CreatedTask.FolderPath);
                }
            }
            catch { AppMessageBox.Show("小节点已添加，但目录创建失败，请检查路径权限。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Cancel leaves CreatedTask null, and in edit mode the existing task is left unchanged.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
