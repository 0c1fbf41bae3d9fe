/*
 * Builds an application form from the chosen voucher template and checks it. On Submit it produces
 * a pending VoucherItem in Result, with an exported PDF listed first among its attachments.
 * Picking a template rebuilds the form: each enabled field adds a label and a control registered
 * by key in _fields. FieldValue reads values back by the same keys and returns empty text for
 * fields the template leaves out. Images and other files are gathered in bound lists without
 * duplicate paths and can be removed by double-click. The auditor chain comes from a
 * semicolon-separated text box.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 新建申请：按所选单据模板的字段开关生成表单，填好后得到一张待审核的 VoucherItem（Result），
/// 并用 MaterialExportService 生成单据 PDF 作为附件。
/// </summary>
public partial class MaterialFillDialog : DialogWindowBase
{
    /// <summary>
    /// Maps each key to its input control, for the current template's fields only. BuildForm clears
    /// it, and its keys decide which fields Submit checks.
    /// </summary>
    private readonly Dictionary<string, Control> _fields = new();
    private readonly ObservableCollection<string> _images = new();
    private readonly ObservableCollection<string> _others = new();
    private MaterialTemplate? _template;

    public VoucherItem? Result { get; private set; }

    public MaterialFillDialog()
    {
        InitializeComponent();
        ImageList.ItemsSource = _images;
        OtherList.ItemsSource = _others;
        var svc = MaterialTemplateService.Instance;
        svc.LoadTemplates();
        // Falls back to the built-in templates when none are loaded, so the combo is not empty.
        TemplateCombo.ItemsSource = svc.Templates.Count > 0 ? svc.Templates.ToList() : svc.CreateBuiltInTemplates().ToList();
        TemplateCombo.SelectedIndex = 0;
    }

    private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _template = TemplateCombo.SelectedItem as MaterialTemplate;
        BuildForm();
    }

    private void BuildForm()
    {
        // Clearing both the panel and _fields keeps the previous template's keys out of validation
        // and out of the voucher.
        FormPanel.Children.Clear();
        _fields.Clear();
        var t = _template;
        if (t == null) return;
        var user = AuthService.Instance.CurrentUser;
        // The department is prefilled from the person whose account matches the signed-in user,
        // compared ignoring case; with no match it stays empty.
        var person = AppDataService.Instance.People.FirstOrDefault(p =>
            string.Equals(p.Account, user?.Account, StringComparison.OrdinalIgnoreCase));
        // Makeup templates relabel the start date as the makeup date, add the kind and time fields
        // when enabled, and never show an end date. Other categories never show the makeup fields.
        bool makeup = t.Category == VoucherCategory.Makeup;

        if (t.NeedApplicant) AddText("Applicant", "申请人", user?.Name ?? "");
        if (t.NeedDate) AddText("Date", "申请日期", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        if (t.NeedDepartment) AddText("Department", "所属部门", person?.Department ?? "");
        if (t.NeedLeaveType) AddChoice("LeaveType", "请假类型", VoucherText.LeaveTypes);
        if (t.NeedOvertimeType) AddChoice("OvertimeType", "加班类型", VoucherText.OvertimeTypes);
        if (t.NeedOffTime) AddChoice("OffTime", "调休时长", VoucherText.OffTimeOptions);
        if (t.NeedDestination) AddText("Destination", "出差地点");
        if (t.NeedTransport) AddText("Transport", "交通工具");
        if (t.NeedStartDate) AddDate("StartDate", makeup ? "补卡日期" : "开始日期");
        if (makeup && t.NeedMakeupType) AddChoice("MakeupKind", "补卡类型", VoucherText.MakeupKinds);
        if (makeup && t.NeedMakeupTime) AddText("MakeupTime", "打卡时间（如 09:00，可空）");
        if (!makeup && t.NeedEndDate) AddDate("EndDate", "结束日期");
        if (t.NeedOvertimeHours) AddText("OvertimeHours", "加班时长（小时）");
        if (t.NeedReason) AddText("Reason", string.IsNullOrWhiteSpace(t.ReasonLabel) ? "事由" : t.ReasonLabel, multi: true);
        if (t.NeedAmount) AddText("Amount", string.IsNullOrWhiteSpace(t.AmountLabel) ? "金额" : t.AmountLabel);
        if (t.NeedInvoiceNo) AddText("InvoiceNo", "发票号");
        if (t.NeedPayee) AddText("Payee", "收款人");
        if (t.NeedAccount) AddText("Account", "收款账户");
        if (t.NeedBank) AddText("Bank", "开户行");
        if (t.NeedRemark) AddText("Remark", "备注", multi: true);

        ImagesPanel.Visibility = t.NeedImages ? Visibility.Visible : Visibility.Collapsed;
        OthersPanel.Visibility = t.NeedOtherAttachments ? Visibility.Visible : Visibility.Collapsed;
        AuditorsBox.Text = t.Auditors;
    }

    private void AddField(string key, string label, Control input)
    {
        FormPanel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 4) });
        input.Margin = new Thickness(0, 0, 0, 8);
        FormPanel.Children.Add(input);
        _fields[key] = input;
    }

    /// <summary>
    /// Multi-line boxes accept Enter, wrap, and start 60 units tall; single-line boxes are 26 tall
    /// with centered text.
    /// </summary>
    private void AddText(string key, string label, string value = "", bool multi = false)
        => AddField(key, label, new TextBox
        {
            Text = value,
            MinHeight = multi ? 60 : 26,
            AcceptsReturn = multi,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center
        });

    private void AddChoice(string key, string label, string[] options)
        => AddField(key, label, new ComboBox { ItemsSource = options, IsEditable = true, SelectedIndex = 0 });

    private void AddDate(string key, string label)
        => AddField(key, label, new DatePicker { SelectedDate = DateTime.Today });

    /// <summary>
    /// A missing key or an unknown control type yields empty text. Dates become yyyy-MM-dd, or
    /// empty when none is picked.
    /// </summary>
    private string FieldValue(string key) => _fields.TryGetValue(key, out var c)
        ? c switch
        {
            TextBox tb => tb.Text.Trim(),
            ComboBox cb => cb.Text.Trim(),
            DatePicker dp => dp.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            _ => ""
        }
        : "";

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        var t = _template;
        if (t == null) return;
        // Only these three fields are required, and only when the template shows them; StartDate
        // is reported to the user as the date.
        foreach (var (key, name) in new[] { ("Reason", "事由"), ("Amount", "金额"), ("StartDate", "日期") })
        {
            if (_fields.ContainsKey(key) && FieldValue(key).Length == 0)
            {
                AppMessageBox.Show(this, $"请填写{name}。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        // 时长：加班填写小时数；有起止日期的按天数（含首尾）
        var duration = "";
        // A positive hour count wins: 2 gives 共 2 小时. Otherwise both dates must parse; dates two
        // days apart give 2 + 1 = 3 天, and the same day gives 1 天. Without an end date, as in
        // makeup vouchers, the duration stays empty.
        if (double.TryParse(FieldValue("OvertimeHours"), out var hours) && hours > 0) duration = $"共 {hours:0.#} 小时";
        else if (DateTime.TryParse(FieldValue("StartDate"), out var start) && DateTime.TryParse(FieldValue("EndDate"), out var end))
        {
            if (end < start)
            {
                AppMessageBox.Show(this, "结束日期不能早于开始日期。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            duration = $"共 {(end - start).Days + 1} 天";
        }

        var user = AuthService.Instance.CurrentUser;
        // A shown applicant field wins, even if edited; otherwise the signed-in user's name is
        // used.
        var applicant = _fields.ContainsKey("Applicant") ? FieldValue("Applicant") : user?.Name ?? "";
        // ASCII and full-width semicolons both split the chain, entries are trimmed and blanks
        // dropped. "A； B;;C" yields A, B, C, stored as "A;B;C", with A as the first auditor at
        // level 1.
        var chain = AuditorsBox.Text.Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The template's Need flags are copied onto the voucher alongside the values. Makeup is
        // stored as kind|time, so an empty time leaves a trailing bar, and non-makeup vouchers get
        // an empty string.
        var v = new VoucherItem
        {
            Title = string.IsNullOrWhiteSpace(t.Title) ? t.Name : t.Title,
            Type = VoucherText.CategoryName(t.Category),
            Applicant = applicant,
            Date = _fields.ContainsKey("Date") ? FieldValue("Date") : DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            State = "待审核",
            Amount = FieldValue("Amount"),
            Summary = FieldValue("Reason"),
            History = $"{applicant} 提交申请 · {DateTime.Now:MM-dd HH:mm}",
            Auditors = string.Join(";", chain),
            Auditor = chain.FirstOrDefault() ?? "",
            AuditLevel = 1,
            Category = t.Category.ToString(),
            DurationText = duration,
            Department = FieldValue("Department"),
            StartDate = FieldValue("StartDate"),
            EndDate = FieldValue("EndDate"),
            LeaveType = FieldValue("LeaveType"),
            OvertimeType = FieldValue("OvertimeType"),
            OffTime = FieldValue("OffTime"),
            Destination = FieldValue("Destination"),
            Transport = FieldValue("Transport"),
            Makeup = t.Category == VoucherCategory.Makeup ? FieldValue("MakeupKind") + "|" + FieldValue("MakeupTime") : "",
            InvoiceNo = FieldValue("InvoiceNo"),
            Payee = FieldValue("Payee"),
            Account = FieldValue("Account"),
            Bank = FieldValue("Bank"),
            Remark = FieldValue("Remark"),
            NeedApplicant = t.NeedApplicant, NeedDate = t.NeedDate, NeedDepartment = t.NeedDepartment,
            NeedReason = t.NeedReason, NeedAmount = t.NeedAmount, NeedInvoiceNo = t.NeedInvoiceNo,
            NeedPayee = t.NeedPayee, NeedAccount = t.NeedAccount, NeedBank = t.NeedBank,
            NeedStartDate = t.NeedStartDate, NeedEndDate = t.NeedEndDate, NeedLeaveType = t.NeedLeaveType,
            NeedOvertimeType = t.NeedOvertimeType, NeedOffTime = t.NeedOffTime, NeedDestination = t.NeedDestination,
            NeedTransport = t.NeedTransport, NeedImages = t.NeedImages, NeedOtherAttachments = t.NeedOtherAttachments,
            NeedRemark = t.NeedRemark,
            OtherAttachment = string.Join(";", _others)
        };

        // 单据 PDF（含图片）作为附件；生成失败时仍提交，附件只保留图片
        var attachments = _images.ToList();
        try
        {
            var data = new VoucherFormData
            {
                Applicant = v.Applicant, Date = v.Date, Department = v.Department, Reason = v.Summary,
                Amount = v.Amount, Remark = v.Remark, InvoiceNo = v.InvoiceNo, Payee = v.Payee,
                Account = v.Account, Bank = v.Bank, StartDate = v.StartDate, EndDate = v.EndDate,
                DurationText = v.DurationText, LeaveType = v.LeaveType, OvertimeType = v.OvertimeType,
                OffTime = v.OffTime, Destination = v.Destination, Transport = v.Transport, Makeup = v.Makeup,
                Images = _images.ToList()
            };
            // The PDF goes into a folder named after the voucher Id under the app data folder.
            var dir = Path.Combine(SettingsService.Instance.AppDataFolder, "vouchers", v.Id);
            // Inserting at index 0 puts the PDF ahead of the images in the attachment list.
            attachments.Insert(0, MaterialExportService.ExportPdf(t, data, dir));
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Log("error", "[单据] 生成 PDF 失败: " + ex.Message);
        }
        // Attachments are joined with semicolons; other files go separately into OtherAttachment.
        v.Attachment = string.Join(";", attachments);

        Result = v;
        DialogResult = true;
    }

    private void AddImages_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;
        // Files are added only when the dialog is confirmed, and a path already listed is skipped
        // by exact string match.
        foreach (var f in dlg.FileNames) if (!_images.Contains(f)) _images.Add(f);
    }

    private void AddOthers_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择附件", Multiselect = true };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var f in dlg.FileNames) if (!_others.Contains(f)) _others.Add(f);
    }

    private void RemoveListItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Shared by both lists: the sender picks the collection, and only a selected string path
        // is removed.
        if (sender is ListBox lb && lb.SelectedItem is string path)
            (lb == ImageList ? _images : _others).Remove(path);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
