/*
 * Lists recycle-bin entries from FileShareService in a grid and lets the user restore the selected
 * one or empty the bin. The grid binds to the collection fetched once at construction, so after a
 * successful action the dialog edits that collection itself instead of reloading. Both actions
 * require admin or the recycle-management right.
 */
using System.Collections.ObjectModel;
using System.Windows;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class RecycleDialog : Window
{
    private readonly ObservableCollection<RecycleItem> _items;

    public RecycleDialog()
    {
        InitializeComponent();
        _items = FileShareService.Instance.GetRecycleItems();
        Grid.ItemsSource = _items;
    }

    /// <summary>
    /// Shows the notice itself when access is denied, so callers only need to return on false.
    /// </summary>
    private bool CanManageRecycle()
    {
        if (PermissionService.IsAdmin || PermissionService.Current.CanManageRecycle) return true;
        AppMessageBox.Show(this, "你没有“回收站管理”权限，请联系管理员授权。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageRecycle()) return;
        if (Grid.SelectedItem is not RecycleItem item)
        {
            AppMessageBox.Show(this, "请先选中要恢复的文件。", "恢复", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = FileShareService.Instance.RestoreFromRecycle(item);
        // The result string carries both outcomes: a string starting with either of these prefixes
        // is an error message, and anything else is taken as the restored location.
        if (result.StartsWith("恢复失败") || result.StartsWith("回收站"))
        {
            AppMessageBox.Show(this, result, "恢复", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        AppMessageBox.Show(this, $"已恢复到：\n{result}", "恢复成功", MessageBoxButton.OK, MessageBoxImage.Information);
        // The row is removed only after a successful restore.
        _items.Remove(item);
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageRecycle()) return;
        if (AppMessageBox.Show(this, "确定清空回收站吗？清空后无法恢复。", "清空回收站", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        FileShareService.Instance.EmptyRecycle();
        _items.Clear();
    }
}
