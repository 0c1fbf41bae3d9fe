/*
 * Shows the owner MainWindow's overlay while a dialog is open and hides it when the dialog closes.
 */
using System.Windows;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 对话框基类：以主窗口为 Owner 打开时显示主窗口的遮罩，关闭时隐藏。
/// </summary>
public class DialogWindowBase : Window
{
    public DialogWindowBase()
    {
        Loaded += (_, _) => (Owner as MainWindow)?.ShowOverlay();
        Closed += (_, _) => (Owner as MainWindow)?.HideOverlay();
    }
}
