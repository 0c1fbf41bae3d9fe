/*
 * Shows the project's root folder as a grid, with folders first and then files, and lets users
 * upload, create folders, open the folder, download and delete entries. Every load and change
 * checks FileShareService.Instance.IsRemoteMode. In remote mode the service does the work, using
 * the disk root and relative path split from the project's root path. In local mode the code uses
 * System.IO on the folder directly. Each grid row is paired in _paths with its entry's full path,
 * which the row handlers look up, and each change ends by reloading the whole list.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanCollab.Desktop.Views;

public partial class ProjectDetailFilesView : UserControl
{
    public ProjectItem CurrentProject { get; }
    /// <summary>
    /// Rows bound to FileGrid. They are cleared and refilled on every load.
    /// </summary>
    private readonly ObservableCollection<ProjectFile> _rows = new();
    /// <summary>
    /// Filled alongside _rows during a load. The row handlers use it to get from a row's
    /// DataContext back to the full path that row stands for.
    /// </summary>
    private readonly Dictionary<ProjectFile, string> _paths = new();

    /// <summary>
    /// Hides the upload and new-folder buttons unless the user is an admin or has project-file
    /// rights. Falls back to the first loaded project, or to an empty one when there are none, and
    /// loads its files.
    /// </summary>
    public ProjectDetailFilesView() { InitializeComponent();
        var canManage = PermissionService.IsAdmin || PermissionService.Current.CanManageProjectFiles;
        UploadBtn.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        NewFolderBtn.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        CurrentProject = AppDataService.Instance.Projects.Count > 0 ? AppDataService.Instance.Projects[0] : new ProjectItem();
        LoadFiles();
    }
    /// <summary>
    /// Runs the parameterless constructor first, so the fallback project is loaded once, then
    /// replaced by the given project and loaded again.
    /// </summary>
    public ProjectDetailFilesView(ProjectItem project) : this() { CurrentProject = project; LoadFiles(); }

    /// <summary>项目根目录：取项目的 RootFolderPath，未配置时为 null</summary>
    private string? RootDir
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CurrentProject.RootFolderPath))
                return CurrentProject.RootFolderPath;
            return null;
        }
    }

    /// <summary>
    /// Returns false when the project has no root path or the file share service cannot split it.
    /// In that case both out values stay empty strings.
    /// </summary>
    private bool TryGetRemoteLocation(out string diskRoot, out string relativePath)
    {
        diskRoot = "";
        relativePath = "";
        if (string.IsNullOrWhiteSpace(CurrentProject.RootFolderPath)) return false;
        return FileShareService.Instance.TrySplitRemotePath(CurrentProject.RootFolderPath, out diskRoot, out relativePath);
    }

    private void LoadFiles()
    {
        // Clearing both collections together keeps rows and paths in step before either loader
        // refills them.
        _rows.Clear(); _paths.Clear();
        if (FileShareService.Instance.IsRemoteMode)
        {
            LoadRemoteFiles();
            return;
        }

        LoadLocalFiles();
    }

    private void LoadRemoteFiles()
    {
        if (!TryGetRemoteLocation(out var diskRoot, out var relativePath))
        {
            FileGrid.ItemsSource = null;
            return;
        }

        try
        {
            // Sorting descending on IsFolder puts folders (true) before files, then orders by name
            // within each group. ToList enumerates every entry before any row is added.
            foreach (var item in FileShareService.Instance.GetEntries(diskRoot, relativePath).OrderByDescending(x => x.IsFolder).ThenBy(x => x.Name).ToList())
            {
                var row = new ProjectFile
                {
                    Name = item.Name,
                    Size = item.IsFolder ? "文件夹" : item.Size,
                    Updated = item.Modified,
                    Owner = "系统",
                    IconGlyph = item.IsFolder ? "\uE8B7" : "\uE8A5"
                };
                _rows.Add(row);
                // Remote rows keep the full path reported by the service, which is later passed
                // back to it for download and delete.
                _paths[row] = item.FullPath;
            }
            FileGrid.ItemsSource = _rows;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 加载项目文件失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "加载项目文件失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // On any failure the error is logged and shown, and the grid is left unbound.
            FileGrid.ItemsSource = null;
        }
    }

    private void LoadLocalFiles()
    {
        var root = RootDir;
        // An unset root or a missing directory leaves the grid empty instead of throwing.
        if (root == null || !Directory.Exists(root)) { FileGrid.ItemsSource = null; return; }

        // Directories are added first, sorted by their full path string, and each is shown with
        // the folder label and glyph.
        foreach (var dir in Directory.GetDirectories(root).OrderBy(x => x))
        {
            var di = new DirectoryInfo(dir);
            var row = new ProjectFile
            {
                Name = di.Name, Size = "文件夹",
                Updated = di.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                Owner = "系统", IconGlyph = "\uE8B7"
            };
            _rows.Add(row); _paths[row] = di.FullName;
        }
        // Files follow the folders, also sorted by path, with their size formatted by
        // FileShareService.FormatSize.
        foreach (var file in Directory.GetFiles(root).OrderBy(x => x))
        {
            var fi = new FileInfo(file);
            var row = new ProjectFile
            {
                Name = fi.Name, Size = FileShareService.FormatSize(fi.Length),
                Updated = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                Owner = "系统", IconGlyph = "\uE8A5"
            };
            _rows.Add(row); _paths[row] = fi.FullName;
        }
        FileGrid.ItemsSource = _rows;
    }

    /// <summary>
    /// Returns true for admins or users with project-file rights. Otherwise it shows a notice and
    /// returns false, so each handler can stop early.
    /// </summary>
    private bool CanManageFiles()
    {
        if (PermissionService.IsAdmin || PermissionService.Current.CanManageProjectFiles) return true;
        AppMessageBox.Show(Window.GetWindow(this), "你没有“项目文件管理”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageFiles()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择要上传的文件", Multiselect = true };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            if (FileShareService.Instance.IsRemoteMode)
            {
                if (!TryGetRemoteLocation(out var diskRoot, out var relativePath))
                {
                    AppMessageBox.Show(Window.GetWindow(this), "无法解析项目根目录，请重新设置项目路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // All selected files are handed to the service in one call, targeting the project
                // root.
                FileShareService.Instance.Upload(diskRoot, relativePath, dlg.FileNames);
            }
            else
            {
                var root = RootDir;
                if (root == null) { AppMessageBox.Show(Window.GetWindow(this), "该项目未配置根目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                foreach (var f in dlg.FileNames)
                {
                    // Only the file name is kept, so files land flat in the root. An existing file
                    // with the same name is overwritten because of the true flag.
                    var dest = Path.Combine(root, Path.GetFileName(f));
                    File.Copy(f, dest, true);
                }
            }
            // Runs only if every copy succeeded. An exception jumps straight to the catch, so the
            // list is not reloaded.
            LoadFiles();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 项目文件上传失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "上传失败：" + ex.Message, "上传", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageFiles()) return;
        var inputDlg = new InputDialog("输入新文件夹名称：", "新建文件夹", "") { Owner = Window.GetWindow(this) };
        if (inputDlg.ShowDialog() != true) return;
        try
        {
            if (FileShareService.Instance.IsRemoteMode)
            {
                if (!TryGetRemoteLocation(out var diskRoot, out var relativePath))
                {
                    AppMessageBox.Show(Window.GetWindow(this), "无法解析项目根目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                FileShareService.Instance.CreateFolder(diskRoot, relativePath, inputDlg.Value);
            }
            else
            {
                var root = RootDir;
                if (root == null) { AppMessageBox.Show(Window.GetWindow(this), "该项目未配置根目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // Directory.CreateDirectory does nothing when the folder already exists, so a
                // duplicate name completes without an error.
                Directory.CreateDirectory(Path.Combine(root, inputDlg.Value));
            }
            LoadFiles();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 新建文件夹失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "创建失败：" + ex.Message, "新建文件夹", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (FileShareService.Instance.IsRemoteMode)
        {
            AppMessageBox.Show(Window.GetWindow(this), "远程模式下请在主机端打开该项目目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var root = RootDir;
        if (root == null) { AppMessageBox.Show(Window.GetWindow(this), "该项目未配置根目录。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        try
        {
            // Creates the root first if it is missing, so the shell has a folder to open.
            Directory.CreateDirectory(root);
            // UseShellExecute lets the operating system open the folder path in its default file
            // browser.
            Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 打开项目目录失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "打开失败：" + ex.Message, "打开目录", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns a new empty ProjectFile when the sender is not bound to a row, so callers need no
    /// null check. The _paths lookup that follows decides whether to act.
    /// </summary>
    private static ProjectFile GetRowItem(object sender) => (sender as FrameworkElement)?.DataContext as ProjectFile ?? new ProjectFile();

    private void Download_Click(object sender, MouseButtonEventArgs e)
    {
        var file = GetRowItem(sender);
        if (!_paths.TryGetValue(file, out var sourcePath)) return;
        // Only files can be downloaded; folders and empty paths are ignored.
        if (Directory.Exists(sourcePath) || string.IsNullOrEmpty(sourcePath)) return;
        var folderDlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择保存位置" };
        if (folderDlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            if (FileShareService.Instance.IsRemoteMode)
            {
                // The service's Download takes a FileItem, so one is built from the row. Only Name
                // and FullPath come from it, and IsFolder is false because folders were filtered
                // out above.
                var remoteItem = new Models.FileItem
                {
                    Name = file.Name,
                    FullPath = sourcePath,
                    IsFolder = false,
                    Size = "0",
                    Modified = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                };
                FileShareService.Instance.Download(remoteItem, folderDlg.FolderName);
            }
            else
            {
                var destPath = Path.Combine(folderDlg.FolderName, Path.GetFileName(sourcePath));
                // Keeps the original file name and overwrites any file with that name in the
                // chosen folder.
                File.Copy(sourcePath, destPath, true);
            }
            AppMessageBox.Show(Window.GetWindow(this), "已下载到：" + folderDlg.FolderName, "下载完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 项目文件下载失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "下载失败：" + ex.Message, "下载", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Delete_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CanManageFiles()) return;
        var file = GetRowItem(sender);
        if (!_paths.TryGetValue(file, out var path)) return;
        // Nothing is deleted unless the user answers Yes.
        if (AppMessageBox.Show(Window.GetWindow(this), $"确定删除“{file.Name}”吗？", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            if (FileShareService.Instance.IsRemoteMode)
            {
                // In remote mode the service deletes the path whether it is a folder or a file.
                FileShareService.Instance.DeletePath(path);
            }
            else if (Directory.Exists(path))
            {
                // The true flag deletes recursively, so a folder's contents are removed too.
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }

            // A path that is neither a local folder nor a file is skipped, and the list is simply
            // reloaded.
            LoadFiles();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[项目管理] 项目文件删除失败: " + ex.Message);
            AppMessageBox.Show(Window.GetWindow(this), "删除失败：" + ex.Message, "删除", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
