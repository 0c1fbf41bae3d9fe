/*
 * Shows the user's saved list of shared network devices and printers, marks which are online right
 * now, and lets the user add, rename and delete entries. The saved names live in
 * SettingsService.SharedDevices and online status comes from the discovered devices of
 * LanNetworkService; both are read through their static Instance properties. Refresh raises change
 * notifications for the two header counts and rebuilds every row. Each dialog that changes the
 * list calls Save and then Refresh, so the stored list and the screen stay in step. Add mode
 * offers local print queues and online discovered devices, with a manual name entry as fallback.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanCollab.Desktop.Views
{
    /// <summary>
    /// 共享设备页面 - 显示已添加的局域网设备/打印机，支持增删改
    /// </summary>
    public partial class SharedDevicesView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the saved device names; every edit in this view goes through its SharedDevices
        /// list and is followed by Save.
        /// </summary>
        private readonly SettingsService _settings;
        /// <summary>
        /// Read only for its discovered Devices and their IsOnline flag; this view never changes
        /// it.
        /// </summary>
        private readonly LanNetworkService _network;

        /// <summary>已添加设备数</summary>
        public int AddedDeviceCount => _settings.SharedDevices.Count;

        /// <summary>已添加设备中在线数</summary>
        public int OnlineDeviceCount
        {
            // Computed on each read and never cached, so bindings only see a new value after
            // Refresh raises PropertyChanged for it.
            get
            {
                // Saved names go into a case-insensitive set, so a saved "Printer-A" matches a
                // discovered "printer-a".
                var names = new HashSet<string>(_settings.SharedDevices, StringComparer.OrdinalIgnoreCase);
                // Counts discovered devices, not saved names: each online discovered device whose
                // name is in the saved set adds one.
                return _network.Devices.Count(d => d.IsOnline && names.Contains(d.Name));
            }
        }

        /// <summary>
        /// Raised only through OnPropertyChanged, which Refresh calls for the two computed counts.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Sets itself as DataContext so the XAML can bind straight to AddedDeviceCount and
        /// OnlineDeviceCount.
        /// </summary>
        public SharedDevicesView()
        {
            InitializeComponent();
            DataContext = this;
            _settings = SettingsService.Instance;
            _network = LanNetworkService.Instance;
            // The list is filled on Loaded rather than in the constructor, and it is filled again
            // each time Loaded fires.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Brings the counts and rows up to date whenever the view is loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// 刷新设备计数与设备列表
        /// </summary>
        public void Refresh()
        {
            // Both counts are computed properties, so these notifications are what make bound text
            // re-read them; RenderList then redraws the rows from the same data.
            OnPropertyChanged(nameof(AddedDeviceCount));
            OnPropertyChanged(nameof(OnlineDeviceCount));
            RenderList();
        }

        /// <summary>
        /// 渲染设备列表
        /// </summary>
        private void RenderList()
        {
            // Rows are rebuilt from scratch on every refresh; the list holds no per-row state, so
            // nothing is kept between renders.
            DevicesPanel.Children.Clear();

            // With no saved devices, the rest of the method is skipped and only the empty-state
            // element is shown.
            if (_settings.SharedDevices.Count == 0)
            {
                // 显示空状态
                EmptyState.Visibility = Visibility.Visible;
                // EmptyState is declared inside DevicesPanel in XAML, so the Clear above detaches
                // it and it has to be added back to stay visible.
                DevicesPanel.Children.Add(EmptyState);
                return;
            }

            // Hidden here, because it is not re-added on this path once the list has entries.
            EmptyState.Visibility = Visibility.Collapsed;

            // 构建在线设备名称集合
            var onlineNames = new HashSet<string>(
                _network.Devices.Where(d => d.IsOnline).Select(d => d.Name),
                StringComparer.OrdinalIgnoreCase);

            // Rows follow the order of SharedDevices, one row for each saved name, including names
            // that are not currently discovered.
            foreach (var deviceName in _settings.SharedDevices)
            {
                // Online status is looked up per saved name with the same case-insensitive rule
                // used for OnlineDeviceCount, so the row badges and the header count agree.
                var isOnline = onlineNames.Contains(deviceName);
                // Each row gets the name and a precomputed flag; BuildDeviceRow does no lookups of
                // its own.
                var row = BuildDeviceRow(deviceName, isOnline);
                DevicesPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// 构建单个设备行
        /// </summary>
        private Border BuildDeviceRow(string deviceName, bool isOnline)
        {
            // Outer card for one row; its brush and the other named brushes and styles come from
            // resources found with FindResource.
            var border = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Three columns: icon (auto width), name and status (takes the leftover width), and
            // action buttons (auto width).
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 设备图标
            var iconBorder = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = (Brush)FindResource("AccentLightBrush"),
                Margin = new Thickness(0, 0, 14, 0)
            };
            var icon = new Controls.Icon
            {
                Glyph = "F02F", // 打印机图标
                Size = 18,
                Brush = (Brush)FindResource("AccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = icon;
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // 设备名 + 状态
            var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Shows the saved name exactly as stored, without trimming or other formatting.
            var nameText = new TextBlock
            {
                Text = deviceName,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush")
            };
            infoPanel.Children.Add(nameText);

            // 状态标签
            var statusBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Background = isOnline
                    ? (Brush)new BrushConverter().ConvertFrom("#0F10B981")!
                    : (Brush)new BrushConverter().ConvertFrom("#0FE5E7EB")!,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Text, colours and background of the status badge all switch on the same isOnline
            // flag.
            var statusText = new TextBlock
            {
                Text = isOnline ? "在线" : "离线",
                FontSize = 11,
                Foreground = isOnline
                    ? (Brush)new BrushConverter().ConvertFrom("#059669")!
                    : (Brush)FindResource("TextLightBrush")
            };
            statusBorder.Child = statusText;
            infoPanel.Children.Add(statusBorder);

            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);

            // 操作按钮
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(btnPanel, 2);

            // Tag carries the device name, so the one shared click handler can tell which row was
            // clicked.
            var editBtn = new Button
            {
                Style = (Style)FindResource("ToolButton"),
                Content = "编辑",
                Tag = deviceName,
                Margin = new Thickness(0, 0, 6, 0)
            };
            editBtn.Click += EditDevice_Click;
            btnPanel.Children.Add(editBtn);

            // Uses the same Tag scheme as the edit button; DeleteDevice_Click reads the name back
            // from Tag.
            var deleteBtn = new Button
            {
                Style = (Style)FindResource("ToolButton"),
                Content = "删除",
                Tag = deviceName,
                Foreground = (Brush)new BrushConverter().ConvertFrom("#DC2626")!
            };
            deleteBtn.Click += DeleteDevice_Click;
            btnPanel.Children.Add(deleteBtn);

            grid.Children.Add(btnPanel);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// 添加设备 - 弹出设备选择对话框
        /// </summary>
        private void AddDevice_Click(object sender, RoutedEventArgs e)
        {
            // 合并来源：本机打印机队列 + 局域网已发现设备的名称（去重）
            var candidates = new List<string>();

            // Print queue enumeration can throw, e.g. when the spooler is unavailable; the warning
            // is shown and discovered network devices are still offered.
            try
            {
                // Both local queues and connected network queues are listed; only the queue Name
                // is kept.
                using var ps = new LocalPrintServer();
                foreach (var queue in ps.GetPrintQueues(
                    new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
                {
                    candidates.Add(queue.Name);
                }
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show($"读取打印机失败：{ex.Message}", "添加设备", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Only discovered devices that are currently online are offered; offline ones are left
            // out.
            var discovered = _network.Devices.Where(d => d.IsOnline).Select(d => d.Name);
            candidates.AddRange(discovered);

            // 去重，排除已添加的
            candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !_settings.SharedDevices.Contains(n, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // With nothing new to offer, no picker opens; the manual entry dialog opens directly
            // instead.
            if (candidates.Count == 0)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("未发现新的局域网设备或打印机。", "添加设备",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                ShowDeviceDialog(null);
                return;
            }

            // 展示可添加的设备列表
            var dialog = new Window
            {
                Title = "添加设备",
                Width = 420,
                Height = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var dlgPanel = new StackPanel { Margin = new Thickness(20) };
            dlgPanel.Children.Add(new TextBlock
            {
                Text = "勾选需要添加的设备：",
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // 设备列表（可滚动）
            var listBox = new ListBox
            {
                BorderThickness = new Thickness(0)
            };

            // Keeps the checkboxes in a separate list so the confirm handler can read their state
            // without going through ListBox items.
            var checks = new List<CheckBox>();
            foreach (var name in candidates)
            {
                var cb = new CheckBox
                {
                    Content = name,
                    IsChecked = false,
                    Margin = new Thickness(4, 6, 4, 6)
                };
                checks.Add(cb);
                listBox.Items.Add(cb);
            }
            dlgPanel.Children.Add(listBox);

            // 手动输入
            var manualBtn = new Button
            {
                Content = "手动输入设备名",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)FindResource("AccentBrush"),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            manualBtn.Click += (_, _) =>
            {
                // The picker is closed before the manual dialog opens so two modal dialogs are
                // never stacked.
                dialog.Close();
                // The manual dialog starts in add mode, the same as the empty-candidate path.
                ShowDeviceDialog(null);
            };
            dlgPanel.Children.Add(manualBtn);

            // 确认
            var confirmBtn = new Button
            {
                Style = (Style)FindResource("PrimaryButton"),
                Content = "添加选中设备",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Adds every checked name, saves, closes the picker, redraws the list and reports how
            // many were added.
            confirmBtn.Click += (_, _) =>
            {
                int added = 0;
                foreach (var cb in checks)
                {
                    // Only checked boxes with non-blank text are saved; candidates were
                    // de-duplicated beforehand, so no duplicate check happens here.
                    if (cb.IsChecked == true && !string.IsNullOrWhiteSpace(cb.Content?.ToString()))
                    {
                        _settings.SharedDevices.Add(cb.Content.ToString()!);
                        added++;
                    }
                }
                // Save runs even when nothing was checked, and the message then reports 0 devices
                // added.
                _settings.Save();
                dialog.Close();
                // Refresh comes after Close so the main view redraws once the picker is gone.
                Refresh();
                NORVALOR.Shared.Controls.AppMessageBox.Show($"已添加 {added} 台设备。", "完成",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            };
            dlgPanel.Children.Add(confirmBtn);

            dialog.Content = dlgPanel;
            // Blocks until the picker is closed, either by confirm, by the manual entry button, or
            // by the window's own close button, which adds nothing.
            dialog.ShowDialog();
        }

        /// <summary>编辑设备</summary>
        private void EditDevice_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the device name set in BuildDeviceRow; a sender without a string Tag is
            // ignored.
            if (sender is Button btn && btn.Tag is string deviceName)
            {
                ShowDeviceDialog(deviceName);
            }
        }

        /// <summary>删除设备</summary>
        private void DeleteDevice_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag check as EditDevice_Click; other senders are ignored.
            if (sender is Button btn && btn.Tag is string deviceName)
            {
                var result = NORVALOR.Shared.Controls.AppMessageBox.Show(
                    $"确定删除共享设备「{deviceName}」吗？",
                    "删除设备",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Any answer but Yes leaves the list and the saved settings unchanged.
                if (result == MessageBoxResult.Yes)
                {
                    // Remove uses the list's default comparison and deletes only the first
                    // matching entry.
                    _settings.SharedDevices.Remove(deviceName);
                    _settings.Save();
                    Refresh();
                }
            }
        }

        /// <summary>
        /// 显示设备编辑对话框（editName 为 null 时表示添加模式）
        /// </summary>
        private void ShowDeviceDialog(string? editName)
        {
            var dialog = new Window
            {
                Title = editName == null ? "添加设备" : "编辑设备",
                Width = 380,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "设备名称：",
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // In edit mode the box starts with the current name; in add mode it starts empty.
            var nameBox = new TextBox
            {
                Text = editName ?? "",
                Height = 34,
                FontSize = 13,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0)
            };
            panel.Children.Add(nameBox);

            var confirmBtn = new Button
            {
                Style = (Style)FindResource("PrimaryButton"),
                Content = editName == null ? "添加" : "保存",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };

            // On a validation failure the handler returns before Close, so the dialog stays open
            // and the user can correct the name.
            confirmBtn.Click += (_, _) =>
            {
                // Trimmed first so a name of only spaces is rejected and surrounding spaces are
                // never saved.
                var name = nameBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    NORVALOR.Shared.Controls.AppMessageBox.Show("设备名称不能为空。", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Edit mode looks up the original name, not the trimmed new one.
                if (editName != null)
                {
                    // 编辑模式
                    var idx = _settings.SharedDevices.IndexOf(editName);
                    if (idx >= 0)
                    {
                        // Renaming skips the duplicate check done in add mode, so an edit can
                        // create a name that already exists in the list.
                        _settings.SharedDevices[idx] = name;
                    }
                }
                else
                {
                    // 添加模式：检查重复
                    if (_settings.SharedDevices.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        NORVALOR.Shared.Controls.AppMessageBox.Show("该设备已存在。", "提示",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _settings.SharedDevices.Add(name);
                }

                // Reached after a successful rename, after an edit whose name was not found, or
                // after an add; it saves, closes the dialog and redraws.
                _settings.Save();
                dialog.Close();
                Refresh();
            };

            panel.Children.Add(confirmBtn);
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// 属性变更通知
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
