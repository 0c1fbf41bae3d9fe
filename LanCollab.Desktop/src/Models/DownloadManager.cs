/*
 * Tracks downloads in memory for the life of the process. Callers get a DownloadItem from Begin,
 * report progress with Update, and end it with Finish, Fail or Cancel; each step raises
 * PropertyChanged so bound views refresh. The single Instance owns the Items collection. Adding
 * and removing items take a lock, while progress changes are written straight to the item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace LanCollab.Desktop.Models
{
    /// <summary>
    /// 下载项，实现 INotifyPropertyChanged 以支持进度绑定更新。
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime StartedAt { get; set; } = DateTime.Now;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private DownloadState _state;
        public long TotalBytes { get; set; }
        public long DoneBytes { get; set; }
        /// <summary>
        /// Percent is raised here as well because it reads State when TotalBytes is 0.
        /// </summary>
        public DownloadState State { get => _state; set { _state = value; OnChanged(nameof(State)); OnChanged(nameof(Percent)); } }

        /// <summary>
        /// Example: 50 of 200 bytes gives 25, and DoneBytes above TotalBytes caps at 100. With an
        /// unknown size (0) it reads 100 once Completed and 0 otherwise.
        /// </summary>
        public double Percent => TotalBytes > 0 ? Math.Min(100.0, DoneBytes * 100.0 / TotalBytes) : (State == DownloadState.Completed ? 100 : 0);

        /// <summary>
        /// TotalBytes, DoneBytes and Message raise nothing when set, so the manager calls this
        /// after changing progress.
        /// </summary>
        public void NotifyProgress()
        {
            OnChanged(nameof(DoneBytes));
            OnChanged(nameof(Percent));
        }
    }

    /// <summary>
    /// 内存级下载队列。进程生命周期。
    /// </summary>
    public class DownloadManager
    {
        private static readonly DownloadManager _inst = new DownloadManager();
        public static DownloadManager Instance => _inst;

        public ObservableCollection<DownloadItem> Items { get; } = new ObservableCollection<DownloadItem>();
        private readonly object _lock = new object();

        /// <summary>开始一次下载，返回条目句柄由调用者持有并更新进度。</summary>
        public DownloadItem Begin(string name, long total = 0)
        {
            var it = new DownloadItem { Name = name, TotalBytes = total, State = DownloadState.Downloading, StartedAt = DateTime.Now };
            lock (_lock) { Items.Add(it); }
            return it;
        }

        /// <summary>
        /// A total of zero or less, including the default -1, keeps the size already known, so
        /// later calls can pass only the bytes done.
        /// </summary>
        public void Update(DownloadItem it, long done, long total = -1)
        {
            if (it == null) return;
            if (total > 0) it.TotalBytes = total;
            it.DoneBytes = done;
            it.NotifyProgress();
        }

        public void Finish(DownloadItem it)
        {
            if (it == null) return;
            it.State = DownloadState.Completed;
            // Copying TotalBytes into DoneBytes makes a known-size item read 100. For size 0,
            // Percent relies on the Completed state instead.
            it.DoneBytes = it.TotalBytes;
            it.NotifyProgress();
        }

        public void Fail(DownloadItem it, string msg)
        {
            if (it == null) return;
            it.State = DownloadState.Failed;
            it.Message = msg ?? "";
            it.NotifyProgress();
        }

        public void Cancel(DownloadItem it)
        {
            if (it == null) return;
            it.State = DownloadState.Canceled;
            it.NotifyProgress();
        }

        public void Remove(DownloadItem it)
        {
            if (it == null) return;
            lock (_lock) { Items.Remove(it); }
        }

        /// <summary>清除已完成/失败/取消的条目。</summary>
        public void ClearFinished()
        {
            lock (_lock)
            {
                // ToList takes a snapshot, so removing items inside the loop does not change the
                // collection being enumerated, which would throw.
                foreach (var x in Items.Where(x => x.State == DownloadState.Completed || x.State == DownloadState.Failed || x.State == DownloadState.Canceled).ToList())
                    Items.Remove(x);
            }
        }
    }
}
