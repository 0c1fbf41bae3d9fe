/*
 * Provides a dashboard control whose public setters let its owner push the port, uptimes, client
 * count, client list, service status, cloud state and latency text into named XAML elements. The
 * start/stop button click is forwarded unchanged through ToggleClicked, so the owner decides what
 * a toggle means. SetStartBusy locks the button and port box, and SetRunningUi re-enables the
 * button and unlocks the port box only when stopped. PortText returns the raw box text without
 * parsing it.
 */
using NORVALOR.Host.Server;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;

namespace NORVALOR.Host
{
    public partial class DashboardView : System.Windows.Controls.UserControl
    {
        public DashboardView() => InitializeComponent();

        public string PortText => PortBox.Text;

        public void SetPortText(int port) => PortBox.Text = port.ToString();
        public void SetTotalUptime(string text) => TotalUptimeText.Text = text;
        public void SetSessionUptime(string text) => SessionUptimeText.Text = text;
        public void SetClients(int count) => ClientsText.Text = count.ToString();

        /// <summary>
        /// Rebuilds the list on every call, matching latency by IP; a suffix is added only when a
        /// map is given and holds a non-empty value for that IP.
        /// </summary>
        public void RefreshConnectedClients(IEnumerable<DeviceHeartbeat> devices, IReadOnlyDictionary<string, string> latencyMap = null)
        {
            ClientList.Items.Clear();
            foreach (var d in devices)
            {
                var line = d.Ip;
                if (latencyMap != null && latencyMap.TryGetValue(d.Ip, out var lat) && !string.IsNullOrEmpty(lat))
                    line += "  延迟 " + lat;
                ClientList.Items.Add(line);
            }
        }

        public void SetRunningUi(bool running, string status)
        {
            // When not running, the status argument is ignored and a fixed stopped label is shown.
            StatusText.Text = running ? status : "已停止";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(running
                ? MediaColor.FromRgb(39, 174, 96)
                : MediaColor.FromRgb(226, 92, 92));
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(running
                ? MediaColor.FromRgb(46, 204, 113)
                : MediaColor.FromRgb(226, 92, 92));
            StartBtn.Content = running ? "停止服务" : "启动服务";
            // Undoes the lock from SetStartBusy; the port stays editable only while the service is
            // stopped.
            StartBtn.IsEnabled = true;
            PortBox.IsEnabled = !running;
        }

        public void SetStartBusy(string text)
        {
            StartBtn.Content = text;
            StartBtn.IsEnabled = false;
            PortBox.IsEnabled = false;
        }
        public void SetPortCard(int port) => PortCardText.Text = port.ToString();
        public void SetCloudCard(bool connected)
        {
            CloudCardText.Text = connected ? "已连接" : "未连接";
            // The disconnected fill differs from the stopped status fill.
            CloudDot.Fill = new SolidColorBrush(connected
                ? MediaColor.FromRgb(46, 204, 113)
                : MediaColor.FromRgb(160, 174, 192));
        }
        public void SetLatencyCard(string text) => LatencyCardText.Text = text;

        public event RoutedEventHandler ToggleClicked;
        private void Toggle_Click(object sender, RoutedEventArgs e) => ToggleClicked?.Invoke(sender, e);
    }
}
