/*
 * Shows attendance punches as one row per person per day, and on a second panel totals approved
 * overtime and time-off vouchers per applicant. RefreshRecords fetches records and time settings
 * from the host in parallel and keeps the records newest-first in _allRecords. It then rebuilds
 * the department and member drop-downs and calls ApplyFilters, which filters by own-only mode,
 * date, department and member before BuildDailySummary derives check-in, check-out, overtime and
 * work hours. The overtime panel is computed locally from AppDataService vouchers and fills
 * _overtimeDetails for the double-click detail window. A 15-second timer refreshes whichever panel
 * is visible, and ShowRecords/ShowOvertime set own-only mode before switching panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NORVALOR.Shared.Controls;
using Microsoft.Win32;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

public partial class AttendanceView : UserControl
{
    // 自动刷新：固定 15s 一次（静默拉取，失败不影响当前显示）。
    private System.Windows.Threading.DispatcherTimer? _autoRefreshTimer;
    /// <summary>
    /// Last successful sync, newest first; a failed sync leaves it untouched so the grid keeps
    /// showing the previous data.
    /// </summary>
    private readonly List<LanCollab.Desktop.Services.AttendanceRecordItem> _allRecords = new();
    /// <summary>
    /// Rows currently bound to the grid and used by export; every ApplyFilters call rebuilds them.
    /// </summary>
    private readonly List<AttendanceDailyRow> _dailyRows = new();
    /// <summary>
    /// Both account and name keys point to the trimmed department, case-insensitively; a later
    /// person with the same key overwrites an earlier entry.
    /// </summary>
    private readonly Dictionary<string, string> _deptByKey = new(StringComparer.OrdinalIgnoreCase);
    // 加班明细：申请人（姓名或账号）→ 该人的加班/调休明细（用于双击成员行查看）
    private readonly Dictionary<string, List<OvertimeDetail>> _overtimeDetails = new();
    /// <summary>
    /// Defaults that apply only until LoadTimeSettings runs on the first refresh.
    /// </summary>
    private TimeSpan _workStartTime = TimeSpan.FromHours(9);
    private TimeSpan _workEndTime = TimeSpan.FromHours(18);
    private TimeSpan _overtimeStartTime = TimeSpan.FromHours(18);
    /// <summary>
    /// When false, Saturday and Sunday rows get no overtime even if check-out is past the overtime
    /// start.
    /// </summary>
    private bool _countWeekendOvertime = true;

    public AttendanceView()
    {
        InitializeComponent();
        Loaded += AttendanceView_Loaded;
        // Loaded creates a new timer each time it fires, so stopping here keeps a detached view
        // from refreshing in the background.
        Unloaded += (_, _) => { _autoRefreshTimer?.Stop(); };
    }

    // ── 「仅看自己」时只统计当前登录人 ──
    private bool _onlyMine;
    /// <summary>
    /// Filled only by SetMineMode in own-only mode and null otherwise; IsMine reads them.
    /// </summary>
    private string? _myName;
    private string? _myAccount;

    private void AttendanceView_Loaded(object sender, RoutedEventArgs e)
    {
        // Placeholder sources give the combos a selection before the first sync; BuildDeptFilter
        // and BuildMemberFilter replace them later.
        if (MemberFilter.ItemsSource == null)
        {
            MemberFilter.ItemsSource = new List<string> { "全部成员" };
            MemberFilter.SelectedIndex = 0;
        }
        if (DeptFilter.ItemsSource == null)
        {
            DeptFilter.ItemsSource = new List<string> { "全部部门" };
            DeptFilter.SelectedIndex = 0;
        }

        BuildDeptFilter();
        RefreshRecords();

        // 15 秒静默自动刷新：拉当前明细（考勤 / 加班 / 调休），用于在线多端协同查看
        _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Refreshes only the visible panel; if neither panel is visible the tick does nothing.
        _autoRefreshTimer.Tick += (_, _) =>
        {
            if (RecordsPanel.Visibility == Visibility.Visible) RefreshRecords();
            else if (OvertimePanel.Visibility == Visibility.Visible) RefreshOvertime();
        };
        _autoRefreshTimer.Start();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Selection and date changes raised before the view is loaded are ignored; the Loaded
        // handler runs the first filter pass instead.
        if (IsLoaded) ApplyFilters();
    }

    /// <summary>
    /// Exceptions are caught inside, which matters for an async void method because an escaping
    /// exception could not be observed by any caller.
    /// </summary>
    private async void RefreshRecords()
    {
        try
        {
            StatusText.Text = "正在同步…";

            // Both requests start before anything is awaited, so they run concurrently; the later
            // awaits only read results from tasks that are already complete.
            var recordsTask = NorvalorApiClient.Instance.GetAttendanceRecordsAsync();
            var settingsTask = NorvalorApiClient.Instance.GetAttendanceSettingsAsync();
            await Task.WhenAll(recordsTask, settingsTask);

            var response = await recordsTask;
            var settings = await settingsTask;
            // Settings are applied before the null check on records, so updated times take effect
            // even when the record fetch fails.
            LoadTimeSettings(settings);

            // A null response is treated as the host being unreachable; the old records are
            // re-filtered so the grid matches the current filter controls.
            if (response == null)
            {
                ClientDiagnostics.Log("warn", "[考勤] 考勤记录同步失败：无法连接主机");
                StatusText.Text = "无法连接主机，考勤记录同步失败";
                StatsText.Text = _allRecords.Count == 0 ? "暂无考勤记录" : "显示最近一次已同步的数据";
                ApplyFilters();
                return;
            }

            _allRecords.Clear();
            if (response.Records != null)
            {
                // Ordering compares the Time values as text rather than as parsed dates.
                _allRecords.AddRange(response.Records.OrderByDescending(r => r.Time));
            }

            StatusText.Text = "";
            // Departments come from the people list and members from the new records, so both
            // lists are rebuilt after every successful sync.
            BuildDeptFilter();
            BuildMemberFilter();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", $"[考勤] 考勤记录加载失败: {ex.Message}");
            StatusText.Text = $"加载失败：{ex.Message}";
        }
    }

    private void LoadTimeSettings(LanCollab.Desktop.Services.AttendanceSettingsResponse? settings)
    {
        if (settings != null)
        {
            TimeSpan.TryParse(settings.WorkStartTime, out _workStartTime);
            TimeSpan.TryParse(settings.WorkEndTime, out _workEndTime);
            TimeSpan.TryParse(settings.OvertimeStartTime, out _overtimeStartTime);
            _countWeekendOvertime = settings.CountWeekendOvertime;
        }
        else
        {
            // A null settings response falls back to the locally stored work times.
            var s = SettingsService.Instance;
            _workStartTime = s.WorkStartTime;
            _workEndTime = s.WorkEndTime;
            _overtimeStartTime = s.OvertimeStartTime;
            _countWeekendOvertime = s.CountWeekendOvertime;
        }
    }

    // ── 下拉筛选（普通 ComboBox：已选中部门/姓名时保留当前选择，其余情况回到「全部」） ──
    private void BuildDeptFilter()
    {
        // The current choice is captured before ItemsSource is replaced, because replacing the
        // source clears the selection.
        var current = DeptFilter.SelectedItem as string;
        _deptByKey.Clear();

        var depts = new List<string> { "全部部门" };
        foreach (var p in AppDataService.Instance.People)
        {
            if (string.IsNullOrWhiteSpace(p.Department)) continue;
            var dept = p.Department.Trim();
            if (!string.IsNullOrWhiteSpace(p.Account)) _deptByKey[p.Account] = dept;
            if (!string.IsNullOrWhiteSpace(p.Name)) _deptByKey[p.Name] = dept;
            if (!depts.Contains(dept)) depts.Add(dept);
        }
        // Sorting starts at index 1 so the all-departments entry stays first; with no departments
        // the count is 0 and nothing is sorted.
        depts.Sort(1, depts.Count - 1, StringComparer.OrdinalIgnoreCase);

        DeptFilter.ItemsSource = depts;
        // A department that no longer exists falls back to the all-departments entry.
        DeptFilter.SelectedItem = depts.Contains(current) ? current : "全部部门";
    }

    private void BuildMemberFilter()
    {
        var current = MemberFilter.SelectedItem as string;
        var members = new List<string> { "全部成员" };
        // Entries read "Name (acct)", or just the account when the name is blank; ApplyFilters
        // splits this text back apart.
        members.AddRange(_allRecords
            .Select(r => string.IsNullOrWhiteSpace(r.Name) ? r.Account : $"{r.Name} ({r.Account})")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase));

        MemberFilter.ItemsSource = members;
        MemberFilter.SelectedItem = members.Contains(current) ? current : "全部成员";
    }

    private void ApplyFilters()
    {
        var from = StartDatePicker.SelectedDate?.Date;
        // The end bound is the next midnight after the chosen end date and is exclusive, so every
        // punch on the end date itself still passes.
        var to = EndDatePicker.SelectedDate?.Date.AddDays(1);
        var dept = DeptFilter.SelectedItem as string;
        var member = MemberFilter.SelectedItem as string;

        IEnumerable<LanCollab.Desktop.Services.AttendanceRecordItem> filtered = _allRecords;

        if (_onlyMine) filtered = filtered.Where(IsMine);

        // When either bound is set, records whose Time fails to parse are dropped.
        if (from.HasValue) filtered = filtered.Where(r => DateTime.TryParse(r.Time, out var t) && t >= from.Value);
        if (to.HasValue) filtered = filtered.Where(r => DateTime.TryParse(r.Time, out var t) && t < to.Value);

        // ComboBox 选择的筛选值，「全部部门/全部成员」表示不按该维度过滤
        if (!_onlyMine && dept is { } && dept != "全部部门") filtered = filtered.Where(r => GetDept(r) == dept);

        if (!_onlyMine && member is { } && member != "全部成员")
        {
            // "Name (acct)" becomes "Name" and is matched on Name; a bare account such as "acct"
            // is matched on both Name and Account.
            var name = member.Contains(" (") ? member[..member.IndexOf(" (", StringComparison.Ordinal)] : member;
            filtered = filtered.Where(r => r.Name == name || r.Account == member);
        }

        // 汇总为每人每天一行
        _dailyRows.Clear();
        // Materialised once, because BuildDailySummary enumerates the records several times.
        _dailyRows.AddRange(BuildDailySummary(filtered.ToList()));

        // Resetting to null forces the grid to re-read the same list instance after it has been
        // cleared and refilled.
        RecordsGrid.ItemsSource = null;
        RecordsGrid.ItemsSource = _dailyRows;

        UpdateStats(_dailyRows);
    }

    private bool IsMine(LanCollab.Desktop.Services.AttendanceRecordItem r)
    {
        // Account is tried before name, both case-insensitively; blank identity values match
        // nothing.
        if (!string.IsNullOrWhiteSpace(_myAccount) && string.Equals(r.Account, _myAccount, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(_myName) && string.Equals(r.Name, _myName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private string GetDept(LanCollab.Desktop.Services.AttendanceRecordItem r)
    {
        if (!string.IsNullOrWhiteSpace(r.Account) && _deptByKey.TryGetValue(r.Account, out var d1)) return d1;
        if (!string.IsNullOrWhiteSpace(r.Name) && _deptByKey.TryGetValue(r.Name, out var d2)) return d2;
        return "";
    }

    /// <summary>
    /// One row per date, account and name. Check-out may come from an early-morning punch on the
    /// next day, shifted past 1440 minutes so hours can be measured across midnight.
    /// </summary>
    private List<AttendanceDailyRow> BuildDailySummary(List<LanCollab.Desktop.Services.AttendanceRecordItem> records)
    {
        var result = new List<AttendanceDailyRow>();
        // The key uses the first 10 characters of Time as the date. The next-day lookup builds its
        // key as yyyy-MM-dd, so it finds neighbours only when Time starts in that form.
        var groups = records
            .Where(r => DateTime.TryParse(r.Time, out _))
            .GroupBy(r => new { Date = r.Time[..10], r.Account, r.Name })
            .ToList();

        foreach (var g in groups)
        {
            // If the date prefix does not parse, the row is never treated as a weekend and no
            // next-day lookup is made.
            DateTime? dayDate = DateTime.TryParse(g.Key.Date, out var dd) ? dd : null;
            var dayRecords = g.Select(r => new { Raw = r, Time = DateTime.Parse(r.Time) }).ToList();

            // 判断是否周末
            bool isWeekend = dayDate.HasValue && (dayDate.Value.DayOfWeek == DayOfWeek.Saturday || dayDate.Value.DayOfWeek == DayOfWeek.Sunday);

            var account = g.Key.Account ?? "";

            // 上班时间：当天最早一条类型为「上班」的打卡。
            var firstIn = dayRecords.Where(x => x.Raw.Type == "上班").OrderBy(x => x.Time).FirstOrDefault();
            var checkIn = firstIn?.Time.ToString("HH:mm") ?? "";

            // 下班时间：当天上班之后最晚的一条「下班」打卡。
            int? checkOutMin = null;
            if (firstIn != null)
            {
                // Minutes since midnight with seconds dropped; 09:05 becomes 545.
                int inMin = firstIn.Time.Hour * 60 + firstIn.Time.Minute;
                foreach (var x in dayRecords.Where(x => x.Raw.Type == "下班"))
                {
                    int? candidate = x.Time.Hour * 60 + x.Time.Minute;
                    // Only check-out punches at or after the check-in minute count, and the latest
                    // one wins.
                    if (candidate >= inMin && (checkOutMin == null || candidate > checkOutMin)) checkOutMin = candidate;
                }
                // 跨零点下班：次日起「上班」前若有「下班」，折算为当天 24:xx 以后（用于出勤小时计算）；
                // 次日若又打下一上班卡，此笔必须排除，否则会算成通宵、出现大额加班。
                if (dayDate.HasValue)
                {
                    var nextKey = dayDate.Value.AddDays(1).ToString("yyyy-MM-dd");
                    // The next day is matched on account only, so the first group for that account
                    // is used whatever its name.
                    var nextDay = groups.FirstOrDefault(o => o.Key.Date == nextKey && (o.Key.Account ?? "") == account);
                    if (nextDay != null)
                    {
                        var workStartMin = _workStartTime.Hours * 60 + _workStartTime.Minutes;
                        foreach (var o in nextDay)
                        {
                            if (o.Type != "下班") continue;
                            if (!DateTime.TryParse(o.Time, out var nextOutTime)) continue;
                            int nextOutMin = nextOutTime.Hour * 60 + nextOutTime.Minute;
                            // Only check-out punches before the next day's work start qualify.
                            // With a 09:00 start (540), a 01:30 punch (90) becomes 1440 + 90 =
                            // 1530 and beats any same-day check-out.
                            if (nextOutMin >= workStartMin) continue;
                            // Times are compared as text; a next-day check-in earlier than this
                            // check-out means the check-out closes that new shift, so it is
                            // skipped.
                            bool nextDutyIn = nextDay.Any(x => x.Type == "上班" && x.Time.CompareTo(o.Time) < 0);
                            if (nextDutyIn) continue;
                            int nextOut = 1440 + nextOutMin;
                            if (checkOutMin == null || nextOut > checkOutMin) checkOutMin = nextOut;
                        }
                    }
                }
            }
            var checkOut = "";
            if (checkOutMin.HasValue)
            {
                // Minutes are reduced modulo 1440 for display and marked as next day: 1530 shows
                // as 次日01:30.
                checkOut = (checkOutMin.Value >= 1440 ? "次日" : "") + TimeSpanToHm(TimeSpan.FromMinutes(checkOutMin.Value % 1440));
            }

            // 加班（过夜倒班：加班段 18:00→次日；出勤小时仍按自然日 开始~结束 计算）
            var otHrH = _overtimeStartTime.Hours; var otHrM = _overtimeStartTime.Minutes;
            int overtimeStartMin = otHrH * 60 + otHrM;
            string otStart = "", otEnd = "";
            double ot = 0;
            string otText = "—";
            // Overtime is always measured from the configured overtime start, not from check-in.
            // With an 18:00 start (1080) and check-out at 1530, (1530 − 1080) / 60 gives 7.5
            // hours.
            if (firstIn != null && checkOutMin.HasValue && checkOutMin.Value > overtimeStartMin)
            {
                if (_countWeekendOvertime || !isWeekend)
                {
                    otStart = TimeSpanToHm(_overtimeStartTime);
                    otEnd = checkOut;
                    ot = Math.Round((checkOutMin.Value - overtimeStartMin) / 60.0, 1);
                    otText = $"{ot:0.#}小时";
                }
            }

            // 出勤小时数（次日下班时 1440+ 折算，按自然日差求出勤）
            double workH = 0;
            string workText = "—";
            // Work hours are check-out minus check-in with no break deducted, floored at 0 and
            // rounded to one decimal. For example, 545 to 1530 gives 985 minutes, or 16.4 hours.
            if (firstIn != null && checkOutMin.HasValue)
            {
                int inM = firstIn.Time.Hour * 60 + firstIn.Time.Minute;
                int diff = checkOutMin.Value - inM;
                if (diff < 0) diff = 0;
                workH = Math.Round(diff / 60.0, 1);
                workText = $"{workH:0.#}小时";
            }

            // Department is looked up from the first record of the group.
            var first = dayRecords.First();
            result.Add(new AttendanceDailyRow
            {
                Date = g.Key.Date,
                Name = string.IsNullOrWhiteSpace(g.Key.Name) ? "—" : g.Key.Name,
                Account = g.Key.Account ?? "",
                Department = GetDept(first.Raw),
                CheckInTime = checkIn,
                CheckOutTime = checkOut,
                OvertimeStartTime = otStart,
                OvertimeEndTime = otEnd,
                WorkHours = workText,
                OvertimeHours = otText,
                WorkHoursValue = workH,
                OvertimeHoursValue = ot
            });
        }

        // Newest date first as text, then name ignoring case.
        return result.OrderByDescending(r => r.Date).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Hours come from TotalHours, so 25 hours 10 minutes prints as 25:10; check-out minutes are
    /// reduced modulo 1440 before reaching here.
    /// </summary>
    private static string TimeSpanToHm(TimeSpan ts) => $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}";

    private void UpdateStats(List<AttendanceDailyRow> rows)
    {
        // An empty result distinguishes having no data at all from a filter that excludes
        // everything.
        if (rows.Count == 0)
        {
            StatsText.Text = _allRecords.Count == 0 ? "暂无考勤记录" : "当前筛选条件下没有记录";
            return;
        }

        // Counts rows whose date falls in the current local calendar month.
        var thisMonth = rows.Count(r =>
        {
            if (!DateTime.TryParse(r.Date, out var d)) return false;
            return d.Year == DateTime.Now.Year && d.Month == DateTime.Now.Month;
        });

        // People are counted by distinct account text, case-sensitively.
        var staffCount = rows.Select(r => r.Account).Distinct().Count();
        var totalWork = rows.Sum(r => r.WorkHoursValue);
        var totalOt = rows.Sum(r => r.OvertimeHoursValue);
        StatsText.Text = $"共 {rows.Count} 天 · 覆盖 {staffCount} 人 · 出勤 {totalWork:0.#}小时 · 加班 {totalOt:0.#}小时 · 本月 {thisMonth} 天";
    }

    private void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
        // Export writes exactly the filtered daily rows currently shown.
        if (_dailyRows.Count == 0)
        {
            AppMessageBox.Show(Window.GetWindow(this), "当前没有可导出的考勤记录。", "导出", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "WPS 表格 (*.xlsx)|*.xlsx",
            FileName = $"考勤记录_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Every cell is written as text, so hours appear as strings like "7.5小时" rather than
            // numbers.
            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.Worksheets.Add("考勤记录");

            string[] headers = { "日期", "姓名", "账号", "部门", "上班时间", "下班时间", "加班开始时间", "加班结束时间", "出勤时长", "加班时长" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
            }

            int row = 2;
            foreach (var r in _dailyRows)
            {
                ws.Cell(row, 1).Value = r.Date;
                ws.Cell(row, 2).Value = r.Name;
                ws.Cell(row, 3).Value = r.Account;
                ws.Cell(row, 4).Value = r.Department;
                ws.Cell(row, 5).Value = r.CheckInTime;
                ws.Cell(row, 6).Value = r.CheckOutTime;
                ws.Cell(row, 7).Value = r.OvertimeStartTime;
                ws.Cell(row, 8).Value = r.OvertimeEndTime;
                ws.Cell(row, 9).Value = r.WorkHours;
                ws.Cell(row, 10).Value = r.OvertimeHours;
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            // row starts at 2 and is incremented once per data row, so row − 2 is the number of
            // rows written.
            AppMessageBox.Show(Window.GetWindow(this), $"已导出 {row - 2} 条考勤记录。", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", $"[考勤] 导出失败：{ex.Message}");
            AppMessageBox.Show(Window.GetWindow(this), $"导出失败：{ex.Message}", "导出", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── 加班 / 调休（统计已通过的加班审批单与调休单） ──
    private void RefreshOvertime()
    {
        // Runs synchronously on the UI thread from local voucher data, with no host request.
        try
        {
            OvertimeHint.Text = "正在统计…";
            var stats = ComputeOvertimeStats();
            // Sorted by accumulated overtime descending, then applicant.
            OvertimeGrid.ItemsSource = stats.OrderByDescending(s => s.OvertimeHours).ThenBy(s => s.Applicant).ToList();
            OvertimeHint.Text = stats.Count == 0
                ? "暂无已通过的加班或调休记录"
                : $"共 {stats.Count} 人 · 1 天按 8 小时折算 · 剩余调休 = 累计加班 − 已调休 · 双击成员行查看该人加班/调休明细";
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", $"[考勤] 加班调休加载失败: {ex.Message}");
            OvertimeHint.Text = $"加载失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Totals are keyed by trimmed applicant text with case-sensitive dictionaries, while the
    /// own-only voucher filter compares case-insensitively.
    /// </summary>
    private List<OvertimeStatItem> ComputeOvertimeStats()
    {
        // Cleared here so the double-click details always match the last computed totals.
        _overtimeDetails.Clear();
        var me = AuthService.Instance.CurrentUser;
        var vouchers = AppDataService.Instance.Vouchers.Where(v => v.State == "已通过").ToList();
        if (_onlyMine && me != null)
        {
            vouchers = vouchers.Where(v => string.Equals(v.Applicant, me.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(v.Applicant, me.Account, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var overtime = new Dictionary<string, double>();
        var offtime = new Dictionary<string, double>();
        var dept = new Dictionary<string, string>();

        foreach (var v in vouchers)
        {
            var applicant = v.Applicant?.Trim() ?? "";
            if (applicant.Length == 0) continue;

            // 填了调休时长的单据计入已调休，否则加班类单据计入累计加班
            if (!string.IsNullOrWhiteSpace(v.OffTime))
            {
                var offHours = ParseOffTimeHours(v.OffTime);
                offtime[applicant] = offtime.GetValueOrDefault(applicant) + offHours;
                AddDetail(applicant, v, "调休", offHours);
                // The first non-blank department seen for an applicant is kept.
                if (!string.IsNullOrWhiteSpace(v.Department) && !dept.ContainsKey(applicant)) dept[applicant] = v.Department;
            }
            else if (v.Category == "Overtime")
            {
                var ot = ParseOvertimeHours(v);
                overtime[applicant] = overtime.GetValueOrDefault(applicant) + ot;
                AddDetail(applicant, v, "加班", ot);
                if (!string.IsNullOrWhiteSpace(v.Department) && !dept.ContainsKey(applicant)) dept[applicant] = v.Department;
            }
        }

        // 先按成员清单列出有加班或调休的成员（部门优先取成员资料）
        var list = new List<OvertimeStatItem>();
        // Applicants are matched to people by trimmed name only; an applicant recorded by account
        // will not match here and is added as its own row below.
        foreach (var p in AppDataService.Instance.People)
        {
            if (string.IsNullOrWhiteSpace(p.Name)) continue;
            var name = p.Name.Trim();
            var ot = overtime.GetValueOrDefault(name);
            var off = offtime.GetValueOrDefault(name);
            if (ot <= 0 && off <= 0) continue;
            list.Add(new OvertimeStatItem {
                Applicant = name,
                Department = !string.IsNullOrWhiteSpace(p.Department) ? p.Department : dept.GetValueOrDefault(name) ?? "",
                OvertimeHours = ot,
                UsedHours = off
            });
            // Removing matched names leaves only applicants outside the people list for the two
            // loops below.
            overtime.Remove(name); offtime.Remove(name);
        }
        // 再补上不在成员清单中的申请人
        foreach (var kv in overtime)
            list.Add(new OvertimeStatItem { Applicant = kv.Key, Department = dept.GetValueOrDefault(kv.Key) ?? "", OvertimeHours = kv.Value, UsedHours = offtime.GetValueOrDefault(kv.Key) });
        foreach (var kv in offtime)
            if (!list.Any(s => s.Applicant == kv.Key))
                list.Add(new OvertimeStatItem { Applicant = kv.Key, Department = dept.GetValueOrDefault(kv.Key) ?? "", OvertimeHours = 0, UsedHours = kv.Value });
        return list;
    }

    /// <summary>
    /// Details share the applicant key used for the totals; the detail list is created on first
    /// use.
    /// </summary>
    private void AddDetail(string applicant, VoucherItem v, string type, double hours)
    {
        if (!_overtimeDetails.TryGetValue(applicant, out var list))
        {
            list = new List<OvertimeDetail>();
            _overtimeDetails[applicant] = list;
        }
        var d = v.Date;
        // Dates are normalised to yyyy-MM-dd when they parse; otherwise the raw text is shown.
        if (DateTime.TryParse(v.Date, out var dt)) d = dt.ToString("yyyy-MM-dd");
        list.Add(new OvertimeDetail
        {
            DateText = d,
            TypeText = type,
            HoursText = hours > 0 ? $"{hours:0.#}小时" : "—",
            Summary = string.IsNullOrWhiteSpace(v.Summary) ? "—" : v.Summary.Trim()
        });
    }

    /// <summary>将加班单据时长换算成小时；1 天 = 8 小时。
    /// 解析顺序：(1) DurationText 中的「共 N 小时」；(2)「共 N 天」；
    /// (3) 都没有 → 按 (EndDate - StartDate) + 1 天估算，每天 8 小时。</summary>
    private static double ParseOvertimeHours(VoucherItem v)
    {
        var text = v.DurationText ?? "";

        var m = System.Text.RegularExpressions.Regex.Match(text, @"共\s*([\d.]+)\s*小时");
        // "共 3.5 小时" gives 3.5; a zero or unparsable number falls through to the day pattern.
        if (m.Success && double.TryParse(m.Groups[1].Value, out var hour) && hour > 0) return hour;

        var m2 = System.Text.RegularExpressions.Regex.Match(text, @"共\s*([\d.]+)\s*天");
        // "共 2 天" gives 16 hours.
        if (m2.Success && double.TryParse(m2.Groups[1].Value, out var day) && day > 0) return day * 8;

        // 没时长文字：按 StartDate/EndDate 的天数估（再乘 8）。
        // 例如 2026-06-09 → 2026-06-09 = 同一天 = 1 天 = 8 小时
        if (DateTime.TryParse(v.StartDate, out var sd) && DateTime.TryParse(v.EndDate, out var ed))
        {
            // Days counts whole days inclusively: start on the 9th and end on the 11th gives 3
            // days, or 24 hours. An end before the start yields 0.
            var days = (ed - sd).Days + 1;
            if (days > 0) return days * 8;
        }
        return 0;
    }

    // 将调休时长（N 小时 / 半天 / N 天）转成小时；无法识别时为 0
    private static double ParseOffTimeHours(string offTime)
    {
        // The patterns are anchored, so the whole trimmed text must match: "2小时" gives 2, "1.5天"
        // gives 12, and any other text gives 0.
        var t = (offTime ?? "").Trim();
        if (t.Length == 0) return 0;

        var mHour = System.Text.RegularExpressions.Regex.Match(t, @"^([\d.]+)\s*小时$");
        if (mHour.Success && double.TryParse(mHour.Groups[1].Value, out var h)) return h;

        // "0.5天" would also give 4 through the day pattern below; this line handles the word form
        // as well.
        if (t == "半天" || t == "0.5天") return 4;

        var mDay = System.Text.RegularExpressions.Regex.Match(t, @"^([\d.]+)\s*天$");
        if (mDay.Success && double.TryParse(mDay.Groups[1].Value, out var d)) return d * 8;

        return 0;
    }

    // ── 双击成员行：浮窗显示该人加班 / 调休明细 ───
    private void OvertimeGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only rows bound to a stat item open the window; an applicant without details gets an
        // empty list.
        if (sender is not DataGridRow row || row.DataContext is not OvertimeStatItem stat) return;
        var details = _overtimeDetails.GetValueOrDefault(stat.Applicant) ?? new List<OvertimeDetail>();
        var win = new OvertimeDetailWindow(stat.Applicant, stat.Department, stat.OvertimeHours, stat.UsedHours, details);
        var owner = Window.GetWindow(this);
        // The window is owned by the host window when one is found, and it is shown modally.
        if (owner != null) win.Owner = owner;
        win.ShowDialog();
    }
    // ── 子菜单：根据侧边栏二级入口打开「考勤记录 / 加班调休」　─────────────
    public void ShowRecords(bool onlyMine = false)
    {
        // The mode is set first so that the refresh filters with the new identity; before Loaded,
        // the Loaded handler performs the refresh.
        SetMineMode(onlyMine);
        RecordsPanel.Visibility = Visibility.Visible;
        OvertimePanel.Visibility = Visibility.Collapsed;
        if (IsLoaded) RefreshRecords();
    }

    private void OvertimeStatsBtn_Click(object sender, RoutedEventArgs e)
        => new OvertimeStatsWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    public void ShowOvertime(bool onlyMine = false)
    {
        SetMineMode(onlyMine);
        RecordsPanel.Visibility = Visibility.Collapsed;
        OvertimePanel.Visibility = Visibility.Visible;
        // Recomputed immediately when already loaded, since the overtime panel has no sync step of
        // its own.
        if (IsLoaded) RefreshOvertime();
    }

    /// <summary>
    /// Own-only mode hides the department and member filters. Their current selections are kept
    /// but not applied in ApplyFilters.
    /// </summary>
    private void SetMineMode(bool onlyMine)
    {
        _onlyMine = onlyMine;
        if (onlyMine)
        {
            // The identity is captured once per mode switch; ComputeOvertimeStats reads
            // CurrentUser directly instead of these fields.
            var me = AuthService.Instance.CurrentUser;
            _myName = me?.Name;
            _myAccount = me?.Account;
        }
        else
        {
            _myName = null;
            _myAccount = null;
        }
        RecordsMineTip.Visibility = onlyMine ? Visibility.Visible : Visibility.Collapsed;
        OvertimeMineTip.Visibility = onlyMine ? Visibility.Visible : Visibility.Collapsed;
        // 统计窗口列出全员，仅查看全部加班的权限可用
        OvertimeStatsBtn.Visibility = onlyMine ? Visibility.Collapsed : Visibility.Visible;
        // Hiding the filters matches ApplyFilters, which skips department and member filtering in
        // own-only mode.
        DeptFilter.Visibility = onlyMine ? Visibility.Collapsed : Visibility.Visible;
        MemberFilter.Visibility = onlyMine ? Visibility.Collapsed : Visibility.Visible;
    }
}
