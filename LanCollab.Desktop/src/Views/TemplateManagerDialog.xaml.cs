/*
 * Shows the material templates held by the shared MaterialTemplateService singleton in a grid and
 * lets the user create, edit and delete them through MaterialDialog and a confirmation box. After
 * each confirmed change, RefreshList reloads the service and rebinds the grid to a new list.
 * SelectById then restores the selection by Id. The grid is always bound to a snapshot list, so it
 * shows changes only when RefreshList runs again.
 */
using System.Linq;
using System.Windows;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views
{
    // 材料登记模板管理弹窗：增删改材料库（4 类登记模板）
    public partial class TemplateManagerDialog : DialogWindowBase
    {
        public TemplateManagerDialog()
        {
            InitializeComponent();
            RefreshList();
        }

        private void RefreshList()
        {
            MaterialTemplateService.Instance.LoadTemplates();
            // ToList hands the grid a separate list, so rows only update when this method runs
            // again.
            TemplateGrid.ItemsSource = MaterialTemplateService.Instance.Templates.ToList();
            // The first row is chosen only when templates exist and nothing is selected, so an
            // empty library leaves the grid without a selection.
            if (MaterialTemplateService.Instance.Templates.Count > 0
                && TemplateGrid.SelectedIndex < 0)
            {
                TemplateGrid.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Null when no row is selected, which Edit and Delete check before acting.
        /// </summary>
        private MaterialTemplate? Selected => TemplateGrid.SelectedItem as MaterialTemplate;

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new MaterialDialog(null) { Owner = this };
            // The grid is refreshed only when the dialog is confirmed and returns a template; a
            // cancelled dialog changes nothing here.
            if (dlg.ShowDialog() == true && dlg.CurrentTemplate != null)
            {
                RefreshList();
                SelectById(dlg.CurrentTemplate.Id);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var tpl = Selected;
            if (tpl == null)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("请先选择一个模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new MaterialDialog(tpl) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                RefreshList();
                // The selection is restored by the Id read before the dialog opened, since the
                // grid has just been rebound.
                SelectById(tpl.Id);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var tpl = Selected;
            if (tpl == null)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("请先选择一个模板。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var confirm = NORVALOR.Shared.Controls.AppMessageBox.Show(
                $"确定删除模板「{tpl.Name}」吗？此操作不可恢复。",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, leaves the template in place.
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
            MaterialTemplateService.Instance.DeleteTemplate(tpl);
            // After deletion the grid usually has no selection, so RefreshList falls back to the
            // first row if any templates remain.
            RefreshList();
        }

        private void SelectById(string id)
        {
            // The index is found in the service list, which matches the grid's row order because
            // the grid was bound from the same collection; a template third in the list gives
            // SelectedIndex 2, and an unknown Id leaves the selection unchanged.
            var list = MaterialTemplateService.Instance.Templates.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id)
                {
                    TemplateGrid.SelectedIndex = i;
                    return;
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Reports true however the window was used, since every change has already been saved
            // through the service.
            DialogResult = true;
            Close();
        }
    }
}
