/*
 * Shows one applicant's approved overtime and time-off records, with totals in the header and a
 * type filter. The constructor sorts the details newest first, selects the first filter entry and
 * fills the grid. ApplyFilter runs again on each filter change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanCollab.Desktop.Views;

public partial class OvertimeDetailWindow : DialogWindowBase
{
    private List<OvertimeDetail> _allDetails = new();

    public OvertimeDetailWindow(string applicant, string department, double overtimeHours, double usedHours, List<OvertimeDetail> details)
    {
        InitializeComponent();
        DetailTitle.Text = applicant + " · 加班调休明细";
        // Full-width spaces pad the department; a blank department omits the prefix.
        var prefix = string.IsNullOrWhiteSpace(department) ? "" : "\u3000部门：" + department + "\u3000";
        DetailSub.Text = $"{prefix}累计加班 {Format(overtimeHours)} 小时 · 已调休 {Format(usedHours)} 小时 · 剩余可调休 {Format(overtimeHours - usedHours)} 小时";
        // Sorted newest first by SortKey, then by TypeText descending for equal keys.
        _allDetails = details.OrderByDescending(d => d.SortKey).ThenByDescending(d => d.TypeText).ToList();
        TypeFilter.SelectedIndex = 0;
        ApplyFilter();
    }

    /// <summary>
    /// Zero or negative values print "0": 7.5 gives "7.5", and a remaining balance of -2 shows "0".
    /// </summary>
    private static string Format(double hours) => hours > 0 ? $"{hours:0.#}" : "0";

    private void TypeFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // A filter item without a string Tag counts as "all".
        var tag = (TypeFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        var filtered = tag switch
        {
            "overtime" => _allDetails.Where(d => d.TypeText == "加班"),
            "offtime"  => _allDetails.Where(d => d.TypeText == "调休"),
            _          => _allDetails,
        };

        var list = filtered.ToList();
        DetailGrid.ItemsSource = list;

        // The empty-list message differs between the unfiltered view and a filtered one.
        DetailHint.Text = list.Count == 0
            ? (tag == "all" ? "暂无已通过的加班 / 调休记录" : "当前筛选下暂无记录")
            : $"共 {list.Count} 条已通过单据 · 1 天按 8 小时折算 · 按日期倒序";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
