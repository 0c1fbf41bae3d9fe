/*
 * Keeps an in-memory, newest-first list of notifications for the UI and mirrors it to a
 * Notifications table in the local SQLite database unless DatabaseService.DisableLocalDb is set.
 * The constructor loads saved rows. Add inserts at the top, writes the row and plays the system
 * sound. The mark and clear methods change the in-memory items first and then the table. Add,
 * MarkAllRead, Clear and each effective MarkRead raise Changed so views can refresh counts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LanCollab.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace LanCollab.Desktop.Services
{
    public class NotificationService
    {
        /// <summary>
        /// Created on first use, which runs Load. A load failure is swallowed and leaves the list
        /// empty or partly filled.
        /// </summary>
        public static NotificationService Instance { get; } = new NotificationService();

        public ObservableCollection<AppNotification> Items { get; } = new ObservableCollection<AppNotification>();

        public event Action Changed;

        /// <summary>
        /// Counted over the in-memory list on each read, so it covers at most the 100 loaded rows
        /// plus anything added since.
        /// </summary>
        public int UnreadCount => Items.Count(n => !n.IsRead);

        private NotificationService()
        {
            Load();
        }

        public void Add(string title, string message, string icon = "\uE7BA", string targetTag = "")
        {
            // Time is local-time text in yyyy-MM-dd HH:mm:ss form. Its string order matches time
            // order, which the ORDER BY Time DESC in Load relies on.
            var n = new AppNotification
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = title,
                Message = message,
                Icon = icon,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                TargetTag = targetTag,
                IsRead = false
            };
            // Inserting at index 0 keeps the list newest-first, the same order Load produces.
            Items.Insert(0, n);
            Persist(n);
            Changed?.Invoke();

            // 收到新通知时播放系统提示音
            NotificationSoundService.PlaySystem();
        }

        public void MarkRead(string id)
        {
            var n = Items.FirstOrDefault(i => i.Id == id);
            // Unknown ids and already-read items return without touching the database or raising
            // Changed.
            if (n is null || n.IsRead) return;
            n.IsRead = true;
            // With local storage disabled, only the in-memory flag changes and Changed still
            // fires. Database errors below are not caught and reach the caller after the item is
            // already marked.
            if (DatabaseService.DisableLocalDb) { Changed?.Invoke(); return; }
            using var conn = DatabaseService.Instance.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Notifications SET IsRead = 1 WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            Changed?.Invoke();
        }

        public void MarkAllRead()
        {
            // ToList snapshots the unread items before they are changed. One connection is opened
            // per item, and Changed fires once at the end even when nothing was unread.
            foreach (var n in Items.Where(i => !i.IsRead).ToList())
            {
                n.IsRead = true;
                if (DatabaseService.DisableLocalDb) continue;
                using var conn = DatabaseService.Instance.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Notifications SET IsRead = 1 WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", n.Id);
                cmd.ExecuteNonQuery();
            }
            Changed?.Invoke();
        }

        public void Clear()
        {
            // Memory is cleared first. Errors from the DELETE are not caught, so the list can be
            // empty while the table still holds rows.
            Items.Clear();
            if (DatabaseService.DisableLocalDb) { Changed?.Invoke(); return; }
            using var conn = DatabaseService.Instance.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Notifications";
            cmd.ExecuteNonQuery();
            Changed?.Invoke();
        }

        private void Load()
        {
            if (DatabaseService.DisableLocalDb) return;
            try
            {
                using var conn = DatabaseService.Instance.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT Id, Icon, Title, Message, Time, TargetTag, IsRead FROM Notifications ORDER BY Time DESC LIMIT 100";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    Items.Add(new AppNotification
                    {
                        Id = r.GetString(0),
                        Icon = r.GetString(1),
                        Title = r.GetString(2),
                        Message = r.GetString(3),
                        Time = r.GetString(4),
                        TargetTag = r.GetString(5),
                        IsRead = r.GetInt64(6) == 1
                    });
                }
            }
            catch { }
        }

        private void Persist(AppNotification n)
        {
            if (DatabaseService.DisableLocalDb) return;
            try
            {
                using var conn = DatabaseService.Instance.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                @"INSERT INTO Notifications (Id, Icon, Title, Message, Time, TargetTag, IsRead)
VALUES (@id, @icon, @title, @message, @time, @target, @read)";
                cmd.Parameters.AddWithValue("@id", n.Id);
                cmd.Parameters.AddWithValue("@icon", n.Icon);
                cmd.Parameters.AddWithValue("@title", n.Title);
                cmd.Parameters.AddWithValue("@message", n.Message);
                cmd.Parameters.AddWithValue("@time", n.Time);
                cmd.Parameters.AddWithValue("@target", n.TargetTag);
                // New rows are always written as unread.
                cmd.Parameters.AddWithValue("@read", 0);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }
    }
}
