/*
 * Lets the user browse folders on the host machine through the API client and return a chosen
 * path. LoadPath requests a listing, replaces the current path with the one the server reports,
 * records its parent and fills the list. An empty path asks for the top level, which lists disks.
 * Double-click, Enter or Open descend into the selected entry, the parent button climbs, and OK
 * returns whatever is in the path box.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public class ShareLocation
{
    public string Name { get; set; } = "";
    public string Hint { get; set; } = "";
    public string DiskRoot { get; set; } = "";
}

public partial class HostPathInputWindow : Window
{
    public string ResultPath { get; private set; } = "";
    private string _currentPath = "";
    private string? _parentPath;

    public HostPathInputWindow(string title, List<string> hostPaths, string initialPath)
    {
        InitializeComponent();
        WindowDragHelper.Attach(this);
        Title = title;
        TitleText.Text = title;
        // The initial path is trimmed and shown at once; the first listing waits for
        // Window_Loaded.
        _currentPath = initialPath?.Trim() ?? "";
        PathBox.Text = _currentPath;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LoadPath(string.IsNullOrWhiteSpace(_currentPath) ? "" : _currentPath);
    }

    private async void LoadPath(string path)
    {
        // The path box is updated before the request, so it shows what was asked for even if the
        // request fails.
        path = path?.Trim() ?? "";
        PathBox.Text = path;
        SetLoading(true);

        var response = await NorvalorApiClient.Instance.BrowseHostPathAsync(path);
        // A null response is treated as the host being unreachable; in both error branches
        // _currentPath and _parentPath keep their previous values.
        if (response == null)
        {
            ShowError("无法连接主机，请检查主机端服务是否已启动。");
            return;
        }
        if (!response.Ok)
        {
            ShowError("读取失败：" + response.Error);
            return;
        }

        _currentPath = response.CurrentPath;
        _parentPath = response.Parent;
        // An empty current path is the top level, which has nothing above it.
        ParentBtn.IsEnabled = !string.IsNullOrEmpty(_currentPath);

        var dirs = response.Directories ?? new List<string>();
        if (dirs.Count == 0)
        {
            DirList.ItemsSource = null;
            SetLoading(false);
            StatusText.Text = string.IsNullOrEmpty(_currentPath)
                ? "主机上没有可用的磁盘"
                : "该目录下没有子文件夹";
            StatusText.Foreground = Brushes.Gray;
            return;
        }

        DirList.ItemsSource = dirs;
        SetLoading(false);
        StatusText.Text = $"共 {dirs.Count} 个子文件夹，双击进入";
        StatusText.Foreground = Brushes.Gray;
    }

    private void ShowError(string text)
    {
        DirList.ItemsSource = null;
        SetLoading(false);
        StatusText.Text = text;
        StatusText.Foreground = Brushes.IndianRed;
    }

    private void SetLoading(bool loading)
    {
        if (loading)
        {
            // Hidden, not Collapsed, keeps the list's layout space while loading.
            DirList.Visibility = Visibility.Hidden;
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "正在读取主机目录…";
            StatusText.Foreground = Brushes.Gray;
        }
        else
        {
            DirList.Visibility = Visibility.Visible;
            StatusText.Visibility = Visibility.Collapsed;
        }
    }

    private void Parent_Click(object sender, RoutedEventArgs e)
    {
        // Prefer the server's parent; when there is none but the current path is non-empty, fall
        // back to the top-level listing.
        if (!string.IsNullOrEmpty(_parentPath))
        {
            LoadPath(_parentPath!);
        }
        else if (!string.IsNullOrEmpty(_currentPath))
        {
            LoadPath("");
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadPath(PathBox.Text);

    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            LoadPath(PathBox.Text);
    }

    private void DirList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void DirList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            OpenSelected();
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        if (DirList.SelectedItem is not string path || string.IsNullOrWhiteSpace(path))
            return;
        LoadPath(path);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The typed text is returned, so a path entered but never loaded is accepted as long as it
        // is not blank.
        var path = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            AppMessageBox.Show("请选择或输入主机上的路径", "提示",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ResultPath = path;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
