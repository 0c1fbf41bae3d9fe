/*
 * Lets a window be moved by pressing the left mouse button anywhere that is not an interactive
 * control. Attach adds a handler that asks IsInteractive whether the click came from inside a
 * control listed there. It calls DragMove only if not, so buttons, inputs, lists and ink canvases
 * keep their own mouse behaviour.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 窗口左键按下拖动整个窗口。
/// 按钮/文本框/画布等交互控件保留自己的点击、输入、绘图等操作，不会被拖走。
/// </summary>
public static class WindowDragHelper
{
    public static void Attach(Window window)
    {
        if (window == null) return;
        window.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (IsInteractive(e.OriginalSource)) return;
            try
            {
                window.DragMove();
            }
            catch (Exception ex)
            {
                ClientDiagnostics.Swallow(ex);
            }
        };
    }

    public static bool IsInteractive(object? source)
    {
        // Content elements such as text runs are not Visuals, so the search starts from their
        // parent. If that parent is not a Visual either, the search finds nothing and dragging is
        // allowed.
        var v = source as Visual ?? (source as FrameworkContentElement)?.Parent as Visual;
        while (v != null)
        {
            // Checked at each level while walking up to the root, so a click on any element nested
            // inside a listed control counts. Selector covers list, combo, tab and grid controls.
            if (v is System.Windows.Controls.Primitives.ButtonBase
                || v is System.Windows.Controls.Primitives.TextBoxBase
                || v is System.Windows.Controls.PasswordBox
                || v is System.Windows.Controls.Primitives.Selector
                || v is System.Windows.Controls.ComboBoxItem
                || v is System.Windows.Controls.ListBoxItem
                || v is System.Windows.Controls.TreeViewItem
                || v is System.Windows.Controls.DataGridRow
                || v is System.Windows.Controls.DataGridCell
                || v is System.Windows.Controls.Primitives.ScrollBar
                || v is System.Windows.Controls.Primitives.Thumb
                || v is System.Windows.Controls.Slider
                || v is System.Windows.Controls.TabItem
                || v is System.Windows.Controls.MenuItem
                || v is System.Windows.Controls.DatePicker
                || v is System.Windows.Controls.Calendar
                || v is System.Windows.Controls.InkCanvas)
                return true;
            v = System.Windows.Media.VisualTreeHelper.GetParent(v) as Visual;
        }
        return false;
    }
}
