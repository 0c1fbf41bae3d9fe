/*
 * Totals approved vouchers per applicant into overtime hours and used time-off hours, and shows
 * them sorted by overtime. RefreshStats runs on Loaded and on each Refresh click. A voucher with
 * non-blank OffTime counts as time-off; otherwise an "Overtime" category voucher has its hours
 * parsed from its duration text or dates. Day amounts convert at 8 hours a day. Rows come first
 * from the people list, then from applicants found only in vouchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>
/// Row model for the stats list; each text property shows "—" for zero or blank values except
/// RemainingText.
/// </summary>
public class OvertimeStatItem
{
    public string Applicant { get; set; } = "";
    public string Department { get; set; } = "";
    public double OvertimeHours { get; set; }
    public double UsedHours { get; set; }
    public int Days { get; set; }
    public string? LastDate { get; set; }

    public string DepartmentText => !string.IsNullOrWhiteSpace(Department) ? Department : "—";
    public string OvertimeHoursText => OvertimeHours > 0 ? $"{OvertimeHours:0.#} 小时" : "—";
    public string DaysText => Days > 0 ? $"{Days} 天" : "—";
    public string LastDateText => !string.IsNullOrWhiteSpace(LastDate) ? LastDate! : "—";
    public string UsedHoursText => UsedHours > 0 ? $"{UsedHours:0.#} 小时" : "—";
    /// <summary>
    /// May be negative: 20 overtime hours with 24 used shows "-4 小时".
    /// </summary>
    public string RemainingText => $"{(OvertimeHours - UsedHours):0.#} 小时";
}

public partial class OvertimeStatsWindow : DialogWindowBase
{
    private const double HoursPerDay = 8;

    public OvertimeStatsWindow()
    {
        InitializeComponent();
        // Stats are built once the window is loaded rather than in the constructor.
        Loaded += (_, _) => RefreshStats();
    }

    /// <summary>统计所有已通过单据中的加班时长与已调休时长, 按加班时长倒序</summary>
    private void RefreshStats()
    {
        var approved = AppDataService.Instance.Vouchers
            .Where(v => v.State == "已通过")
            .ToList();

        var byPerson = new Dictionary<string, double>();
        var byPersonUsed = new Dictionary<string, double>();
        var dept = new Dictionary<string, string>();

        foreach (var v in approved)
        {
            // Vouchers with a blank applicant are left out of every total.
            var name = string.IsNullOrWhiteSpace(v.Applicant) ? "" : v.Applicant.Trim();
            if (name.Length == 0)
                continue;

            // OffTime is checked first, so a voucher carrying OffTime counts as used time even if
            // its category is Overtime.
            if (!string.IsNullOrWhiteSpace(v.OffTime))
            {
                byPersonUsed[name] = byPersonUsed.GetValueOrDefault(name) + ParseOffTimeHours(v.OffTime);
                // The first non-blank department seen for a name is kept; later ones are ignored.
                if (!string.IsNullOrWhiteSpace(v.Department) && !dept.ContainsKey(name))
                    dept[name] = v.Department;
            }
            else if (v.Category == "Overtime")
            {
                byPerson[name] = byPerson.GetValueOrDefault(name) + ParseOvertimeHours(v);
                if (!string.IsNullOrWhiteSpace(v.Department) && !dept.ContainsKey(name))
                    dept[name] = v.Department;
            }
        }

        var items = new List<OvertimeStatItem>();
        // 先从人员库补齐所有人员
        foreach (var person in AppDataService.Instance.People)
        {
            if (string.IsNullOrWhiteSpace(person.Name))
                continue;
            var name = person.Name.Trim();
            var hours = byPerson.GetValueOrDefault(name);
            var used = byPersonUsed.GetValueOrDefault(name);
            // People with no overtime and no used time get no row.
            if (hours <= 0 && used <= 0)
                continue;
            items.Add(new OvertimeStatItem
            {
                Applicant = name,
                Department = !string.IsNullOrWhiteSpace(person.Department) ? person.Department : dept.GetValueOrDefault(name) ?? "",
                OvertimeHours = hours,
                UsedHours = used,
            });
            // Removing matched names keeps the second pass from adding them twice.
            byPerson.Remove(name);
            byPersonUsed.Remove(name);
        }
        // 再把单据中存在但不在人员库里的补上
        foreach (var (name, hours) in byPerson)
        {
            items.Add(new OvertimeStatItem
            {
                Applicant = name,
                Department = dept.GetValueOrDefault(name) ?? "",
                OvertimeHours = hours,
                UsedHours = byPersonUsed.GetValueOrDefault(name),
            });
        }

        OvertimeStatsList.ItemsSource = items
            .OrderByDescending(s => s.OvertimeHours)
            .ThenBy(s => s.Applicant)
            .ToList();

        OvertimeStatsHint.Text = items.Count == 0
            ? "暂无已通过的加班或调休记录"
            : $"共 {items.Count} 人 · 1 天按 8 小时折算 · 剩余可调休 = 累计加班 − 已调休";
    }

    /// <summary>从加班单据提取加班小时数</summary>
    private static double ParseOvertimeHours(VoucherItem v)
    {
        // Tries "共 X 小时", then "共 N 天" at 8 hours a day, then the inclusive date range. For
        // example, "共 1.5 天" gives 12 hours.
        var text = v.DurationText ?? "";

        // 优先: "共 X.X 小时"
        var hourMatch = Regex.Match(text, @"共\s*([\d.]+)\s*小时");
        // A zero or unparsable hour value falls through to the day pattern instead of returning 0.
        if (hourMatch.Success && double.TryParse(hourMatch.Groups[1].Value, out var h) && h > 0)
            return h;

        // 次优: "共 N 天" → 折算
        var dayMatch = Regex.Match(text, @"共\s*([\d.]+)\s*天");
        if (dayMatch.Success && double.TryParse(dayMatch.Groups[1].Value, out var d) && d > 0)
            return d * HoursPerDay;

        // 兜底: 按日期区间
        if (DateTime.TryParse(v.StartDate, out var s) && DateTime.TryParse(v.EndDate, out var e))
        {
            // Inclusive count: start and end on the same day give 1 day, or 8 hours; an end before
            // the start yields 0.
            var days = (e - s).Days + 1;
            if (days > 0)
                return days * HoursPerDay;
        }

        return 0;
    }

    private static double ParseOffTimeHours(string offTime)
    {
        // Accepts only whole-string forms: "2小时" gives 2, "半天" gives 4 and "1.5天" gives 12;
        // anything else counts as 0.
        var text = (offTime ?? "").Trim();
        if (text.Length == 0)
            return 0;

        var hourMatch = Regex.Match(text, @"^([\d.]+)\s*小时$");
        if (hourMatch.Success && double.TryParse(hourMatch.Groups[1].Value, out var h))
            return h;

        if (text == "半天" || text == "0.5天")
            return HoursPerDay / 2.0;

        var dayMatch = Regex.Match(text, @"^([\d.]+)\s*天$");
        if (dayMatch.Success && double.TryParse(dayMatch.Groups[1].Value, out var d))
            return d * HoursPerDay;

        return 0;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshStats();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
