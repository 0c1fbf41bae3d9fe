/*
 * A modal WPF dialog that collects a meeting's title, start time, participants and agenda, and
 * writes them into Result when the user confirms. On load it fills the hour and minute pickers,
 * preselects a start about two minutes ahead, and seeds the participant list with the current user
 * as host. A separate picker dialog can replace the participant list, and the host is put back at
 * the front if it was dropped. Pressing OK or Enter validates the input, then fills Result and
 * sets DialogResult.
 */
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LanCollab.Desktop.Views
{
    public partial class MeetingDialog : DialogWindowBase
    {
        /// <summary>
        /// Set only at the end of the Loaded handler, so Now_Click does nothing before the hour and
        /// minute lists are filled.
        /// </summary>
        private bool _initialized;
        public MeetingItem Result { get; private set; } = new();
        private readonly List<SelectedParticipant> _participants = new();

        public MeetingDialog()
        {
            InitializeComponent();
            // Order matters here: the combo items must exist before InitTime selects them, and the
            // preview needs the seeded host entry.
            Loaded += (_, _) =>
            {
                InitTime();
                InitParticipants();
                UpdateParticipantPreview();
                TitleBox.Focus();
                _initialized = true;
            };
            KeyDown += (_, e) =>
            {
                // Any Enter that reaches the window runs the same validation and submit path as
                // the OK button.
                if (e.Key == Key.Enter) Ok_Click(this, new RoutedEventArgs());
            };
        }

        private void InitTime()
        {
            for (int h = 0; h < 24; h++) HourBox.Items.Add(h.ToString("D2"));
            for (int m = 0; m < 60; m += 5) MinuteBox.Items.Add(m.ToString("D2"));

            // AddMinutes handles rollover; for example, 23:59 becomes 00:01 on the next day. The
            // minute is floored to a multiple of 5 so that it matches an item: 09:12 plus two
            // minutes gives 09:14, which selects "10".
            var now = DateTime.Now.AddMinutes(2);
            DateBox.SelectedDate = now.Date;
            HourBox.SelectedItem = now.Hour.ToString("D2");
            MinuteBox.SelectedItem = ((now.Minute / 5) * 5).ToString("D2");
        }

        private void InitParticipants()
        {
            string displayName = SettingsService.Instance.DisplayName;
            // With no signed-in user, the display name also serves as the account, so host
            // matching uses the same fallback everywhere.
            string account = AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.DisplayName;
            _participants.Add(new SelectedParticipant { Name = displayName, Account = account });
        }

        private void Now_Click(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            var now = DateTime.Now.AddMinutes(2);
            DateBox.SelectedDate = now.Date;
            HourBox.SelectedItem = now.Hour.ToString("D2");
            MinuteBox.SelectedItem = ((now.Minute / 5) * 5).ToString("D2");
        }

        private void PickParticipants_Click(object sender, RoutedEventArgs e)
        {
            // The current accounts are passed in so the picker opens with them already selected.
            var dlg = new PersonPickerDialog(_participants.Select(p => p.Account).ToList())
            {
                Owner = this,
                DisplayName = SettingsService.Instance.DisplayName,
                DisplayAccount = AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.DisplayName
            };
            if (dlg.ShowDialog() == true)
            {
                var appData = AppDataService.Instance;
                // The list is rebuilt only when the picker returns true; cancelling keeps the
                // previous selection.
                _participants.Clear();
                foreach (var acc in dlg.SelectedAccounts)
                {
                    // Accounts are matched case-insensitively against the known people, and the
                    // account itself is used as the name when there is no match.
                    var person = appData.People.FirstOrDefault(x => string.Equals(x.Account, acc, StringComparison.OrdinalIgnoreCase));
                    _participants.Add(new SelectedParticipant { Name = person?.Name ?? acc, Account = acc });
                }
                string hostAcc = AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.DisplayName;
                // The host is put back at index 0 if the picker result left them out.
                if (!_participants.Any(p => string.Equals(p.Account, hostAcc, StringComparison.OrdinalIgnoreCase)))
                    _participants.Insert(0, new SelectedParticipant { Name = SettingsService.Instance.DisplayName, Account = hostAcc });
                UpdateParticipantPreview();
            }
        }

        private void UpdateParticipantPreview()
        {
            ParticipantCountText.Text = $"已选 {_participants.Count} 人";
            if (_participants.Count == 0)
            {
                ParticipantPreview.Text = "（暂无选择）";
                return;
            }
            // Only the first 8 names are shown, so 10 participants show 8 names followed by " …".
            var names = _participants.Select(p => p.Name).Take(8).ToList();
            ParticipantPreview.Text = string.Join("、", names) + (_participants.Count > names.Count ? " …" : "");
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                AppMessageBox.Show(this, "请输入会议标题。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!DateBox.SelectedDate.HasValue || HourBox.SelectedItem == null || MinuteBox.SelectedItem == null)
            {
                AppMessageBox.Show(this, "请选择会议时间。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The first 8 of the GUID's 32 hex digits, in upper case, form a short meeting id.
            Result.Id = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            Result.Title = TitleBox.Text.Trim();
            Result.Host = SettingsService.Instance.DisplayName;
            Result.HostAccount = AuthService.Instance.CurrentUser?.Account ?? SettingsService.Instance.DisplayName;
            var d = DateBox.SelectedDate!.Value.Date;
            // Items are two-digit strings, so parsing yields hours 0–23 and minutes 0–55.
            int h = int.Parse(HourBox.SelectedItem.ToString() ?? "0");
            int min = int.Parse(MinuteBox.SelectedItem.ToString() ?? "0");
            // Seconds are fixed at zero, and the time is stored as text rather than as a DateTime.
            Result.Time = new DateTime(d.Year, d.Month, d.Day, h, min, 0).ToString("yyyy-MM-dd HH:mm");
            Result.State = "即将开始";
            Result.CreatedAt = DateTime.Now;
            // Whichever entry matches the host account gets the host suffix. An empty list falls
            // back to the display name alone.
            Result.Participants = _participants.Count == 0
                ? SettingsService.Instance.DisplayName + "（主持人）"
                : string.Join("、", _participants.Select(p =>
                    string.Equals(p.Account, Result.HostAccount, StringComparison.OrdinalIgnoreCase)
                        ? p.Name + "（主持人）" : p.Name));
            Result.Agenda = AgendaBox.Text.Trim();
            // Setting DialogResult closes the modal window and makes ShowDialog return this value.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// A name and account pair. Account is the key used for host matching and for preselection
        /// in the picker.
        /// </summary>
        public class SelectedParticipant
        {
            public string Name { get; set; } = "";
            public string Account { get; set; } = "";
        }
    }
}
