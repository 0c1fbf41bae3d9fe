/*
 * Modal dialog that collects a group name. Save trims the text box and rejects an empty result
 * with a message, leaving the dialog open; otherwise it stores GroupName and closes with a true
 * result. Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanCollab.Desktop.Views;

public partial class GroupDialog : DialogWindowBase
{
    public string GroupName { get; private set; } = "";

    public GroupDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => GroupNameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = GroupNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show("请输入分组名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        GroupName = name;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
