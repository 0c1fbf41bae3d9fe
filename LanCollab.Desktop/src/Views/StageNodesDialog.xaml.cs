/*
 * Lets the user manage the tasks of one ProjectStage, binding the window to that stage and
 * changing Stage.Tasks directly instead of working on a copy. Adding and editing both open
 * AddTaskDialog: adding passes no task, and editing passes the task stored in the clicked button's
 * Tag. Deleting asks for confirmation first. Changes land on the stage immediately, so closing
 * always reports success.
 */
using LanCollab.Desktop.Models;
using System.Windows;
using System.Windows.Controls;

namespace LanCollab.Desktop.Views
{
    // 管理阶段节点弹窗：展示并增删改某阶段下的小节点（任务）
    public partial class StageNodesDialog : Window
    {
        public ProjectStage Stage { get; }

        public StageNodesDialog(ProjectStage stage)
        {
            InitializeComponent();
            // A null stage throws here, before DataContext is set, so every handler can rely on
            // Stage being non-null.
            Stage = stage ?? throw new System.ArgumentNullException(nameof(stage));
            // 带入"当前阶段"基本信息，便于上下文确认 / 同感
            DataContext = Stage;
        }

        // 新增小节点：复用 AddTaskDialog 的新增模式，传入当前阶段
        private void AddTask_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AddTaskDialog(Stage, null) { Owner = this };
            var ok = dlg.ShowDialog();
            // The Contains check keeps the created task from appearing twice if it is already in
            // the stage's list.
            if (ok == true && dlg.CreatedTask != null && !Stage.Tasks.Contains(dlg.CreatedTask))
            {
                Stage.Tasks.Add(dlg.CreatedTask);
            }
        }

        // 编辑小节点：通过 Button.Tag 取回节点，复用 AddTaskDialog 的编辑模式
        private void EditTask_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn)) return;
            if (!(btn.Tag is ProjectTask task)) return;

            var dlg = new AddTaskDialog(Stage, task) { Owner = this };
            // The dialog result is not checked, and nothing in the list is replaced, so the list
            // keeps the same task instance.
            dlg.ShowDialog();
        }

        // 删除小节点：弹窗二次确认后从集合中移除
        private void DeleteTask_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn)) return;
            if (!(btn.Tag is ProjectTask task)) return;

            var result = NORVALOR.Shared.Controls.AppMessageBox.Show(
                "确定删除小节点 “" + task.Title + "” 吗？\n（仅从项目中移除，磁盘文件不会被删除）",
                "删除小节点",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (result == MessageBoxResult.OK)
            {
                // Only the collection entry is removed; the confirmation text tells the user that
                // files on disk stay.
                Stage.Tasks.Remove(task);
            }
        }

        // 关闭：作为确定关闭本弹窗（DialogResult=true）
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
