using System;

namespace LanCollab.Desktop.Views;

/// <summary>考勤日汇总表的一行（一人一天）。</summary>
public class AttendanceDailyRow
{
    public string Date { get; set; } = "";
    public string Name { get; set; } = "";
    public string Account { get; set; } = "";
    public string Department { get; set; } = "";
    public string CheckInTime { get; set; } = "";
    public string CheckOutTime { get; set; } = "";
    public string OvertimeStartTime { get; set; } = "";
    public string OvertimeEndTime { get; set; } = "";
    public string WorkHours { get; set; } = "";
    public string OvertimeHours { get; set; } = "";
    public double WorkHoursValue { get; set; }
    public double OvertimeHoursValue { get; set; }
}

/// <summary>加班 / 调休明细的一行；SortKey 由 DateText 解析，解析不了时排在最后。</summary>
public class OvertimeDetail
{
    public string DateText { get; set; } = "";
    public string TypeText { get; set; } = "";
    public string HoursText { get; set; } = "";
    public string Summary { get; set; } = "";
    public DateTime SortKey => DateTime.TryParse(DateText, out var d) ? d : DateTime.MinValue;
}
