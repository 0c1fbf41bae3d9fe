/*
 * Shows a themed password prompt. The caller reads ResultPassword after ShowDialog, which returns
 * true only through Ok_Click.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>自绘无边框密码输入窗口（与主题一致，替代原生对话框）。</summary>
public partial class PasswordInputWindow : Window
{
    public PasswordInputWindow(string title, string description)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        DescText.Text = description;
        // Focus is set on Loaded so that typing goes straight into the password box once the
        // window appears.
        Loaded += (_, _) => PwdBox.Focus();
    }

    public string ResultPassword => PwdBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
