/*
 * Edits one material-registration template in a dialog. The constructor first loads auditor
 * candidates, then either copies an existing template into the check boxes, radio buttons and
 * auditor rows, or selects the first category; for a new template, that category change pulls in
 * the built-in preset. The auditor chain is a stack of code-built Grid rows in AuditorChainPanel,
 * parsed from and saved back to a ';'-separated string. Saving copies control state into a
 * template through ApplyToTemplate and persists it with MaterialTemplateService. The result is
 * exposed through CurrentTemplate together with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views;

/// <summary>
/// 材料登记模板编辑对话框：各类单据的登记项与审核链配置
/// </summary>
public partial class MaterialDialog : DialogWindowBase
{
    /// <summary>
    /// The template being edited; null means the dialog creates a new one on save.
    /// </summary>
    private readonly MaterialTemplate? _template;
    /// <summary>
    /// Fixed at construction. It decides whether category changes overwrite the check boxes with
    /// presets and whether saving creates a new template with a fresh Id.
    /// </summary>
    private readonly bool _isNew;

    /// <summary>
    /// Assigned only in SaveTemplate_Click, so it stays null when the dialog is closed through
    /// Close_Click.
    /// </summary>
    public MaterialTemplate? CurrentTemplate { get; private set; }

    /// <summary>
    /// Delegates with a null template, so this constructor always opens the dialog in create mode.
    /// </summary>
    public MaterialDialog() : this(null) { }

    /// <summary>
    /// 审核人候选：管理员角色 + 有审核报销单据权限的成员。
    /// </summary>
    private readonly List<string> _auditorNames = new();

    public MaterialDialog(MaterialTemplate? template)
    {
        // Must run first, because every following step reads or writes named controls.
        InitializeComponent();
        _template = template;
        _isNew = template == null;

        // Candidates are loaded before any auditor row is built, because each row's ComboBox uses
        // this list as its ItemsSource and needs it to match the preselected name.
        LoadAuditorNames();

        if (template != null)
        {
            // _isNew is already false here, so the SelectionChanged raised by LoadTemplate only
            // updates section visibility and does not apply a preset over the saved flags.
            LoadTemplate(template);
        }
        else
        {
            // When this changes the index, CategoryBox_SelectionChanged runs and, since _isNew is
            // true, fills the check boxes from the category-0 preset.
            CategoryBox.SelectedIndex = 0;
            // An empty chain string still produces one blank level row.
            RebuildAuditorChain("");
        }
    }

    private void LoadAuditorNames()
    {
        // Cleared first so that a repeated call does not duplicate names.
        _auditorNames.Clear();
        try
        {
            // Distinct keeps a person who matches both conditions, or a repeated name, from
            // appearing twice in the drop-down.
            _auditorNames.AddRange(
                AppDataService.Instance.People
                    .Where(p => p.Role == "管理员" || p.PermissionsDetail.CanApproveVouchers)
                    .Select(p => p.Name)
                    .Distinct());
        }
        catch (Exception ex)
        {
            // 审核人名单读取失败时链路为空，不影响编辑
            ClientDiagnostics.Swallow(ex, null);
        }
    }

    /// <summary>
    /// Indexes 0 to 10 are cast straight to the enum, so the CategoryBox items must follow the enum
    /// order. Any other index, such as -1 when nothing is selected, falls back to General.
    /// </summary>
    private VoucherCategory SelectedCategory =>
        this.CategoryBox.SelectedIndex is >= 0 and < 11
            ? (VoucherCategory)this.CategoryBox.SelectedIndex
            : VoucherCategory.General;

    private void LoadTemplate(MaterialTemplate t)
    {
        // Setting the category can raise SelectionChanged, but no event fires if the index is
        // unchanged. That is why UpdateCategoryUI is also called explicitly at the end.
        this.CategoryBox.SelectedIndex = (int)t.Category;
        this.TitleBox.Text = t.Title;

        this.ChkApplicant.IsChecked = t.NeedApplicant;
        this.ChkDate.IsChecked = t.NeedDate;
        this.ChkDepartment.IsChecked = t.NeedDepartment;
        this.ChkAmount.IsChecked = t.NeedAmount;
        // The label is mapped to one radio button; an unrecognised label selects the default
        // radio.
        this.SetAmountLabel(t.AmountLabel);
        this.ChkInvoiceNo.IsChecked = t.NeedInvoiceNo;
        this.ChkPayee.IsChecked = t.NeedPayee;
        this.ChkAccount.IsChecked = t.NeedAccount;
        this.ChkBank.IsChecked = t.NeedBank;

        this.ChkLeaveType.IsChecked = t.NeedLeaveType;
        this.ChkOvertimeType.IsChecked = t.NeedOvertimeType;
        this.ChkOvertimeHours.IsChecked = t.NeedOvertimeHours;
        this.ChkOffTime.IsChecked = t.NeedOffTime;
        this.ChkStartDate.IsChecked = t.NeedStartDate;
        this.ChkEndDate.IsChecked = t.NeedEndDate;
        this.ChkDestination.IsChecked = t.NeedDestination;
        this.ChkTransport.IsChecked = t.NeedTransport;
        this.ChkMakeupType.IsChecked = t.NeedMakeupType;
        this.ChkMakeupTime.IsChecked = t.NeedMakeupTime;

        this.SetReasonLabel(t.ReasonLabel);

        this.ChkImages.IsChecked = t.NeedImages;
        this.ChkOtherAttachments.IsChecked = t.NeedOtherAttachments;
        this.ChkRemark.IsChecked = t.NeedRemark;
        // A null Auditors value is treated as empty, which gives a single blank level.
        this.RebuildAuditorChain(t.Auditors ?? "");
        UpdateCategoryUI((int)t.Category);
    }

    private void ApplyToTemplate(MaterialTemplate t)
    {
        t.Category = SelectedCategory;
        // A blank or whitespace-only title falls back to "单据模板"; otherwise the title is trimmed.
        // Name is then kept equal to Title.
        t.Title = string.IsNullOrWhiteSpace(this.TitleBox.Text) ? "单据模板" : this.TitleBox.Text.Trim();
        t.Name = t.Title;

        t.NeedApplicant = this.ChkApplicant.IsChecked == true;
        t.NeedDate = this.ChkDate.IsChecked == true;
        t.NeedDepartment = this.ChkDepartment.IsChecked == true;
        // NeedReason is forced to true on every save; only its label is configurable.
        t.NeedReason = true;
        // The default radio is not checked by the getter, so choosing it saves an empty label.
        t.ReasonLabel = this.SelectedReasonLabel;
        t.NeedAmount = this.ChkAmount.IsChecked == true;
        t.AmountLabel = this.SelectedAmountLabel;
        t.NeedInvoiceNo = this.ChkInvoiceNo.IsChecked == true;
        t.NeedPayee = this.ChkPayee.IsChecked == true;
        t.NeedAccount = this.ChkAccount.IsChecked == true;
        t.NeedBank = this.ChkBank.IsChecked == true;

        t.NeedLeaveType = this.ChkLeaveType.IsChecked == true;
        t.NeedOvertimeType = this.ChkOvertimeType.IsChecked == true;
        t.NeedOvertimeHours = this.ChkOvertimeHours.IsChecked == true;
        t.NeedOffTime = this.ChkOffTime.IsChecked == true;
        t.NeedStartDate = this.ChkStartDate.IsChecked == true;
        t.NeedEndDate = this.ChkEndDate.IsChecked == true;
        t.NeedDestination = this.ChkDestination.IsChecked == true;
        t.NeedTransport = this.ChkTransport.IsChecked == true;
        t.NeedMakeupType = this.ChkMakeupType.IsChecked == true;
        t.NeedMakeupTime = this.ChkMakeupTime.IsChecked == true;

        t.NeedImages = this.ChkImages.IsChecked == true;
        t.NeedOtherAttachments = this.ChkOtherAttachments.IsChecked == true;
        t.NeedRemark = this.ChkRemark.IsChecked == true;
        // Rows left empty are skipped. For example, rows "A", blank, "B" save as "A;B", and an
        // all-blank chain saves as "".
        t.Auditors = string.Join(";", this.GetAuditorChain());
    }

    /// <summary>
    /// 按 ';' 分隔的审核人链重建界面：每级一个「审核人下拉 + 加一级/删一级」步骤。
    /// </summary>
    private void RebuildAuditorChain(string auditors)
    {
        this.AuditorChainPanel.Children.Clear();
        // Empty and whitespace entries are dropped and the rest trimmed, so " A; ;B;" becomes
        // ["A", "B"].
        var parts = (auditors ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            // Guarantees at least one row, so the panel is never empty.
            parts = new[] { "" };
        }

        foreach (var part in parts)
        {
            this.AddAuditorRow(part);
        }
    }

    /// <summary>
    /// 追加一级审核人：步骤标识 + 审核人下拉 + 加一级（+）+ 删一级（−）。
    /// </summary>
    private void AddAuditorRow(string selected = "")
    {
        // Four columns hold the level label, the stretching drop-down, and the add and remove
        // buttons. RefreshLevelLabels and GetAuditorChain depend on the label being child 0 and
        // the ComboBox being child 1.
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The number is taken from the current row count, which is correct because rows are only
        // ever appended at the end.
        var level = this.AuditorChainPanel.Children.Count + 1;
        var label = new TextBlock
        {
            Text = $"第 {level} 级",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)this.FindResource("TextSecondaryBrush"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        var box = new ComboBox
        {
            Height = 30,
            FontSize = 13,
            ItemsSource = this._auditorNames
        };
        if (!string.IsNullOrEmpty(selected))
        {
            // The box is not editable, so a saved name that is not among the candidates leaves the
            // box blank. GetAuditorChain then drops that level on the next save.
            box.SelectedItem = selected;
        }

        // 选中后把所选全名挂到 ToolTip，方便核对是不是想要的人
        box.SelectionChanged += (_, _) =>
        {
            // The handler is attached after the initial SelectedItem is set, so preloaded rows get
            // no ToolTip until the user changes the selection.
            if (box.SelectedItem is string picked)
            {
                box.ToolTip = picked;
            }
        };

        Grid.SetColumn(box, 1);
        row.Children.Add(box);

        // 加一级：在末尾追加一个空行；删一级：移除本行（删空时补回一行）
        var add = new Button
        {
            Style = (Style)this.FindResource("StepButton"),
            Content = new System.Windows.Shapes.Path
            {
                Width = 12, Height = 12, Stretch = System.Windows.Media.Stretch.Uniform,
                Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2,
                Data = System.Windows.Media.Geometry.Parse("M0,6 L12,6 M6,0 L6,12")
            },
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "增加一级审核",
            Background = (System.Windows.Media.Brush)this.FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White
        };
        // Always appends a blank row at the bottom, not directly below the clicked row.
        add.Click += (_, _) => this.AddAuditorRow();
        Grid.SetColumn(add, 2);
        row.Children.Add(add);

        var remove = new Button
        {
            Style = (Style)this.FindResource("StepButton"),
            Content = new System.Windows.Shapes.Path
            {
                Width = 12, Height = 12, Stretch = System.Windows.Media.Stretch.Uniform,
                Stroke = (System.Windows.Media.Brush)this.FindResource("TextSecondaryBrush"), StrokeThickness = 2,
                Data = System.Windows.Media.Geometry.Parse("M0,6 L12,6")
            },
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "删除该级",
            Background = (System.Windows.Media.Brush)this.FindResource("BorderBrush"),
            Foreground = (System.Windows.Media.Brush)this.FindResource("TextSecondaryBrush")
        };
        remove.Click += (_, _) =>
        {
            // Removal is followed by renumbering. For example, deleting level 2 of 3 relabels the
            // former level 3 as "第 2 级".
            this.AuditorChainPanel.Children.Remove(row);
            this.RefreshLevelLabels();
            // Removing the last row adds back one blank row, so the chain always shows at least
            // one level.
            if (this.AuditorChainPanel.Children.Count == 0)
            {
                this.AddAuditorRow();
            }
        };
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);

        this.AuditorChainPanel.Children.Add(row);
    }

    /// <summary>
    /// 删除/重排级数后刷新「第 N 级」标签。
    /// </summary>
    private void RefreshLevelLabels()
    {
        for (var i = 0; i < this.AuditorChainPanel.Children.Count; i++)
        {
            // Rows are matched by type, and the label is looked up at child index 0 as built in
            // AddAuditorRow.
            if (this.AuditorChainPanel.Children[i] is Grid row && row.Children[0] is TextBlock label)
            {
                label.Text = $"第 {i + 1} 级";
            }
        }
    }

    /// <summary>
    /// 按页面顺序收集审核人链（跳过没选人的空级）。
    /// </summary>
    private List<string> GetAuditorChain()
    {
        var chain = new List<string>();
        foreach (var item in this.AuditorChainPanel.Children)
        {
            // Reads the ComboBox Text rather than SelectedItem. Levels are collected in panel
            // order, and whitespace-only text is skipped.
            if (item is Grid row && row.Children[1] is ComboBox box && !string.IsNullOrWhiteSpace(box.Text))
            {
                chain.Add(box.Text.Trim());
            }
        }

        return chain;
    }

    private void ApplyPreset(VoucherCategory category)
    {
        // The built-in set is recreated on every call and the first template of the matching
        // category is used. If none matches, the default template is used. Title, category and the
        // auditor chain are left untouched.
        var preset = MaterialTemplateService.Instance.CreateBuiltInTemplates()
            .FirstOrDefault(x => x.Category == category)
            ?? MaterialTemplateService.Instance.CreateDefaultTemplate();

        this.ChkApplicant.IsChecked = preset.NeedApplicant;
        this.ChkDate.IsChecked = preset.NeedDate;
        this.ChkDepartment.IsChecked = preset.NeedDepartment;
        this.ChkAmount.IsChecked = preset.NeedAmount;
        this.SetReasonLabel(preset.ReasonLabel);
        this.SetAmountLabel(preset.AmountLabel);
        this.ChkInvoiceNo.IsChecked = preset.NeedInvoiceNo;
        this.ChkPayee.IsChecked = preset.NeedPayee;
        this.ChkAccount.IsChecked = preset.NeedAccount;
        this.ChkBank.IsChecked = preset.NeedBank;

        this.ChkLeaveType.IsChecked = preset.NeedLeaveType;
        this.ChkOvertimeType.IsChecked = preset.NeedOvertimeType;
        this.ChkOvertimeHours.IsChecked = preset.NeedOvertimeHours;
        this.ChkOffTime.IsChecked = preset.NeedOffTime;
        this.ChkStartDate.IsChecked = preset.NeedStartDate;
        this.ChkEndDate.IsChecked = preset.NeedEndDate;
        this.ChkDestination.IsChecked = preset.NeedDestination;
        this.ChkTransport.IsChecked = preset.NeedTransport;
        this.ChkMakeupType.IsChecked = preset.NeedMakeupType;
        this.ChkMakeupTime.IsChecked = preset.NeedMakeupTime;

        this.ChkImages.IsChecked = preset.NeedImages;
        this.ChkOtherAttachments.IsChecked = preset.NeedOtherAttachments;
        this.ChkRemark.IsChecked = preset.NeedRemark;
    }

    private void UpdateCategoryUI(int index)
    {
        // Only the Makeup category switches the layout: it hides the amount section, shows the
        // makeup section and relabels the start-date box as "补卡日期".
        var isMakeup = index == (int)VoucherCategory.Makeup;
        // The null checks cover calls that can arrive while InitializeComponent is still creating
        // the named elements.
        if (this.AmountSection is not null)
        {
            this.AmountSection.Visibility = isMakeup ? Visibility.Collapsed : Visibility.Visible;
        }
        if (this.MakeupSection is not null)
        {
            this.MakeupSection.Visibility = isMakeup ? Visibility.Visible : Visibility.Collapsed;
        }
        if (this.ChkStartDate is not null)
        {
            this.ChkStartDate.Content = isMakeup ? "补卡日期" : "开始日期";
        }
    }

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Presets apply only in create mode, so switching category while editing keeps the saved
        // flags. An index of -1 is ignored.
        if (this._isNew && this.CategoryBox.SelectedIndex >= 0)
        {
            this.ApplyPreset(this.SelectedCategory);
        }

        if (this.CategoryBox.SelectedIndex >= 0)
        {
            this.UpdateCategoryUI(this.CategoryBox.SelectedIndex);
        }
    }

    private void ChkAmount_Checked(object sender, RoutedEventArgs e)
    {
        // The amount-label radios are enabled only while the amount check box is checked. The null
        // check covers events raised during InitializeComponent.
        if (this.AmountLabelPanel is not null)
        {
            this.AmountLabelPanel.IsEnabled = this.ChkAmount.IsChecked == true;
        }
    }

    private void RadioAmount_Checked(object sender, RoutedEventArgs e) { }

    private void RadioReason_Checked(object sender, RoutedEventArgs e) { }

    private string SelectedAmountLabel
    {
        get
        {
            // The first checked radio wins. "None", the default radio and no selection all yield
            // "".
            if (this.RadioAmountNone.IsChecked == true) return "";
            if (this.RadioAmountExpense.IsChecked == true) return "报销金额";
            if (this.RadioAmountTravel.IsChecked == true) return "差旅金额";
            if (this.RadioAmountLoan.IsChecked == true) return "借款金额";
            if (this.RadioAmountPayment.IsChecked == true) return "付款金额";
            if (this.RadioAmountPurchase.IsChecked == true) return "采购金额";
            return "";
        }
    }

    private string SelectedReasonLabel
    {
        get
        {
            if (this.RadioReasonExpense.IsChecked == true) return "报销事由";
            if (this.RadioReasonLoan.IsChecked == true) return "借款事由";
            if (this.RadioReasonPayment.IsChecked == true) return "付款事由";
            if (this.RadioReasonPurchase.IsChecked == true) return "采购事由";
            if (this.RadioReasonLeave.IsChecked == true) return "请假事由";
            if (this.RadioReasonTrip.IsChecked == true) return "出差事由";
            if (this.RadioReasonOvertime.IsChecked == true) return "加班事由";
            if (this.RadioReasonOffTime.IsChecked == true) return "调休事由";
            if (this.RadioReasonMakeup.IsChecked == true) return "补卡事由";
            return "";
        }
    }

    private void SetAmountLabel(string? label)
    {
        // Null or whitespace becomes "". Every radio is assigned explicitly, so an earlier
        // selection is cleared.
        label = string.IsNullOrWhiteSpace(label) ? "" : label.Trim();
        this.RadioAmountNone.IsChecked = label == "";
        this.RadioAmountExpense.IsChecked = label == "报销金额";
        this.RadioAmountTravel.IsChecked = label == "差旅金额";
        this.RadioAmountLoan.IsChecked = label == "借款金额";
        this.RadioAmountPayment.IsChecked = label == "付款金额";
        this.RadioAmountPurchase.IsChecked = label == "采购金额";
        // Any non-empty label outside the five known values checks RadioAmountDefault. For
        // example, "Fee" selects the default, while "" selects RadioAmountNone.
        this.RadioAmountDefault.IsChecked = !string.IsNullOrEmpty(label)
            && this.RadioAmountExpense.IsChecked != true
            && this.RadioAmountTravel.IsChecked != true
            && this.RadioAmountLoan.IsChecked != true
            && this.RadioAmountPayment.IsChecked != true
            && this.RadioAmountPurchase.IsChecked != true;
    }

    private void SetReasonLabel(string? label)
    {
        // Unlike the amount label, an empty label here selects the default radio, because this
        // group has no "none" option.
        label = string.IsNullOrWhiteSpace(label) ? "" : label.Trim();
        this.RadioReasonExpense.IsChecked = label == "报销事由";
        this.RadioReasonLoan.IsChecked = label == "借款事由";
        this.RadioReasonPayment.IsChecked = label == "付款事由";
        this.RadioReasonPurchase.IsChecked = label == "采购事由";
        this.RadioReasonLeave.IsChecked = label == "请假事由";
        this.RadioReasonTrip.IsChecked = label == "出差事由";
        this.RadioReasonOvertime.IsChecked = label == "加班事由";
        this.RadioReasonOffTime.IsChecked = label == "调休事由";
        this.RadioReasonMakeup.IsChecked = label == "补卡事由";
        this.RadioReasonDefault.IsChecked = string.IsNullOrEmpty(label)
            || (this.RadioReasonExpense.IsChecked != true
                && this.RadioReasonLoan.IsChecked != true
                && this.RadioReasonPayment.IsChecked != true
                && this.RadioReasonPurchase.IsChecked != true
                && this.RadioReasonLeave.IsChecked != true
                && this.RadioReasonTrip.IsChecked != true
                && this.RadioReasonOvertime.IsChecked != true
                && this.RadioReasonOffTime.IsChecked != true
                && this.RadioReasonMakeup.IsChecked != true);
    }

    private void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (this._isNew)
        {
            // A new template gets a fresh GUID Id and is added to the service's in-memory
            // Templates list before SaveTemplate persists it.
            var newTemplate = new MaterialTemplate { Id = Guid.NewGuid().ToString() };
            this.ApplyToTemplate(newTemplate);
            MaterialTemplateService.Instance.Templates.Add(newTemplate);
            MaterialTemplateService.Instance.SaveTemplate(newTemplate);
            this.CurrentTemplate = newTemplate;
        }
        else if (this._template is not null)
        {
            // An existing template is changed in place, so callers holding that same instance see
            // the edits.
            this.ApplyToTemplate(this._template);
            MaterialTemplateService.Instance.SaveTemplate(this._template);
            this.CurrentTemplate = this._template;
        }

        this.DialogResult = true;
        this.Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // No ApplyToTemplate call happens on this path, so the edited template object and
        // CurrentTemplate stay as they were.
        this.DialogResult = false;
        this.Close();
    }
}
