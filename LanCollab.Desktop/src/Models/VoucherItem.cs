/*
 * An approval voucher stored as flat string fields, with display values computed from them.
 * Category is parsed as VoucherCategory to decide labels and whether the voucher is time-based;
 * Type keywords are used only when that parse fails. A multi-level audit chain is kept as
 * semicolon-separated names in Auditors, with AuditLevel as a 1-based position in it, and
 * CurrentAuditor, TotalLevels and AuditProgressText read from those two. All derived members are
 * JsonIgnore, so only stored fields are serialized, and CopyFrom copies them between instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LanCollab.Desktop.Models;

public class VoucherItem
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";
    public string Applicant { get; set; } = "";
    public string Date { get; set; } = "";
    public string State { get; set; } = "";
    public string Amount { get; set; } = "";
    public string Summary { get; set; } = "";
    public string History { get; set; } = "";
    public string Auditor { get; set; } = "";
    /// <summary>
    /// Semicolon-separated auditor names; AuditorChain splits this and AuditLevel indexes it from
    /// 1.
    /// </summary>
    public string Auditors { get; set; } = "";
    public int AuditLevel { get; set; } = 1;
    public string ActualAuditor { get; set; } = "";
    public string Attachment { get; set; } = "";
    public string OtherAttachment { get; set; } = "";
    public string Category { get; set; } = "Expense";
    public string DurationText { get; set; } = "";
    public string Department { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public string LeaveType { get; set; } = "";
    public string OvertimeType { get; set; } = "";
    public string OffTime { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Transport { get; set; } = "";
    public string Makeup { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Account { get; set; } = "";
    public string Bank { get; set; } = "";
    /// <summary>
    /// The Need* flags are only copied by CopyFrom; no member here reads them.
    /// </summary>
    public bool NeedApplicant { get; set; } = true;
    public bool NeedDate { get; set; } = true;
    public bool NeedDepartment { get; set; } = true;
    public bool NeedReason { get; set; } = true;
    public bool NeedAmount { get; set; } = true;
    public bool NeedInvoiceNo { get; set; } = false;
    public bool NeedPayee { get; set; } = false;
    public bool NeedAccount { get; set; } = false;
    public bool NeedBank { get; set; } = false;
    public bool NeedStartDate { get; set; } = false;
    public bool NeedEndDate { get; set; } = false;
    public bool NeedLeaveType { get; set; } = false;
    public bool NeedOvertimeType { get; set; } = false;
    public bool NeedOffTime { get; set; } = false;
    public bool NeedDestination { get; set; } = false;
    public bool NeedTransport { get; set; } = false;
    public bool NeedImages { get; set; } = true;
    public bool NeedOtherAttachments { get; set; } = false;
    public bool NeedRemark { get; set; } = true;
    public string Remark { get; set; } = "";

    /// <summary>
    /// Copies every stored property except Id, so the target keeps its identity; a null source is a
    /// no-op. A new property has to be added here by hand or it will not be copied.
    /// </summary>
    public void CopyFrom(VoucherItem other)
    {
        if (other == null) return;
        Title = other.Title; Type = other.Type; Applicant = other.Applicant; Date = other.Date; State = other.State;
        Amount = other.Amount; Summary = other.Summary; History = other.History; Auditor = other.Auditor;
        Auditors = other.Auditors; AuditLevel = other.AuditLevel; ActualAuditor = other.ActualAuditor;
        Attachment = other.Attachment; OtherAttachment = other.OtherAttachment; Category = other.Category;
        DurationText = other.DurationText; Department = other.Department;
        StartDate = other.StartDate; EndDate = other.EndDate; LeaveType = other.LeaveType; OvertimeType = other.OvertimeType;
        OffTime = other.OffTime; Destination = other.Destination; Transport = other.Transport;
        Makeup = other.Makeup; InvoiceNo = other.InvoiceNo; Payee = other.Payee; Account = other.Account; Bank = other.Bank;
        NeedApplicant = other.NeedApplicant; NeedDate = other.NeedDate; NeedDepartment = other.NeedDepartment; NeedReason = other.NeedReason; NeedAmount = other.NeedAmount;
        NeedInvoiceNo = other.NeedInvoiceNo; NeedPayee = other.NeedPayee; NeedAccount = other.NeedAccount; NeedBank = other.NeedBank;
        NeedStartDate = other.NeedStartDate; NeedEndDate = other.NeedEndDate; NeedLeaveType = other.NeedLeaveType; NeedOvertimeType = other.NeedOvertimeType;
        NeedOffTime = other.NeedOffTime; NeedDestination = other.NeedDestination; NeedTransport = other.NeedTransport; NeedImages = other.NeedImages;
        NeedOtherAttachments = other.NeedOtherAttachments; NeedRemark = other.NeedRemark; Remark = other.Remark;
    }

    [JsonIgnore]
    public bool IsTimeBased
    {
        get
        {
            // When Category parses, it alone decides and Type is ignored. The parse is
            // case-sensitive, and Enum.TryParse also accepts numeric text.
            if (!string.IsNullOrWhiteSpace(Category) && System.Enum.TryParse<VoucherCategory>(Category, out var c))
                return c == VoucherCategory.Leave || c == VoucherCategory.Over || c == VoucherCategory.Trip;
            // Fallback for an unparsable Category: Type is matched by keyword for leave, business
            // trip or overtime.
            return Type != null && (Type.Contains("请假") || Type.Contains("出差") || Type.Contains("加班"));
        }
    }

    [JsonIgnore]
    public bool IsMakeup => string.Equals(Category, "Makeup", System.StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string MakeupLines
    {
        get
        {
            if (!IsMakeup) return "";
            // Makeup字段存储：“补卡类型（上/下）|打卡时间（可空）”
            var parts = Makeup.Split('|');
            string type = parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0] : "";
            string time = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : "";
            var lines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(StartDate)) lines.Add($"补卡日期 {StartDate}");
            if (!string.IsNullOrWhiteSpace(type)) lines.Add($"补卡 {type}卡");
            // This line is always present; with no time it falls back to the default shift text.
            // For example StartDate set, Makeup "上|" gives three lines: the date, the type, and
            // the default-shift line.
            lines.Add(string.IsNullOrWhiteSpace(time) ? "打卡时间 按默认班次" : $"打卡时间 {time}");
            return string.Join("\n", lines);
        }
    }

    [JsonIgnore]
    public string DisplayValue => IsTimeBased ? (!string.IsNullOrWhiteSpace(DurationText) ? DurationText : "—") : Amount;

    /// <summary>
    /// An unparsable Category counts as Expense here, so its amount and reason labels are those of
    /// an expense.
    /// </summary>
    [JsonIgnore] private VoucherCategory CategoryAsEnum => System.Enum.TryParse<VoucherCategory>(Category, out var c) ? c : VoucherCategory.Expense;
    /// <summary>
    /// IsTimeBased can be true through the Type fallback, in which case the time label is used
    /// whatever the category.
    /// </summary>
    [JsonIgnore] public string ValueLabel => IsTimeBased ? "时间 / 时长" : VoucherText.AmountLabel(CategoryAsEnum);
    [JsonIgnore] public string ReasonLabelText => VoucherText.ReasonLabel(CategoryAsEnum);

    [JsonIgnore] public string AuditorLabel => State == "待审核" ? "指定审核人" : "审核人";
    /// <summary>
    /// Outside the pending state ActualAuditor is shown; it falls back to Auditor only when null,
    /// not when empty.
    /// </summary>
    [JsonIgnore] public string AuditorDisplayValue => State == "待审核" ? Auditor : (ActualAuditor ?? Auditor);

    [JsonIgnore]
    public List<string> AuditorChain
    {
        get
        {
            // Entries are trimmed and blanks dropped, so "A; ;B" gives [A, B]; the list is rebuilt
            // on each read.
            if (!string.IsNullOrWhiteSpace(Auditors)) { return Auditors.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList(); }
            return new List<string>();
        }
    }

    /// <summary>
    /// Reports at least one level even when no chain is set.
    /// </summary>
    [JsonIgnore] public int TotalLevels => System.Math.Max(1, AuditorChain.Count);

    [JsonIgnore]
    public string CurrentAuditor
    {
        get
        {
            var chain = AuditorChain;
            if (chain.Count > 0)
            {
                // AuditLevel is 1-based: with chain [A, B, C], level 2 gives B; level 0, negative
                // or past the end, such as 5, gives the last name C. With no chain, the single
                // Auditor field is used.
                if (AuditLevel >= 1 && AuditLevel <= chain.Count) return chain[AuditLevel - 1];
                return chain[chain.Count - 1];
            }
            return Auditor;
        }
    }

    /// <summary>
    /// Blank for a single-level or empty chain; level 2 of 3 gives "第 2/3 级". AuditLevel is shown
    /// as stored, without clamping.
    /// </summary>
    [JsonIgnore] public string AuditProgressText => AuditorChain.Count <= 1 ? "" : $"第 {AuditLevel}/{AuditorChain.Count} 级";
}
