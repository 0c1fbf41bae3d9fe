/*
 * Collects the field values that get filled into a voucher template for image or PDF export. Every
 * text field is a plain string that defaults to empty, so unset fields export as blanks rather
 * than null.
 */
using System.Collections.Generic;

namespace LanCollab.Desktop.Models;

/// <summary>单据导出（图片 / PDF）时填入模板的字段值；Images 为本地图片路径。</summary>
public class VoucherFormData
{
    public string Applicant { get; set; } = "";
    public string Date { get; set; } = "";
    public string Department { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Amount { get; set; } = "";
    public string Remark { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Account { get; set; } = "";
    public string Bank { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public string DurationText { get; set; } = "";
    public string LeaveType { get; set; } = "";
    public string OvertimeType { get; set; } = "";
    public string OffTime { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Transport { get; set; } = "";
    public string Makeup { get; set; } = "";
    /// <summary>
    /// Images starts as an empty list, not null, so callers can add paths or enumerate it without a
    /// null check.
    /// </summary>
    public List<string> Images { get; set; } = new();
}
