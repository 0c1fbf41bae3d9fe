/*
 * A modal folder picker that browses the host's shared disks. It tracks the current location as a
 * disk root plus a path relative to that root. Each navigation handler changes _currentRelative
 * and then calls RefreshList, which re-reads the selected disk, rebuilds PathBox's text and lists
 * only the subfolders, sorted by name. OK returns PathBox's text as SelectedPath, and Cancel
 * returns with DialogResult false.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;
namespace LanCollab.Desktop.Views
{
    /// <summary>
    /// 项目文件夹选择对话框：浏览主机共享磁盘并选择文件夹。
    /// </summary>
    public partial class ProjectFolderPickerDialog : Window
    {
        public string SelectedPath { get; private set; } = "";

        /// <summary>
        /// The root of the disk being browsed, kept in step with DiskCombo's selection by
        /// RefreshList and the selection handler.
        /// </summary>
        private string _currentDiskRoot = "";
        /// <summary>
        /// The path below the disk root, with "" meaning the root itself.
        /// </summary>
        private string _currentRelative = "";

        public ProjectFolderPickerDialog(string? initialPath = null)
        {
            InitializeComponent();
            // When no shared disks exist, LoadDisks has the window close once it loads. The navigation below still
            // runs against an empty combo, and RefreshList then just clears the list.
            LoadDisks();
            if (!string.IsNullOrWhiteSpace(initialPath))
            {
                TryNavigateTo(initialPath!);
            }
            else
            {
                RefreshList();
            }
        }

        private void LoadDisks()
        {
            var disks = FileShareService.Instance.SharedDisks.ToList();
            if (disks.Count == 0)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show(this, "未获取到主机共享磁盘，请先同步数据或检查主机设置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Loaded += (_, __) => Close();
                return;
            }
            DiskCombo.ItemsSource = disks;
            // Selecting index 0 raises SelectionChanged, which lists the first disk's root.
            DiskCombo.SelectedIndex = 0;
        }

        private void TryNavigateTo(string absolutePath)
        {
            // Normalises the path and drops trailing separators, so "D:\Share\Proj\" and
            // "D:\Share\Proj" compare equal.
            var full = System.IO.Path.GetFullPath(absolutePath).TrimEnd('\\', '/');
            foreach (var disk in FileShareService.Instance.SharedDisks)
            {
                var diskRoot = System.IO.Path.GetFullPath(disk).TrimEnd('\\', '/');
                // Matching on the root followed by a backslash keeps "D:\Share2\X" from being
                // taken as inside "D:\Share".
                if (full.Equals(diskRoot, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(diskRoot + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Changing the selection runs the handler, which resets _currentRelative. The
                    // relative path is therefore assigned afterwards, so the reset cannot
                    // overwrite it.
                    DiskCombo.SelectedItem = disk;
                    // With root "D:\Share" and path "D:\Share\Proj\A", this gives "Proj\A".
                    _currentRelative = full.Length > diskRoot.Length
                        ? full.Substring(diskRoot.Length + 1)
                        : "";
                    RefreshList();
                    return;
                }
            }
            // A path on none of the shared disks opens at the first disk's root.
            DiskCombo.SelectedIndex = 0;
            RefreshList();
        }

        private void DiskCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching disks always restarts at the new disk's root.
            if (DiskCombo.SelectedItem is not string disk) return;
            _currentDiskRoot = disk;
            _currentRelative = "";
            RefreshList();
        }

        private void RefreshList()
        {
            if (DiskCombo.SelectedItem is not string disk)
            {
                FolderList.ItemsSource = null;
                return;
            }
            _currentDiskRoot = disk;
            // PathBox shows the absolute path, and Ok_Click reads it back as the result.
            PathBox.Text = string.IsNullOrEmpty(_currentRelative)
                ? _currentDiskRoot
                : System.IO.Path.Combine(_currentDiskRoot, _currentRelative);

            var entries = FileShareService.Instance.GetEntries(disk, _currentRelative)
                .Where(x => x.IsFolder)
                .OrderBy(x => x.Name)
                .ToList();
            FolderList.ItemsSource = entries;
            StatusText.Text = $"共 {entries.Count} 个文件夹";
        }

        private void FolderList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FolderList.SelectedItem is not FileItem item || !item.IsFolder) return;
            _currentRelative = string.IsNullOrEmpty(_currentRelative)
                ? item.Name
                : System.IO.Path.Combine(_currentRelative, item.Name);
            RefreshList();
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentRelative)) return;
            int idx = _currentRelative.LastIndexOfAny(new[] { '\\', '/' });
            // "a\b\c" becomes "a\b", and "a" (no separator, index -1) becomes the root.
            _currentRelative = idx <= 0 ? "" : _currentRelative.Substring(0, idx);
            RefreshList();
        }

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new InputDialog("请输入文件夹名称：", "新建文件夹", "");
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Value)) return;
            var name = dlg.Value!.Trim();
            // Invalid file-name characters include the path separators, so only a single folder
            // level can be created at a time.
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show(this, "文件夹名称包含非法字符。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                FileShareService.Instance.CreateFolder(_currentDiskRoot, _currentRelative, name);
                RefreshList();
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show(this, "创建失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Returns whatever PathBox holds, which RefreshList sets on every navigation.
            SelectedPath = PathBox.Text;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
