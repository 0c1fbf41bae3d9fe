/*
 * Adds a new job position or edits an existing one, checks the name for duplicates, and saves the
 * shared position list. Passing an existing PositionItem switches the dialog to edit mode: the
 * fields are prefilled and Save updates that object in place. Otherwise Save appends a new item.
 * On success, Position holds the saved item and DialogResult is true.
 */
using System.Windows;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class PositionDialog : DialogWindowBase
{
    private readonly PositionItem? _editPos;

    public string WindowTitle => _editPos != null ? "编辑职位" : "添加职位";

    public PositionDialog(Window owner, PositionItem? editPos = null)
    {
        Owner = owner;
        _editPos = editPos;

        InitializeComponent();
        DataContext = this;

        if (_editPos != null)
        {
            PosNameBox.Text = _editPos.Name;
            PosDescBox.Text = _editPos.Description;
        }
    }

    public PositionItem? Position { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = PosNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            AppMessageBox.Show("请输入职位名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 重名校验
        var dup = AppDataService.Instance.Positions.FirstOrDefault(p => p.Name == name);
        // The name match is exact and case-sensitive. Comparing against _editPos by reference lets
        // an edited position keep its own name.
        if (dup != null && dup != _editPos)
        {
            AppMessageBox.Show("该职位已存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_editPos != null)
        {
            _editPos.Name = name;
            _editPos.Description = PosDescBox.Text.Trim();
            AppDataService.Instance.SavePositions();
            Position = _editPos;
        }
        else
        {
            // SortOrder is taken as the count before the add, so with 3 existing positions the new
            // one gets 3 and sorts last.
            Position = new PositionItem
            {
                Name = name,
                Description = PosDescBox.Text.Trim(),
                SortOrder = AppDataService.Instance.Positions.Count
            };
            AppDataService.Instance.Positions.Add(Position);
            AppDataService.Instance.SavePositions();
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
