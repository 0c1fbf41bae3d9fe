/*
 * Lets a user edit attendance settings: work start, work end and overtime-start times, whether
 * weekends count as overtime, and whether phones check in by LAN or by a map location. Time
 * choices are half-hour strings that are parsed to TimeSpan values, saved through SettingsService
 * and pushed to the server. Map mode hosts a local HTML page in WebView2. The code calls page
 * functions with ExecuteScriptAsync, and the page sends JSON messages back, which update the pin,
 * radius and status text. Place search calls the AMap text-search REST API and passes the first
 * result to the page. A shared busy flag and a 12-second timer lock the search and locate buttons
 * until a reply or timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

public partial class AttendanceSettingsView : UserControl
{
    /// <summary>
    /// Set before the first await in EnsureMapAsync and cleared only when setup throws;
    /// RunMapScript does nothing until it is true.
    /// </summary>
    private bool _mapInitialized;
    /// <summary>
    /// Stays false until Loaded has filled the controls, so radio Checked events raised earlier do
    /// not toggle panels or start the map.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Shared by search and locate; cleared by a "msg" page message, by the end of
    /// SearchByAmapAsync, or by the busy timer.
    /// </summary>
    private bool _busy;
    private System.Windows.Threading.DispatcherTimer? _busyTimer;

    /// <summary>
    /// Current pin and radius, held in memory; SaveMethod_Click persists them only when map mode is
    /// saved.
    /// </summary>
    private double _lastLat = 39.9042;
    private double _lastLng = 116.4074;
    private int _lastRadius = 300;

    public AttendanceSettingsView()
    {
        InitializeComponent();
        Loaded += OnAttendanceSettingsLoaded;
    }

    private void OnAttendanceSettingsLoaded(object sender, RoutedEventArgs e)
    {
        // One list instance backs all three combos: 48 entries from 00:00 to 23:30.
        var options = BuildTimeOptions();
        WorkStartCombo.ItemsSource = options;
        WorkEndCombo.ItemsSource = options;
        OvertimeStartCombo.ItemsSource = options;
        var settings = SettingsService.Instance;
        // A stored time that is not on the half-hour grid, such as 09:15, leaves the combo empty,
        // so saving reports an invalid time until the user picks one.
        SetTime(WorkStartCombo, settings.WorkStartTime);
        SetTime(WorkEndCombo, settings.WorkEndTime);
        SetTime(OvertimeStartCombo, settings.OvertimeStartTime);
        WeekendOvertimeChk.IsChecked = settings.CountWeekendOvertime;
        AttSettingsStatus.Text = "下拉选择时间，每 30 分钟一档";
        AttSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(140, 148, 160));

        // 初始化方式设置
        _lastLat = settings.MapCheckinLatitude;
        _lastLng = settings.MapCheckinLongitude;
        _lastRadius = settings.MapCheckinRadiusMeters;
        RadiusBox.Text = _lastRadius.ToString();
        // Set before the radio is checked so that its Checked handler runs and, in map mode, shows
        // the panel and starts the map.
        _initialized = true;
        if (settings.AttendanceMethod == AttendanceMethodKind.Map)
            MethodMapRadio.IsChecked = true;
        else
            MethodLanRadio.IsChecked = true;

        // 异步校验服务器的打卡时间/加班起算配置（刚打开设置时立刻算考勤用的是服务器值）
        _ = CheckServerAttSettingsAsync();
    }

    private async Task CheckServerAttSettingsAsync()
    {
        try
        {
            await Task.Delay(200); // 让页面先渲染出来
            var local = SettingsService.Instance;
            // Local values are formatted the same way as in the push (for example 9h becomes
            // "09:00") so they can be compared with the server strings as text.
            var localWorkStart = FormatTime(local.WorkStartTime);
            var localWorkEnd = FormatTime(local.WorkEndTime);
            var localOvertime = FormatTime(local.OvertimeStartTime);
            var resp = await NorvalorApiClient.Instance.GetAttendanceSettingsAsync();
            // With no response there is nothing to compare, so the grey hint stays.
            if (resp == null) return;
            if (resp.WorkStartTime != localWorkStart ||
                resp.WorkEndTime != localWorkEnd ||
                resp.OvertimeStartTime != localOvertime)
            {
                AttSettingsStatus.Text =
                    $"注意：服务器当前为 上班 {resp.WorkStartTime} · 下班 {resp.WorkEndTime} · {resp.OvertimeStartTime} 之后计加班，" +
                    $"与本机不同；点击「保存」即以本机设置为准覆盖服务器";
                AttSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(197, 120, 0)); // 橙色
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
    }

    private void MethodRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        var showMap = MethodMapRadio?.IsChecked == true;
        if (MapConfigPanel != null) MapConfigPanel.Visibility = showMap ? Visibility.Visible : Visibility.Collapsed;
        if (MethodStatus != null) MethodStatus.Text = showMap ? "手机需进入指定位置范围才能打卡" : "手机需连接单位局域网才能打卡";
        // Safe to call on every switch to map mode, because EnsureMapAsync returns at once after
        // its first run.
        if (showMap) _ = EnsureMapAsync();
    }

    private void SaveMethod_Click(object sender, RoutedEventArgs e)
    {
        var s = SettingsService.Instance;
        var isMap = MethodMapRadio.IsChecked == true;
        s.AttendanceMethod = isMap ? AttendanceMethodKind.Map : AttendanceMethodKind.Lan;
        // In LAN mode the stored map centre and radius are left as they were.
        if (isMap)
        {
            s.MapCheckinLatitude = _lastLat;
            s.MapCheckinLongitude = _lastLng;
            s.MapCheckinRadiusMeters = _lastRadius;
        }
        // The key box is saved whichever method is chosen.
        s.MapSearchKey = MapSearchKeyBox.Password?.Trim() ?? "";
        s.Save();
        MethodStatus.Text = "已保存：" + (isMap ? "地图打卡" : "连接局域网打卡");
        MethodStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52));
    }

    private async Task EnsureMapAsync()
    {
        // The flag is raised before awaiting so a second call during setup does not start setup
        // again; the catch clears it so a later switch can retry.
        if (_mapInitialized) return;
        _mapInitialized = true;
        try
        {
            await MapWebView.EnsureCoreWebView2Async();
            var core = MapWebView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.PermissionRequested += (s, e) =>
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            core.PermissionRequested += (_, e) =>
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            core.WebMessageReceived += OnWebMessage;
            core.NavigationCompleted += OnMapNavigationCompleted;

            // The page is looked for under the application's base directory.
            var htmlPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Map", "map.html");
            if (File.Exists(htmlPath))
            {
                core.Navigate("file:///" + htmlPath.Replace('\\', '/'));
            }
            else
            {
                MapStatus.Text = "地图资源缺失：" + htmlPath;
            }
        }
        catch (Exception ex)
        {
            MapStatus.Text = "地图加载失败：" + ex.Message;
            _mapInitialized = false;
        }
    }

    /// <summary>
    /// Runs after each navigation of the page, and each time it reloads the pin from saved
    /// settings, which drops any unsaved pin or radius.
    /// </summary>
    private async void OnMapNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            MapStatus.Text = "地图页面加载失败，请检查网络后重试";
            return;
        }

        var s = SettingsService.Instance;
        _lastLat = s.MapCheckinLatitude;
        _lastLng = s.MapCheckinLongitude;
        _lastRadius = s.MapCheckinRadiusMeters;
        RadiusBox.Text = _lastRadius.ToString();
        MapSearchKeyBox.Password = s.MapSearchKey ?? "";

        try
        {
            // ToJs writes invariant round-trip text, so a decimal comma from the user's culture
            // never enters the script.
            await MapWebView.ExecuteScriptAsync($"setPin({ToJs(_lastLat)}, {ToJs(_lastLng)}, {_lastRadius})");
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }

        UpdateMapStatus(_lastLat, _lastLng, _lastRadius);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The page posts objects with a "type" field; messages without one are ignored.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl)) return;
            var type = typeEl.GetString();

            if (type == "coords")
            {
                // The page sends lat and lng as strings and the radius as an integer. A missing or
                // malformed field throws, and the catch swallows it, so fields assigned before the
                // failure keep their new values.
                _lastLat = double.Parse(root.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture);
                _lastLng = double.Parse(root.GetProperty("lng").GetString()!, CultureInfo.InvariantCulture);
                _lastRadius = root.GetProperty("radius").GetInt32();
                UpdateMapStatus(_lastLat, _lastLng, _lastRadius);
            }
            else if (type == "msg")
            {
                MapStatus.Text = root.GetProperty("text").GetString() ?? "";
                // The page reports the locateMe result as a "msg", so it ends the busy state.
                if (_busy) SetBusy(false);
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
    }

    // ---------------------------------------------------------------
    // 地址搜索
    // ---------------------------------------------------------------
    private void SearchPlace_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var q = PlaceSearchBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(q)) { MapStatus.Text = "请输入要搜索的位置"; return; }

        var liveKey = MapSearchKeyBox.Password?.Trim() ?? "";
        // With no key the search is not sent; picking a point on the map still works.
        if (string.IsNullOrEmpty(liveKey))
        {
            MapStatus.Text = "未配置高德 Key：可直接点击地图选择打卡位置；搜索需先填写上方「高德 Key」";
            return;
        }

        var settings = SettingsService.Instance;
        // A key typed into the box is persisted on first use, so a separate save is not needed.
        if (settings.MapSearchKey != liveKey)
        {
            settings.MapSearchKey = liveKey;
            settings.Save();
        }

        SetBusy(true);
        // Not awaited; SearchByAmapAsync clears the busy state itself when it finishes.
        _ = SearchByAmapAsync(q, liveKey);
    }

    private void PlaceSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SearchPlace_Click(sender, e);
    }

    private void LocateMe_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        // Busy ends when the page replies with a "msg", or when the 12-second timer fires.
        RunMapScript("locateMe()");
    }

    private async Task SearchByAmapAsync(string q, string key)
    {
        string resultJs;
        try
        {
            // offset=1 and page=1 ask for a single result, the only one used.
            var url =
                $"https://restapi.amap.com/v3/place/text?key={Uri.EscapeDataString(key)}" +
                $"&keywords={Uri.EscapeDataString(q)}&extensions=base&offset=1&page=1";
            // A new client per search with an 8-second limit; a timeout throws and is handled in
            // the catch below like any other failure.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Add("User-Agent", "NORVALOR.Client/1.0");
            var resp = await http.GetStringAsync(url);
            // The logged response is cut to its first 300 characters.
            ClientDiagnostics.Log("info", $"地图搜索 q={q} resp={resp.Substring(0,Math.Min(300,resp.Length))}");
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            var status = root.GetProperty("status").GetString();
            // Any status other than "1" is an error; info and infocode are read only if present.
            if (status != "1")
            {
                var info = root.TryGetProperty("info", out var infoEl) ? infoEl.GetString() : "";
                var infocode = root.TryGetProperty("infocode", out var icEl) ? icEl.GetString() : "";
                info ??= "";
                // For example, info "INVALID_USER_KEY" with no infocode becomes the translated
                // invalid-key text with no bracketed code.
                var msg = TranslateAmapError(info) + (string.IsNullOrEmpty(infocode) ? "" : $"（{infocode}）");
                // applySearchResult takes (ok, name, lat, lng, error). On a service error, the
                // translated message goes in the error slot and the name slot is left empty.
                resultJs = $"applySearchResult(false,'',0,0,'{EscapeJs(msg)}')";
            }
            else
            {
                var pois = root.GetProperty("pois");
                if (pois.GetArrayLength() == 0)
                {
                    resultJs = "applySearchResult(false,'',0,0,'未找到该位置，试试输入更详细的关键词')";
                }
                else
                {
                    var poi = pois[0];
                    var name = poi.GetProperty("name").GetString() ?? q;
                    var location = poi.GetProperty("location").GetString() ?? "";
                    // The location field is "lng,lat", so "116.48,39.99" gives lng 116.48 and lat
                    // 39.99, which are passed into the script as raw number text; a missing part
                    // falls back to "0".
                    var parts = location.Split(',');
                    var lng = parts.Length > 0 ? parts[0] : "0";
                    var lat = parts.Length > 1 ? parts[1] : "0";
                    resultJs = $"applySearchResult(true,'{EscapeJs(name)}',{lat},{lng},'')";
                }
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", $"地图搜索异常: {ex}");
            resultJs = $"applySearchResult(false,'',0,0,'{EscapeJs("搜索失败：" + ex.Message)}')";
        }
        try
        {
            // The result is dropped if the WebView core is not ready.
            if (MapWebView?.CoreWebView2 != null)
                await MapWebView.CoreWebView2.ExecuteScriptAsync(resultJs);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
        // Runs on success, error and exception, so the buttons unlock after every search.
        if (_busy) SetBusy(false);
    }

    /// <summary>
    /// Known service codes get a local message, an empty code becomes a generic failure, and any
    /// other code is shown unchanged.
    /// </summary>
    private static string TranslateAmapError(string code) => code switch
    {
        "INVALID_USER_KEY" => "高德 Key 无效或未生效",
        "USERKEY_PLAT_NOMATCH" => "Key 类型不匹配，需使用「Web 服务」类型 Key",
        "INSUFFICIENT_PRIVILEGES" => "Key 权限不足",
        "DAILY_QUERY_OVER_LIMIT" => "当日搜索配额已用完",
        "OVER_QPS_LIMIT" => "请求过于频繁，请稍后再试",
        "TIME_NOT_MATCH" => "请求时间校验失败",
        "" => "搜索失败",
        _ => code
    };

    private void SaveMapKey_Click(object sender, RoutedEventArgs e)
    {
        SettingsService.Instance.MapSearchKey = MapSearchKeyBox.Password?.Trim() ?? "";
        SettingsService.Instance.Save();
        MapStatus.Text = "高德 Key 已保存，现在可以搜索了";
    }

    private void ApplyRadius_Click(object sender, RoutedEventArgs e)
    {
        // Accepts whole metres from 10 to 5000 only; "9", "5001" or "abc" leave the radius
        // unchanged.
        if (!int.TryParse(RadiusBox.Text?.Trim(), out var r) || r < 10 || r > 5000)
        {
            MapStatus.Text = "范围请输入 10~5000 之间的数字（米）";
            return;
        }
        // Kept in memory only; it reaches settings when SaveMethod_Click runs in map mode.
        _lastRadius = r;
        RunMapScript($"setRadius({r})");
        MapStatus.Text = $"打卡范围已更新为 {r} 米";
    }

    /// <summary>
    /// Search and locate share one busy state, so starting either locks both buttons.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (busy)
        {
            SearchIcon.Opacity = 0.25;
            SearchSpin.Visibility = Visibility.Visible;
            SearchBtn.IsEnabled = false;
            LocateIcon.Opacity = 0.25;
            LocateSpin.Visibility = Visibility.Visible;
            LocateBtn.IsEnabled = false;

            // Started with isControllable true so the later Stop calls on the same elements can
            // halt it.
            var sb = (System.Windows.Media.Animation.Storyboard)FindResource("IconSpinAnim");
            sb.Begin(SearchSpin, true);
            sb.Begin(LocateSpin, true);

            // 兜底：防止 JS 未返回时按钮永久卡住
            if (_busyTimer == null)
            {
                // Created once with a single Tick handler and reused on each later call.
                _busyTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(12)
                };
                _busyTimer.Tick += (_, _) =>
                {
                    SetBusy(false);
                    MapStatus.Text = "操作超时，请重试";
                };
            }
            // Stop then Start resets the 12-second countdown on every busy start.
            _busyTimer.Stop();
            _busyTimer.Start();
        }
        else
        {
            SearchIcon.Opacity = 1;
            SearchSpin.Visibility = Visibility.Collapsed;
            SearchBtn.IsEnabled = true;
            LocateIcon.Opacity = 1;
            LocateSpin.Visibility = Visibility.Collapsed;
            LocateBtn.IsEnabled = true;

            var sb = (System.Windows.Media.Animation.Storyboard)FindResource("IconSpinAnim");
            sb.Stop(SearchSpin);
            sb.Stop(LocateSpin);
            _busyTimer?.Stop();
        }
    }

    /// <summary>
    /// Unlike ApplyRadius_Click, invalid input is quietly reverted to the last accepted radius
    /// instead of showing a message.
    /// </summary>
    private void RadiusBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(RadiusBox.Text, out var v) && v >= 10 && v <= 5000)
        {
            _lastRadius = v;
            RunMapScript($"setRadius({v})");
        }
        else RadiusBox.Text = _lastRadius.ToString();
    }

    /// <summary>
    /// Fire-and-forget; calls before the map is set up are dropped, and script errors are
    /// swallowed.
    /// </summary>
    private async void RunMapScript(string js)
    {
        if (!_mapInitialized) return;
        try { await MapWebView.ExecuteScriptAsync(js); }
        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
    }

    /// <summary>
    /// Prepares text for a single-quoted JS literal: backslashes and quotes are escaped and line
    /// breaks removed, so O'Brien becomes O\'Brien.
    /// </summary>
    private static string EscapeJs(string s) => s
        .Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");

    private static string ToJs(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    private void UpdateMapStatus(double lat, double lng, int radius)
    {
        MapStatus.Text =
            $"打卡中心：{lat.ToString("F6", CultureInfo.InvariantCulture)}, {lng.ToString("F6", CultureInfo.InvariantCulture)} · 打卡范围 {radius} 米 · 点击地图可重新选点";
    }

    /// <summary>
    /// All three combos must hold a selected string that TryParseTime accepts, or nothing is saved.
    /// </summary>
    private async void SaveAttSettings_Click(object sender, RoutedEventArgs e)
    {
        if (WorkStartCombo.SelectedItem is not string wsText ||
            WorkEndCombo.SelectedItem is not string weText ||
            OvertimeStartCombo.SelectedItem is not string otText ||
            !TryParseTime(wsText, out var workStart) ||
            !TryParseTime(weText, out var workEnd) ||
            !TryParseTime(otText, out var overtimeStart))
        {
            AttSettingsStatus.Text = "请从下拉选择有效时间";
            AttSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(217, 45, 32));
            return;
        }

        var settings = SettingsService.Instance;
        settings.WorkStartTime = workStart;
        settings.WorkEndTime = workEnd;
        settings.OvertimeStartTime = overtimeStart;
        settings.CountWeekendOvertime = WeekendOvertimeChk.IsChecked == true;
        // Saved locally before the push, so a failed push still keeps the local values.
        settings.Save();

        var weekendText = settings.CountWeekendOvertime ? "周六/周日计加班" : "周六/周日不计加班";

        // 同步到主机，让移动端的考勤(单位上下班/加班起算时间)也走这套配置
        var ok = await NorvalorApiClient.Instance.PushAttendanceSettingsAsync(
            FormatTime(workStart),
            FormatTime(workEnd),
            FormatTime(overtimeStart),
            settings.CountWeekendOvertime);

        // Green when the server accepted the push; orange when only the local copy changed.
        AttSettingsStatus.Text = ok
            ? $"已保存并同步服务器：上班 {wsText} · 下班 {weText} · {otText} 之后计加班 · {weekendText}"
            : $"已保存到本机：上班 {wsText} · 下班 {weText} · {otText} 之后计加班 · {weekendText}（主机未连上，手机端暂按服务器原设置判定加班）";
        AttSettingsStatus.Foreground = new System.Windows.Media.SolidColorBrush(
            ok ? System.Windows.Media.Color.FromRgb(22, 101, 52) : System.Windows.Media.Color.FromRgb(197, 120, 0));
    }

    /// <summary>
    /// Selects by exact string, or clears the selection when the time is not one of the options.
    /// </summary>
    private static void SetTime(ComboBox cb, TimeSpan t)
    {
        var formatted = FormatTime(t);
        var matched = cb.Items.OfType<string>().Contains(formatted) ? formatted : null;
        cb.SelectedItem = matched;
    }

    private static List<string> BuildTimeOptions()
    {
        var list = new List<string>(48);
        for (var h = 0; h < 24; h++)
        {
            for (var m = 0; m < 60; m += 30)
            {
                list.Add($"{h:D2}:{m:D2}");
            }
        }
        return list;
    }

    /// <summary>
    /// Hours come from TotalHours, so 9:30 gives "09:30", but a span of one day and two hours gives
    /// "26:00", which matches no option.
    /// </summary>
    private static string FormatTime(TimeSpan t) => $"{(int)t.TotalHours:D2}:{t.Minutes:D2}";

    /// <summary>
    /// Accepts one- or two-digit hours, so "9:30" parses to 09:30, while "24:00" and "12:60" fail
    /// the range check.
    /// </summary>
    private static bool TryParseTime(string text, out TimeSpan result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var m = Regex.Match(text.Trim(), @"^(\d{1,2}):(\d{2})$");
        if (!m.Success)
        {
            return false;
        }

        var h = int.Parse(m.Groups[1].Value);
        var min = int.Parse(m.Groups[2].Value);
        if (h is < 0 or > 23 || min is < 0 or > 59)
        {
            return false;
        }

        result = new TimeSpan(h, min, 0);
        return true;
    }
}
