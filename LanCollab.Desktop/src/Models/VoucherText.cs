/*
 * Supplies fixed option lists for the leave, overtime, off-time and makeup fields. It also maps a
 * VoucherCategory to its display name, default reason and amount labels, and whether it is
 * amount-based. Each mapping ends in a catch-all arm, so an unlisted category gets expense wording
 * rather than an error.
 */
namespace LanCollab.Desktop.Models
{
    // 各单据类型的预设清单与文案工具（模板字段约束）
    public static class VoucherText
    {
        // 请假预设
        public static readonly string[] LeaveTypes = new[] { "事假", "病假", "年假", "婚假", "产假", "陪产假", "丧假" };
        // 加班预设
        public static readonly string[] OvertimeTypes = new[] { "工作日加班", "周末加班", "节假日加班" };
        // 调休时长预设
        public static readonly string[] OffTimeOptions = new[] { "1小时", "2小时", "3小时", "4小时", "5小时", "6小时", "7小时", "8小时" };
        // 补卡类型预设
        public static readonly string[] MakeupKinds = new[] { "上班", "下班" };

        /// <summary>
        /// Expense and any other unlisted category get "费用报销". Likewise, ReasonLabel gives
        /// TravelExpense and General "报销事由", and AmountLabel gives "报销金额" to everything outside its
        /// four cases.
        /// </summary>
        public static string CategoryName(VoucherCategory c) => c switch
        {
            VoucherCategory.TravelExpense => "差旅费报销",
            VoucherCategory.Loan => "借款",
            VoucherCategory.Payment => "付款",
            VoucherCategory.Purchase => "采购",
            VoucherCategory.Leave => "请假",
            VoucherCategory.BusinessTrip => "出差申请",
            VoucherCategory.Overtime => "加班申请",
            VoucherCategory.General => "通用申请",
            VoucherCategory.OffTime => "调休申请",
            VoucherCategory.Makeup => "补卡申请",
            _ => "费用报销",
        };

        /// <summary>模板编辑中“事由”字段 的默认标签（请假事由/补卡事由/采购事由等）。</summary>
        public static string ReasonLabel(VoucherCategory c) => c switch
        {
            VoucherCategory.Leave => "请假事由",
            VoucherCategory.BusinessTrip => "出差事由",
            VoucherCategory.Overtime => "加班事由",
            VoucherCategory.OffTime => "调休事由",
            VoucherCategory.Makeup => "补卡事由",
            VoucherCategory.Purchase => "采购事由",
            VoucherCategory.Loan => "借款事由",
            VoucherCategory.Payment => "付款事由",
            _ => "报销事由",
        };

        /// <summary>模板编辑中“金额”字段 的默认标签（采购金额/借款金额/付款金额/报销金额）。</summary>
        public static string AmountLabel(VoucherCategory c) => c switch
        {
            VoucherCategory.Loan => "借款金额",
            VoucherCategory.Payment => "付款金额",
            VoucherCategory.Purchase => "采购金额",
            VoucherCategory.TravelExpense => "差旅金额",
            _ => "报销金额",
        };

        /// <summary>报销/采购/借款/付款等“按金额”的类型。</summary>
        public static bool IsAmountBased(VoucherCategory c)
            => c == VoucherCategory.Purchase || c == VoucherCategory.Loan
            || c == VoucherCategory.Payment || c == VoucherCategory.TravelExpense
            || c == VoucherCategory.Expense;
    }
}
