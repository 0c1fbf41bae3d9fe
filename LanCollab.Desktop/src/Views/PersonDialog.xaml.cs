/*
 * Collects a team member's details in a modal dialog, used both to create a new member and to edit
 * an existing one passed to the constructor. The constructor fills the department and position
 * lists, then either copies the edited member into the controls or sets defaults. On confirm,
 * input is checked and the login account is created or updated on the server with the current
 * user's credentials. Only after that succeeds are the fields written into Result and any newly
 * picked avatar uploaded. Permissions live in one field that the separate permission dialog
 * replaces, and the avatar preview follows either the picked file or the member's stored image.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Views;

public partial class PersonDialog : DialogWindowBase
{
    /// <summary>
    /// In edit mode this is the very object passed to the constructor, so confirmed changes land
    /// directly on the caller's item; in create mode it is a fresh item.
    /// </summary>
    public PersonItem Result { get; private set; }
    private readonly bool _isEdit;
    /// <summary>
    /// Holds the permissions shown in the summary; ApplyPermissions and the permission dialog
    /// replace it, and CollectPermissions hands it back on save.
    /// </summary>
    private PermissionSet _permissionSet = PermissionSet.DefaultMember();
    // 新选的头像文件，确定保存时上传到服务器
    private string? _pendingAvatarFile;

    public PersonDialog(IEnumerable<DepartmentItem> departments, PersonItem? edit = null)
    {
        InitializeComponent();
        foreach (var d in departments) DeptBox.Items.Add(d);
        // Positions are ordered by SortOrder, then Name, so index 0 chosen for a new member is the
        // first in that order.
        foreach (var p in AppDataService.Instance.Positions.OrderBy(p => p.SortOrder).ThenBy(p => p.Name))
            PositionBox.Items.Add(p);

        if (edit != null)
        {
            _isEdit = true;
            TitleText.Text = "编辑成员";
            Title = "编辑成员";
            Result = edit;
            NameBox.Text = edit.Name;
            AccountBox.Text = edit.Account;
            PhoneBox.Text = edit.Phone ?? "";
            // Department and position are matched by name; if no item matches, the selection stays
            // null and the user must pick a department before saving.
            DeptBox.SelectedItem = DeptBox.Items.Cast<DepartmentItem>().FirstOrDefault(d => d.Name == edit.Department);
            PositionBox.SelectedItem = PositionBox.Items.Cast<PositionItem>().FirstOrDefault(p => p.Name == edit.Position);
            RoleBox.Text = edit.Role;
            ApplyPermissions(edit.PermissionsDetail);
        }
        else
        {
            Result = new PersonItem { Avatar = "", Status = "离线" };
            PositionBox.SelectedIndex = 0;
            RoleBox.SelectedIndex = 0;
            ApplyPermissions(PermissionSet.DefaultMember());
        }
        // Runs after Result is set, because the preview reads Result's stored image and
        // AvatarText.
        RefreshAvatarPreview();
        // 用 Loaded 确保对话框显示后焦点落到「姓名」框
        Loaded += (_, _) => NameBox.Focus();
        KeyDown += (_, e) =>
        {
            // Enter anywhere in the window runs the same validation and save path as the OK
            // button.
            if (e.Key == System.Windows.Input.Key.Enter) Ok_Click(this, new RoutedEventArgs());
        };
        // Only admins see the permission editor; others keep the default or existing set.
        OpenPermButton.Visibility = PermissionService.IsAdmin ? Visibility.Visible : Visibility.Collapsed;

    }

    private void ChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif"
        };
        // Cancelling the picker leaves any earlier pending file in place.
        if (dialog.ShowDialog(this) != true) return;
        _pendingAvatarFile = dialog.FileName;
        RefreshAvatarPreview();
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While no new file is picked, every name edit refreshes the preview; a picked file's
        // preview is left alone.
        if (string.IsNullOrWhiteSpace(_pendingAvatarFile)) RefreshAvatarPreview();
    }

    private void RefreshAvatarPreview()
    {
        // 优先显示刚选的头像文件；否则显示该成员当前已有的本地头像
        ImageSource? image = null;
        // A pending path that no longer exists falls through to the member's stored image.
        if (!string.IsNullOrWhiteSpace(_pendingAvatarFile) && File.Exists(_pendingAvatarFile))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the file fully during EndInit, so the file is not held open;
                // decoding at width 112 keeps the aspect ratio, and Freeze makes the bitmap
                // immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_pendingAvatarFile, UriKind.Absolute);
                bitmap.DecodePixelWidth = 112;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch { image = null; }
        }
        else
        {
            image = AvatarService.Instance.GetLocalImage(Result);
        }

        // Exactly one of the image and the fallback text is visible.
        AvatarImage.Source = image;
        AvatarImage.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
        AvatarPreviewText.Text = Result.AvatarText;
        AvatarPreviewText.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order (name, account, password only on create, department); the first
        // failure shows a prompt and keeps the dialog open.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            AppMessageBox.Show(this, "请输入姓名。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(AccountBox.Text))
        {
            AppMessageBox.Show(this, "请输入账号。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!_isEdit && string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            AppMessageBox.Show(this, "请输入密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (DeptBox.SelectedItem is not DepartmentItem dept)
        {
            AppMessageBox.Show(this, "请选择部门。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var account = AccountBox.Text.Trim();
        var name = NameBox.Text.Trim();
        var role = RoleBox.Text.Trim().Length > 0 ? RoleBox.Text.Trim() : "成员";

        var me = AuthService.Instance.CurrentUser;
        // Server calls are authorized with the current user's account and password, so without a
        // logged-in account nothing is sent.
        if (me == null || string.IsNullOrWhiteSpace(me.Account))
        {
            AppMessageBox.Show(this, "当前会话无登录账号，无法创建/修改登录账号。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!_isEdit)
        {
            // 新建：在服务端创建登录账号
            Result.Id = Guid.NewGuid().ToString();
            Result.IsOnline = false;
            Result.Name = name;
            Result.Account = account;
            Result.Role = role;
            (Result.PasswordHash, Result.Salt) = AuthService.HashPasswordStrong(PasswordBox.Password);

            // The plain password goes to the server, while the hash and salt above are kept
            // locally.
            var (ok, msg) = NorvalorApiClient.Instance.RegisterAccount(
                me.Account, me.Password, Result.Account, PasswordBox.Password, Result.Name, Result.Role);
            if (!ok)
            {
                AppMessageBox.Show(this, $"创建登录账号失败：{msg}。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else
        {
            // 编辑：同步修改服务端登录账号（账号/角色/密码）
            var (ok, msg) = NorvalorApiClient.Instance.UpdateAccountRemote(
                me.Account, me.Password,
                Result.Account,                                            // 要修改的目标账号
                string.Equals(Result.Account, account, StringComparison.OrdinalIgnoreCase) ? Result.Account : account, // 新账号（同则传旧值=不改）
                string.IsNullOrWhiteSpace(PasswordBox.Password) ? null : PasswordBox.Password,
                role);
            // In edit mode Result has not been touched yet, so a failure here leaves the caller's
            // item unchanged.
            if (!ok)
            {
                AppMessageBox.Show(this, $"修改登录账号失败：{msg}。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 服务端成功后同步本地账号
            if (!string.Equals(Result.Account, account, StringComparison.OrdinalIgnoreCase))
                Result.Account = account;
            // The local hash is only regenerated when a new password was typed; a blank box keeps
            // the existing hash.
            if (!string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                (Result.PasswordHash, Result.Salt) = AuthService.HashPasswordStrong(PasswordBox.Password);
            }
        }

        // Fields shared by both modes are written only after the server step succeeded; no
        // selected position gives an empty string.
        Result.Name = name;
        Result.Account = account;
        Result.Phone = PhoneBox.Text.Trim();
        Result.Department = dept.Name;
        Result.Position = (PositionBox.SelectedItem as PositionItem)?.Name ?? "";
        Result.Role = RoleBox.Text.Trim().Length > 0 ? RoleBox.Text.Trim() : "成员";
        Result.PermissionsDetail = CollectPermissions();
        if (!string.IsNullOrWhiteSpace(_pendingAvatarFile))
        {
            // A failed upload only warns; the dialog still closes with success.
            var (uploaded, uploadMessage, _) = await AvatarService.Instance.UploadAsync(Result, _pendingAvatarFile);
            if (!uploaded)
                AppMessageBox.Show(this, "头像未同步：" + uploadMessage + "\n（成员信息仍将正常保存）", "头像", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        DialogResult = true;
    }

    private void ApplyPermissions(PermissionSet set)
    {
        _permissionSet = set;
        PermissionSummary.Text = set.SummaryText;
    }

    private PermissionSet CollectPermissions()
    {
        return _permissionSet;
    }

    // 按需打开权限编辑窗口
    private void OpenPermissions_Click(object sender, RoutedEventArgs e)
    {
        // The editor starts from the current set and is owned by this window.
        var dlg = new PermissionDialog(_permissionSet) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The set is replaced only when the permission dialog is confirmed.
            _permissionSet = dlg.Result;
            PermissionSummary.Text = _permissionSet.SummaryText;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // In edit mode the caller's item stays unchanged, since fields are written only in
        // Ok_Click.
        DialogResult = false;
    }
}
