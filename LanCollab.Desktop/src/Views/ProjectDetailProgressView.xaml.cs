/*
 * Shows one project's stages and tasks in a tree and swaps a right-hand detail area between four
 * panes: empty, task, stage and project overview. Tree selection sets SelectedTask or
 * SelectedStage, and each handler reads those two properties. Raising PropertyChanged on them
 * refreshes the bindings, because the control is its own DataContext. Tasks can have a file
 * uploaded into their folder, locally or through the host in remote mode. A task can be completed
 * only once it has an attachment. After each change the project's stats are recalculated and the
 * project is saved through AppDataService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using Microsoft.Win32;
using NORVALOR.Shared.Controls;
namespace LanCollab.Desktop.Views
{
    public partial class ProjectDetailProgressView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public ProjectDetailProgressView()
        {
            InitializeComponent();
            // XAML bindings resolve against this instance, so SelectedTask, SelectedStage,
            // CurrentProject and OverviewMembers are the binding roots.
            DataContext = this;
            // The CurrentProject initializer has already run here, so the tree starts on the first
            // stored project, or on a new empty ProjectItem when none exist.
            StageTree.ItemsSource = CurrentProject.Stages;
        }

        /// <summary>打开某个具体项目时调用。</summary>
        public ProjectDetailProgressView(LanCollab.Desktop.Models.ProjectItem project) : this()
        {
            // The chained constructor bound the tree to the default project's stages.
            // CurrentProject's setter raises no change notification, so ItemsSource has to be
            // reassigned to show this project.
            CurrentProject = project;
            CurrentProject.RecalculateStats();
            StageTree.ItemsSource = CurrentProject.Stages;
        }

        /// <summary>
        /// Evaluated once per instance, before any constructor body runs.
        /// </summary>
        public ProjectItem CurrentProject { get; set; } = LanCollab.Desktop.Services.AppDataService.Instance.Projects.Count > 0 ? LanCollab.Desktop.Services.AppDataService.Instance.Projects[0] : new LanCollab.Desktop.Models.ProjectItem();

        /// <summary>当前选中的小节点（任务）。</summary>
        private ProjectTask? _selectedTask;
        public ProjectTask? SelectedTask
        {
            get => _selectedTask;
            set { _selectedTask = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedTask))); }
        }

        private ProjectStage? _selectedStage;
        public ProjectStage? SelectedStage
        {
            get => _selectedStage;
            set { _selectedStage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedStage))); }
        }

        /// <summary>项目总览所需的成员数据（按小节点负责人去重）。</summary>
        public System.Collections.ObjectModel.ObservableCollection<ProjectMember> OverviewMembers { get; } = new();

        /// <summary>
        /// The tree mixes stage and task nodes. Selecting one kind clears the other, so only one of
        /// SelectedTask and SelectedStage is non-null at a time.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is ProjectTask task)
            {
                SelectedTask = task;
                SelectedStage = null;
                ShowPane(TaskPane);
            }
            else if (e.NewValue is ProjectStage stage)
            {
                SelectedStage = stage;
                SelectedTask = null;
                ShowStagePane(stage);
            }
            else
            {
                SelectedTask = null;
                SelectedStage = null;
                ShowPane(EmptyPane);
            }
        }

        /// <summary>
        /// Every pane is collapsed before the target one is shown, so exactly one of the four panes
        /// is visible after each call.
        /// </summary>
        private void ShowPane(UIElement pane)
        {
            EmptyPane.Visibility = Visibility.Collapsed;
            TaskPane.Visibility = Visibility.Collapsed;
            StagePane.Visibility = Visibility.Collapsed;
            OverviewPane.Visibility = Visibility.Collapsed;
            pane.Visibility = Visibility.Visible;
        }

        private void ProjectOverview_Click(object sender, RoutedEventArgs e)
        {
            SelectedTask = null;
            SelectedStage = null;
            // Members are rebuilt on every open, so the overview reflects owner edits made since
            // the last visit.
            RefreshOverviewMembers();
            ShowPane(OverviewPane);
        }

        /// <summary>按项目各小节点的负责人汇总成员（去重，按「成员名」匹配）。</summary>
        private void RefreshOverviewMembers()
        {
            OverviewMembers.Clear();
            // Case-insensitive set of names already added. Explicit members are registered first,
            // so a task owner " alice " (trimmed to "alice") is skipped when "Alice" is already in
            // the members list.
            var owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) 优先采用项目中维护的成员列表
            foreach (var m in CurrentProject.Members)
            {
                if (!string.IsNullOrWhiteSpace(m.Name) && owners.Add(m.Name.Trim()))
                    OverviewMembers.Add(m);
            }

            // 2) 补充：从全部小节点的负责人中汇总，尚未在成员列表里的也一并添加
            foreach (var stage in CurrentProject.Stages)
            {
                // Owners are grouped per stage. The HashSet stops a person who owns tasks in
                // several stages from being added twice, and TaskCount counts their tasks
                // across all stages.
                foreach (var g in stage.Tasks.Where(t => !string.IsNullOrWhiteSpace(t.Owner)).GroupBy(t => t.Owner.Trim()))
                {
                    // A task is counted only when its trimmed owner matches the group key exactly.
                    // For example, three tasks owned by "Bob" across two stages give TaskCount 3.
                    if (!owners.Add(g.Key)) continue;
                    var first = g.First();
                    // Looks up the owner among the app's people by trimmed, case-insensitive name,
                    // to fill avatar colour, department and position.
                    var p = LanCollab.Desktop.Services.AppDataService.Instance.People.FirstOrDefault(x => string.Equals(x.Name?.Trim(), g.Key, StringComparison.OrdinalIgnoreCase));
                    OverviewMembers.Add(new ProjectMember
                    {
                        Name = g.Key,
                        Avatar = string.IsNullOrWhiteSpace(first.OwnerAvatar) ? (p?.AvatarText ?? FirstChar(g.Key)) : first.OwnerAvatar,
                        AvatarColor = p?.AvatarColor ?? "#2F6BFF",
                        Department = string.IsNullOrWhiteSpace(p?.Department) ? (first.Department ?? "") : p.Department,
                        Role = p?.Position ?? "",
                        TaskCount = CurrentProject.Stages.SelectMany(s => s.Tasks).Count(t => !string.IsNullOrWhiteSpace(t.Owner) && t.Owner.Trim() == g.Key)
                    });
                }
            }

            // The placeholder text shows only when neither the members list nor any task owner
            // produced an entry.
            NoMembersText.Visibility = OverviewMembers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowStagePane(ProjectStage stage)
        {
            StageAccent.Fill = TryParseBrush(stage.Accent, "#2F6BFF");
            StageTitle.Text = stage.Name;
            // A null description becomes "", and whitespace-only text counts as empty, which shows
            // the placeholder instead.
            var desc = (stage.Description ?? "").Trim();
            StageDescText.Text = desc;
            StageDescEmpty.Visibility = string.IsNullOrEmpty(desc) ? Visibility.Visible : Visibility.Collapsed;
            UpdateStageProgress();
            ShowPane(StagePane);
        }

        /// <summary>刷新当前选中节点的「小节点已完成 / 总数」统计。</summary>
        private void UpdateStageProgress()
        {
            var s = SelectedStage;
            // Reached when no stage is selected, for example after the overview was opened.
            if (s == null) { StageProgressText.Text = "0 / 0 已完成"; return; }
            int done = 0;
            foreach (var t in s.Tasks)
            {
                if (t.IsCompleted) done++;
            }
            // A stage with 3 tasks, 2 of them completed, shows "2 / 3 已完成".
            StageProgressText.Text = $"{done} / {s.Tasks.Count} 已完成";
        }

        /// <summary>
        /// A blank hex uses the fallback. A hex the converter rejects throws, and the catch then
        /// builds the brush from the fallback.
        /// </summary>
        private static Brush TryParseBrush(string? hex, string fallback)
        {
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex!)); }
            catch { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)); }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selected task's folder first, then the project's root folder. With no task
            // selected, only the root is used.
            var path = SelectedTask?.FolderPath;
            if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(CurrentProject.RootFolderPath))
            {
                path = CurrentProject.RootFolderPath;
            }
            if (string.IsNullOrWhiteSpace(path)) { NORVALOR.Shared.Controls.AppMessageBox.Show("未配置绑定文件夹。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // In remote mode the folder path is not opened on this machine.
            if (FileShareService.Instance.IsRemoteMode) { NORVALOR.Shared.Controls.AppMessageBox.Show("远程模式下请在主机端打开该文件夹。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            try
            {
                // Creates the folder if it is missing, so the shell has a real directory to open.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { NORVALOR.Shared.Controls.AppMessageBox.Show("打开失败：" + ex.Message, "打开文件夹", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void UploadFile_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selected task. A task without a folder is refused before the
            // file dialog opens.
            if (SelectedTask == null) return;
            if (string.IsNullOrWhiteSpace(SelectedTask.FolderPath))
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("该任务未配置上传文件夹，请先配置项目文件夹绑定。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new OpenFileDialog { Title = "选择要上传的交付文件", Multiselect = false };
            if (dlg.ShowDialog() != true) return;
            var src = dlg.FileName;
            var fi = new FileInfo(src);
            var targetFolder = SelectedTask.FolderPath;
            if (string.IsNullOrWhiteSpace(targetFolder) && !string.IsNullOrWhiteSpace(CurrentProject.RootFolderPath))
            {
                targetFolder = CurrentProject.RootFolderPath;
            }
            try
            {
                // 远程模式：任务文件夹是主机共享盘上的路径，经主机上传（同项目文件页）
                if (FileShareService.Instance.IsRemoteMode && FileShareService.Instance.TrySplitRemotePath(targetFolder, out var diskRoot, out var rel))
                    FileShareService.Instance.Upload(diskRoot, rel, new[] { src });
                else if (!string.IsNullOrWhiteSpace(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                    var destPath = Path.Combine(targetFolder, fi.Name);
                    // A file with the same name already in the folder is replaced.
                    File.Copy(src, destPath, overwrite: true);
                }
                // The attachment is recorded whichever branch ran. ServerPath is the target folder
                // joined with the file name.
                SelectedTask.Attachments.Add(new ProjectAttachment
                {
                    Name = fi.Name,
                    Size = $"{fi.Length / 1024.0 / 1024.0:F1} MB",
                    UploadedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    Uploader = SettingsService.Instance.DisplayName,
                    ServerPath = string.IsNullOrWhiteSpace(targetFolder) ? "" : Path.Combine(targetFolder, fi.Name)
                });
                NORVALOR.Shared.Controls.AppMessageBox.Show($"已将 {fi.Name} 上传到：\n{targetFolder}", "上传成功", MessageBoxButton.OK, MessageBoxImage.Information);
                AppDataService.Instance.SaveProject(CurrentProject);
                // Re-raised so that bindings on the task pane pick up the new attachment.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedTask)));
            }
            catch (Exception ex) { NORVALOR.Shared.Controls.AppMessageBox.Show("上传失败：" + ex.Message, "上传", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CompleteTask_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTask == null) return;
            // Requires at least one attachment and an incomplete task, then asks for confirmation.
            // Any answer other than Yes leaves the task unchanged.
            if (SelectedTask.Attachments.Count == 0)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("完成任务前请先上传交付文件。", "无法完成", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (SelectedTask.IsCompleted)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("该任务已经是完成状态。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = NORVALOR.Shared.Controls.AppMessageBox.Show(
                "确认标记该小节点为已完成？",
                "完成小节点",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            SelectedTask.IsCompleted = true;
            // Stats are recalculated before saving, so the stored project carries the updated
            // completion counts.
            CurrentProject.RecalculateStats();
            AppDataService.Instance.SaveProject(CurrentProject);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedTask)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentProject)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Stages"));
        }

        private void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the attachment's path. A non-string or blank Tag is ignored
            // silently.
            if (sender is Button btn && btn.Tag is string path && !string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // Explorer's /select switch opens the containing folder with the file
                        // highlighted.
                        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                    }
                    else
                    {
                        NORVALOR.Shared.Controls.AppMessageBox.Show($"文件不存在：\n{path}\n\n若任务未配置绑定文件夹，请先在上传功能中配置。", "定位文件", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex) { NORVALOR.Shared.Controls.AppMessageBox.Show("定位失败：" + ex.Message, "定位文件", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Returns the first Unicode scalar, so a name starting with a character outside the BMP
        /// yields both UTF-16 units, not half a surrogate pair. Blank input gives "?".
        /// </summary>
        private static string FirstChar(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "?";
            var first = s.EnumerateRunes().FirstOrDefault();
            return first.Value != 0 ? first.ToString() : "?";
        }
    }
}
