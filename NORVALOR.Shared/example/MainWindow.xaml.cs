/*
 * Handles the Connect button of a sample window. It normalizes the typed address, checks host
 * health, posts the login, stores the returned token and user name in the shared Session, then
 * connects the whiteboard with the same host, port and token. A rejected login shows the server
 * error and stops. Any exception marks the host unreachable and reports the session as
 * disconnected.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace NORVALOR.Shared.Example;

/// <summary>连接主机：检查健康、登录取得令牌、交给 Session，再连接白板。</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var uri = new Uri(AddressBox.Text.Contains("://") ? AddressBox.Text.Trim() : "http://" + AddressBox.Text.Trim());
        var host = Session.Host;
        host.FullBase = uri.GetLeftPart(UriPartial.Authority);
        try
        {
            var health = await host.HealthAsync(Environment.MachineName, AccountBox.Text.Trim());
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var resp = await http.PostAsJsonAsync(host.BaseUrl + "/api/auth/login",
                new AuthLoginRequest { Account = AccountBox.Text.Trim(), Password = PasswordBox.Password });
            // The body is parsed whatever the status code; a non-JSON body throws into the catch.
            var reply = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
            if (!reply.TryGetProperty("Ok", out var ok) || !ok.GetBoolean())
            {
                StatusText.Text = "登录失败：" + (reply.TryGetProperty("Error", out var err) ? err.GetString() : resp.StatusCode.ToString());
                return;
            }
            host.SetAuthToken(reply.GetProperty("Token").GetString());
            // A missing or null Name keeps the existing UserName.
            Session.UserName = reply.TryGetProperty("Name", out var name) ? name.GetString() ?? Session.UserName : Session.UserName;
            Session.NotifyConnectionChanged(true);
            Session.Whiteboard.Host = uri.Host;
            Session.Whiteboard.Port = uri.Port;
            Session.Whiteboard.AuthToken = host.AuthToken;
            await Session.Whiteboard.ConnectAsync();
            StatusText.Text = $"已连接 {health.HostName}";
        }
        catch (Exception ex)
        {
            host.IsReachable = false;
            Session.NotifyConnectionChanged(false);
            StatusText.Text = "连接失败：" + ex.Message;
        }
    }
}
