/*
 * Progress record for one file transfer with a peer in either direction. It raises PropertyChanged
 * so a bound list can update its bar and percentage text.
 */
using System;

namespace LanCollab.Desktop.Models
{
    public class TransferTask : System.ComponentModel.INotifyPropertyChanged
    {
        public string FileId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Peer { get; set; } = "";
        public long TotalBytes { get; set; }
        private long _doneBytes;
        private bool _isSend;
        public DateTime StartedAt { get; set; }

        public long DoneBytes
        {
            get => _doneBytes;
            set
            {
                // Raising events only on a real change avoids redundant UI updates. Percent and
                // PercentText are raised too because both derive from DoneBytes. TotalBytes raises
                // nothing, so set it before progress starts.
                if (_doneBytes != value)
                {
                    _doneBytes = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DoneBytes)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Percent)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PercentText)));
                }
            }
        }
        public bool IsSend { get => _isSend; set { _isSend = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSend))); } }

        /// <summary>
        /// Example: 1 of 3 bytes gives 33.33, shown as "33.3%". A TotalBytes of 0 always reads 0.
        /// </summary>
        public double Percent => TotalBytes > 0 ? Math.Min(100, DoneBytes * 100.0 / TotalBytes) : 0;
        public string PercentText => $"{Percent:0.#}%";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
