/*
 * Shows the host's online devices and this machine's notifications, and opens other pages through
 * the main window. On Loaded it subscribes to NotificationService.Changed, fills the notification
 * list and starts a 30-second timer that reloads devices. Unloaded stops the timer and drops the
 * subscription, so a view taken off screen no longer refreshes. Devices are loaded by the timer,
 * by the refresh button and once on Loaded. Clicking a notification marks it read and may
 * navigate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>控制台：主机上的在线设备、本机通知，以及共享设备 / 我的手机入口。</summary>
public partial class DashboardView : UserControl
{
    private readonly DispatcherTimer _deviceTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    public DashboardView()
    {
        InitializeComponent();
        _deviceTimer.Tick += async (_, _) => await LoadDevicesAsync();
        Loaded += async (_, _) =>
        {
            NotificationService.Instance.Changed += OnNotificationsChanged;
            RefreshNotifications();
            _deviceTimer.Start();
            await LoadDevicesAsync();
        };
        Unloaded += (_, _) =>
        {
            _deviceTimer.Stop();
            NotificationService.Instance.Changed -= OnNotificationsChanged;
        };
    }

    private async Task LoadDevicesAsync()
    {
        var list = await NorvalorApiClient.Instance.GetOnlineDevicesAsync();
        DeviceList.ItemsSource = list;
        // A null list means the call failed, so the count is blank and the text says a retry will
        // follow. An empty list shows the no-devices text instead.
        DeviceCountText.Text = list == null ? "" : $"{list.Count} 台";
        DeviceEmptyText.Text = list == null ? "无法连接主机，稍后自动重试" : list.Count == 0 ? "暂无在线设备" : "";
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await LoadDevicesAsync();

    /// <summary>
    /// Posts the refresh to this view's dispatcher, so it runs on the UI thread whichever thread
    /// raises Changed.
    /// </summary>
    private void OnNotificationsChanged() => Dispatcher.BeginInvoke(new Action(RefreshNotifications));

    private void RefreshNotifications()
    {
        var svc = NotificationService.Instance;
        // 通知对象不带变更通知，已读状态变化后整表重绑
        NotificationList.ItemsSource = null;
        NotificationList.ItemsSource = svc.Items;
        NotificationEmptyText.Visibility = svc.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UnreadText.Text = svc.UnreadCount > 0 ? $"{svc.UnreadCount} 条未读" : "";
    }

    private void NotificationList_Click(object sender, MouseButtonEventArgs e)
    {
        if (NotificationList.SelectedItem is not AppNotification n) return;
        NotificationService.Instance.MarkRead(n.Id);
        // MarkRead runs first, so the item is marked read even when it has no TargetTag to
        // navigate to.
        if (!string.IsNullOrWhiteSpace(n.TargetTag)) Navigate(n.TargetTag);
    }

    private void MarkAllRead_Click(object sender, RoutedEventArgs e) => NotificationService.Instance.MarkAllRead();

    private void ClearNotifications_Click(object sender, RoutedEventArgs e) => NotificationService.Instance.Clear();

    private void SharedDevices_Click(object sender, RoutedEventArgs e) => Navigate("SharedDevices");

    private void Phone_Click(object sender, RoutedEventArgs e) => Navigate("Phone");

    /// <summary>
    /// Does nothing when the view is not hosted inside a MainWindow.
    /// </summary>
    private void Navigate(string tag) => (Window.GetWindow(this) as MainWindow)?.Navigate(tag);
}
