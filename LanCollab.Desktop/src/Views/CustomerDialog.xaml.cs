using System.Windows;
using LanCollab.Desktop.Models;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

/// <summary>新增 / 编辑外部联系人；保存时才把输入写回联系人对象。</summary>
public partial class CustomerDialog : DialogWindowBase
{
    private readonly ExternalContactItem _item;
    private List<string> _hidden;

    private CustomerDialog(Window? owner, ExternalContactItem item, List<string> groups, bool canManageGroups)
    {
        Owner = owner;
        _item = item;
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(item.Name) ? "新增联系人" : "编辑联系人";
        NameBox.Text = item.Name;
        PhoneBox.Text = item.Phone;
        CompanyBox.Text = item.Company;
        RemarkBox.Text = item.Remark;
        var items = groups.ToList();
        if (!string.IsNullOrWhiteSpace(item.Tag) && !items.Contains(item.Tag)) items.Insert(0, item.Tag);
        GroupCombo.ItemsSource = items;
        // 有分组管理权限时可直接输入新分组名，否则只能从现有分组中选
        GroupCombo.IsEditable = canManageGroups;
        GroupCombo.Text = item.Tag;
        GroupCombo.SelectedItem = item.Tag;
        _hidden = item.HiddenList;
        UpdateHiddenText();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>弹出联系人编辑框；确认保存返回 true（contact 已被更新）。</summary>
    public static bool Show(Window? owner, ExternalContactItem contact, List<string> groups, bool canManageGroups)
        => new CustomerDialog(owner, contact, groups, canManageGroups).ShowDialog() == true;

    private void UpdateHiddenText()
        => HiddenText.Text = _hidden.Count == 0 ? "对所有同事可见" : $"对 {_hidden.Count} 位同事隐藏";

    private void PickHidden_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PersonPickerDialog(_hidden) { Owner = this, Title = "选择不可见的同事" };
        if (dlg.ShowDialog() != true) return;
        _hidden = dlg.SelectedAccounts.ToList();
        UpdateHiddenText();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var phone = PhoneBox.Text.Trim();
        if (name.Length == 0 && phone.Length == 0)
        {
            AppMessageBox.Show(this, "请至少填写姓名或电话。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _item.Name = name;
        _item.Phone = phone;
        _item.Company = CompanyBox.Text.Trim();
        var tag = (GroupCombo.IsEditable ? GroupCombo.Text : GroupCombo.SelectedItem as string)?.Trim();
        if (!string.IsNullOrEmpty(tag)) _item.Tag = tag;
        _item.Remark = RemarkBox.Text.Trim();
        _item.SetHidden(_hidden);
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
