/*
 * Modal dialog that asks for a password under a given title and description; callers read
 * ResultPassword after ShowDialog returns true.
 */
using System.Windows;
using NORVALOR.Shared.Controls;

namespace NORVALOR.Host;

/// <summary>密码输入对话框</summary>
public partial class PasswordInputWindow : Window
{
    public PasswordInputWindow(string title, string description)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        DescText.Text = description;
        // Focus is set on Loaded, because the box can't take focus before the window is shown.
        Loaded += (_, _) => PwdBox.Focus();
    }

    /// <summary>获取用户输入的密码（调用前先判断 DialogResult 是否为 true）</summary>
    public string ResultPassword => PwdBox.Password;

    /// <summary>
    /// Setting DialogResult closes the modal dialog and becomes ShowDialog's return value.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
