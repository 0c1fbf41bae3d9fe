/*
 * Defines a voucher form template: title, page size, category, auditor text, Need* switches that
 * decide which fields the form shows, and optional labels for the amount and reason fields. Clone
 * gives an editor its own copy. FieldSummary turns the switches into a one-line preview and
 * adjusts it for the makeup category.
 */
using System;
using System.Collections.Generic;

namespace LanCollab.Desktop.Models
{
    /// <summary>
    /// 单据模板字段定义。
    /// 字段开关见 Need*。
    /// </summary>
    public class MaterialTemplate
    {
        /// <summary>
        /// A new template gets a fresh GUID, but Clone copies this Id, so a copy and its source
        /// share it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "费用报销单";
        public string Title { get; set; } = "费用报销单";
        public double Width { get; set; } = 595.0;
        public double Height { get; set; } = 842.0;

        /// <summary>单据类型。</summary>
        public VoucherCategory Category { get; set; }

        /// <summary>
        /// Core fields default on and extension switches default off. A new template therefore
        /// lists applicant, date, reason, amount, images and remark.
        /// </summary>
        public bool NeedApplicant { get; set; } = true;
        public bool NeedDate { get; set; } = true;
        public bool NeedReason { get; set; } = true;
        public bool NeedAmount { get; set; } = true;
        public bool NeedImages { get; set; } = true;
        /// <summary>其他附件。</summary>
        public bool NeedOtherAttachments { get; set; }
        public bool NeedRemark { get; set; } = true;

        /// <summary>审核方。</summary>
        public string Auditors { get; set; } = "";

        // ---- 扩展字段开关，默认 false ----
        /// <summary>部门列。</summary>
        public bool NeedDepartment { get; set; }
        /// <summary>发票号。</summary>
        public bool NeedInvoiceNo { get; set; }
        /// <summary>收款人列。</summary>
        public bool NeedPayee { get; set; }
        /// <summary>账户列。</summary>
        public bool NeedAccount { get; set; }
        /// <summary>开户行列。</summary>
        public bool NeedBank { get; set; }
        /// <summary>开始日期（补卡类型下显示为补卡日期）。</summary>
        public bool NeedStartDate { get; set; }
        /// <summary>结束日期。</summary>
        public bool NeedEndDate { get; set; }
        /// <summary>加班时长。</summary>
        public bool NeedOvertimeHours { get; set; }
        /// <summary>请假类型（预设清单见 VoucherText.LeaveTypes）。</summary>
        public bool NeedLeaveType { get; set; }
        /// <summary>加班类型（预设清单见 VoucherText.OvertimeTypes）。</summary>
        public bool NeedOvertimeType { get; set; }
        /// <summary>调休时长。</summary>
        public bool NeedOffTime { get; set; }
        /// <summary>出差地点。</summary>
        public bool NeedDestination { get; set; }
        /// <summary>交通工具。</summary>
        public bool NeedTransport { get; set; }
        /// <summary>补卡类型（上班/下班）。</summary>
        public bool NeedMakeupType { get; set; } = true;
        /// <summary>打卡时间。</summary>
        public bool NeedMakeupTime { get; set; } = true;
        /// <summary>金额字段的显示标签（如 采购金额/报销金额/借款金额/付款金额）；为空时显示“金额”。</summary>
        public string AmountLabel { get; set; } = "";
        /// <summary>事由字段的显示标签（如 请假事由/补卡事由/采购事由）；为空时显示“事由”。</summary>
        public string ReasonLabel { get; set; } = "";

        /// <summary>
        /// Every property is a value type or a string, so copying each one leaves the copy
        /// independent of its source. A property added to the class but not listed here comes back
        /// at its default in the copy.
        /// </summary>
        public MaterialTemplate Clone()
        {
            // 浅拷贝字段，避免模板编辑时与列表共享引用
            return new MaterialTemplate
            {
                Id = Id,
                Name = Name,
                Title = Title,
                Width = Width,
                Height = Height,
                Category = Category,
                NeedApplicant = NeedApplicant,
                NeedDate = NeedDate,
                NeedReason = NeedReason,
                NeedAmount = NeedAmount,
                NeedImages = NeedImages,
                NeedOtherAttachments = NeedOtherAttachments,
                NeedRemark = NeedRemark,
                Auditors = Auditors,
                NeedDepartment = NeedDepartment,
                NeedInvoiceNo = NeedInvoiceNo,
                NeedPayee = NeedPayee,
                NeedAccount = NeedAccount,
                NeedBank = NeedBank,
                AmountLabel = AmountLabel,
                ReasonLabel = ReasonLabel,
                NeedStartDate = NeedStartDate,
                NeedEndDate = NeedEndDate,
                NeedOvertimeHours = NeedOvertimeHours,
                NeedLeaveType = NeedLeaveType,
                NeedOvertimeType = NeedOvertimeType,
                NeedOffTime = NeedOffTime,
                NeedDestination = NeedDestination,
                NeedTransport = NeedTransport,
                NeedMakeupType = NeedMakeupType,
                NeedMakeupTime = NeedMakeupTime
            };
        }

        /// <summary>模板摘要：列出本模板包含的字段（预览用）。</summary>
        public string FieldSummary
        {
            get
            {
                // The makeup category changes the start-date label, and it is the only case where
                // the makeup type and time switches take effect.
                bool isMakeup = Category == VoucherCategory.Makeup;
                var items = new List<string>();
                if (NeedApplicant) items.Add("申请人");
                if (NeedDate) items.Add("日期");
                if (NeedDepartment) items.Add("部门");
                if (NeedLeaveType) items.Add("请假类型");
                if (NeedOvertimeType) items.Add("加班类型");
                if (NeedOffTime) items.Add("调休");
                if (NeedStartDate) items.Add(isMakeup ? "补卡日期" : "开始日期");
                // Both makeup switches default to true, so this check keeps them out of the
                // summary for every other category.
                if (isMakeup)
                {
                    if (NeedMakeupType) items.Add("补卡类型");
                    if (NeedMakeupTime) items.Add("打卡时间");
                }
                if (NeedEndDate) items.Add("结束日期");
                if (NeedOvertimeHours) items.Add("加班时长");
                if (NeedDestination) items.Add("出差地点");
                if (NeedTransport) items.Add("交通工具");
                // A blank or whitespace-only label falls back to the generic wording.
                if (NeedReason) items.Add(string.IsNullOrWhiteSpace(ReasonLabel) ? "事由" : ReasonLabel);
                if (NeedAmount) items.Add(string.IsNullOrWhiteSpace(AmountLabel) ? "金额" : AmountLabel);
                if (NeedInvoiceNo) items.Add("发票号");
                if (NeedPayee) items.Add("收款人");
                if (NeedAccount) items.Add("账户");
                if (NeedBank) items.Add("开户行");
                if (NeedImages) items.Add("图片");
                if (NeedRemark) items.Add("备注");
                // Example: default switches with a non-Makeup category give "申请人·日期·事由·金额·图片·备注",
                // and all switches off give "（无字段）". The order of the checks above is the display
                // order.
                return items.Count > 0 ? string.Join("·", items) : "（无字段）";
            }
        }
    }
}
