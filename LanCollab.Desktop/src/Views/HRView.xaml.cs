/*
 * Hosts the HR section. Four navigation radio buttons are shown or collapsed according to the
 * current user's permissions, and checking one swaps a lazily created page into ContentHost. On
 * load the voucher tab is selected when it is visible, otherwise the first visible tab is. Pages
 * are created once and reused, so switching tabs keeps their state, and the records and overtime
 * tabs share one AttendanceView.
 */
using System.Windows;
using System.Windows.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

public partial class HRView : UserControl
{
    private VoucherView? _voucherView;
    private AttendanceView? _attendanceView;
    private AttendanceSettingsView? _settingsView;

    public HRView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Permissions must be applied before a tab is chosen, because the fallback picks by
        // visibility. Setting IsChecked raises Nav_Checked, which shows the page; a voucher tab
        // that is already checked is left as it is.
        ApplyPermissions();
        if (NavVoucher.Visibility == Visibility.Visible && NavVoucher.IsChecked != true)
            NavVoucher.IsChecked = true;
        else if (NavVoucher.Visibility != Visibility.Visible)
            SelectFirstVisible();
    }

    private void ApplyPermissions()
    {
        var p = PermissionService.Current;
        bool isAdmin = PermissionService.IsAdmin;

        NavVoucher.Visibility = isAdmin || p.CanApproveVouchers || p.CanApplyVouchers || p.CanViewOwnVouchers
            ? Visibility.Visible : Visibility.Collapsed;
        NavRecords.Visibility = isAdmin || p.CanViewAttendance || p.CanViewOwnAttendance
            ? Visibility.Visible : Visibility.Collapsed;
        NavOvertime.Visibility = isAdmin || p.CanViewOvertime || p.CanViewOwnOvertime
            ? Visibility.Visible : Visibility.Collapsed;
        NavSettings.Visibility = isAdmin || p.CanManageAttendance
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectFirstVisible()
    {
        foreach (var rb in new[] { NavVoucher, NavRecords, NavOvertime, NavSettings })
        {
            if (rb.Visibility != Visibility.Visible) continue;
            rb.IsChecked = true;
            return;
        }
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the controls, before
        // ContentHost is assigned.
        if (ContentHost == null) return;
        if (sender is RadioButton rb && rb.Tag is string tag)
            ShowPage(tag);
    }

    private void ShowPage(string tag)
    {
        var p = PermissionService.Current;
        switch (tag)
        {
            case "Records":
                _attendanceView ??= new AttendanceView();
                // The flag passed is true only for a non-admin without CanViewAttendance, for
                // example someone holding just CanViewOwnAttendance.
                _attendanceView.ShowRecords(!PermissionService.IsAdmin && !p.CanViewAttendance);
                ContentHost.Content = _attendanceView;
                break;
            case "Overtime":
                _attendanceView ??= new AttendanceView();
                _attendanceView.ShowOvertime(!PermissionService.IsAdmin && !p.CanViewOvertime);
                ContentHost.Content = _attendanceView;
                break;
            case "Settings":
                _settingsView ??= new AttendanceSettingsView();
                ContentHost.Content = _settingsView;
                break;
            default:
                _voucherView ??= new VoucherView();
                ContentHost.Content = _voucherView;
                break;
        }
    }
}
