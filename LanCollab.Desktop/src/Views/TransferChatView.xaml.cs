/*
 * Shows one conversation's chat messages and lets the user send text, images and files into it.
 * Messages are taken from AppDataService.ChatMessages, filtered by ConversationId and sorted by
 * Time into _history. Only a trailing window starting at _windowStart is copied into the bound
 * _messages collection, and wheeling up near the top widens that window one batch at a time. Sends
 * go through Post, which writes to the store and raises MessageSent; separately, the view listens
 * to the store's CollectionChanged and answers with a throttled Reload. Images travel inline as
 * Base64 with a JPEG thumbnail, while files are uploaded first and downloaded into a per-message
 * local cache when opened or saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;

namespace LanCollab.Desktop.Views
{
    public partial class TransferChatView : UserControl
    {
        /// <summary>
        /// Shared store: the message source for Reload, the target of Post, and the raiser of the
        /// CollectionChanged events this view subscribes to while loaded.
        /// </summary>
        private readonly AppDataService _db = AppDataService.Instance;
        /// <summary>
        /// The bound, visible slice. After FillMessageWindow it equals _history from _windowStart
        /// to the end, and LoadOlderMessages grows it at the front.
        /// </summary>
        private readonly ObservableCollection<ChatMessage> _messages = new();
        /// <summary>
        /// Every message of this conversation, sorted by the Time string and rebuilt on each
        /// Reload. Sends from this view use the fixed-width yyyy-MM-dd HH:mm:ss text, so sorting
        /// that text follows clock order.
        /// </summary>
        private readonly List<ChatMessage> _history = new();
        /// <summary>
        /// Index into _history of the first displayed message. A value of 0 means everything is
        /// shown and no older batch is left to load.
        /// </summary>
        private int _windowStart;
        /// <summary>
        /// Size of each window step. Example: with 150 messages, Reload starts at 90, and two
        /// upward loads move the start to 30 and then to 0.
        /// </summary>
        private const int MessageWindowBatch = 60;

        // 鼠标滚轮节流/近底判定
        private ScrollViewer? _msgScroller;
        /// <summary>
        /// Set after the first visual-tree search so it is never repeated, even when that search
        /// found nothing.
        /// </summary>
        private bool _msgScrollerSearched;
        /// <summary>
        /// Pixels scrolled per wheel notch, where one notch is a Delta of 120.
        /// </summary>
        private const double WheelPixelStep = 96;
        /// <summary>
        /// Vertical offset at or below which wheeling up pages in older messages instead of
        /// scrolling.
        /// </summary>
        private const double TopLoadThreshold = 24;

        /// <summary>
        /// Holds at most one pending timer per key. Throttle replaces the timer, so only the last
        /// call within the delay runs.
        /// </summary>
        private readonly Dictionary<string, DispatcherTimer> _throttles = new();

        /// <summary>会话 Id：默认是文件传输助手（transfer）；MessageView 用本视图承载任一会话。</summary>
        public string ConversationId { get; set; } = "transfer";

        public string Title { get => TitleText.Text; set => TitleText.Text = value; }

        /// <summary>本视图发出一条消息（已写入 AppDataService）后触发。</summary>
        public event Action<ChatMessage>? MessageSent;

        /// <summary>
        /// ItemsSource is bound once here. Loaded and Unloaded attach and detach the paste handler
        /// and the store subscription, so both follow the view into and out of the visual tree.
        /// </summary>
        public TransferChatView()
        {
            InitializeComponent();
            MessageList.ItemsSource = _messages;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Empty when no user is signed in. In that case Prepare marks no message as mine.
        /// </summary>
        private string MyName => AuthService.Instance?.CurrentUser?.Name ?? "";

        // 文件传输助手里全是自己的消息，显示「我」；其他会话里对方看到的是名字首字
        private string MyAvatarText => ConversationId == "transfer" || MyName.Length == 0 ? "我" : MyName.Substring(0, 1);

        /// <summary>
        /// Stores the message under the current ConversationId, then notifies listeners. The list
        /// is not touched here; it changes only through Reload.
        /// </summary>
        private void Post(ChatMessage msg)
        {
            _db.AddChatMessage(msg, ConversationId);
            MessageSent?.Invoke(msg);
        }

        /// <summary>
        /// Pulls remote chat messages first and swallows any failure, so local data still shows. It
        /// subscribes only after Reload, so changes made during that push do not also queue a
        /// throttled Reload.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 全局粘贴处理
            DataObject.AddPastingHandler(MessageInput, Input_Pasting);

            // 进入即刷新一次
            try { _db.HandleRemotePush("chatmessages", null); }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }

            Reload();
            _db.ChatMessages.CollectionChanged += ChatMessages_CollectionChanged;
        }

        /// <summary>
        /// Undoes OnLoaded's registrations. Without this, the store's event would keep referencing
        /// the view and keep reloading it after removal.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DataObject.RemovePastingHandler(MessageInput, Input_Pasting);
            _db.ChatMessages.CollectionChanged -= ChatMessages_CollectionChanged;
        }

        /// <summary>
        /// Sets display flags in place on the store's own object. A message is mine when its Sender
        /// equals the current name, ignoring case; an empty Sender shows a fixed fallback label;
        /// the sender name is shown only on other people's messages.
        /// </summary>
        private void Prepare(ChatMessage m)
        {
            var me = MyName;
            m.IsMine = !string.IsNullOrEmpty(me) && string.Equals(m.Sender, me, StringComparison.OrdinalIgnoreCase);
            m.DisplaySender = string.IsNullOrWhiteSpace(m.Sender) ? "手机" : m.Sender;
            m.ShowSender = !m.IsMine;
        }

        /// <summary>
        /// Full rebuild: re-filters and re-sorts the store, resets the window to the newest batch
        /// and scrolls to the end, dropping any older pages loaded by wheeling. Scrolling is queued
        /// at Loaded priority so it runs after the list has laid out the new items.
        /// </summary>
        private void Reload()
        {
            _history.Clear();
            foreach (var m in _db.ChatMessages.Where(m => m.ConversationId == ConversationId).OrderBy(m => m.Time))
            {
                Prepare(m);
                _history.Add(m);
            }
            // Example: 45 messages give 0, so all are shown; 200 give 140, so the last 60 are
            // shown.
            _windowStart = Math.Max(0, _history.Count - MessageWindowBatch);
            FillMessageWindow();
            UpdateEmptyTip();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ScrollToBottom));
        }

        /// <summary>
        /// Detaches ItemsSource while clearing and refilling, so the list rebinds once instead of
        /// handling one notification per added item.
        /// </summary>
        private void FillMessageWindow()
        {
            MessageList.ItemsSource = null;
            _messages.Clear();
            for (int i = _windowStart; i < _history.Count; i++)
                _messages.Add(_history[i]);
            MessageList.ItemsSource = _messages;
        }

        /// <summary>
        /// Prepends up to one batch from before the window and returns how many were added, or 0 at
        /// the start. Inserting from newest to oldest at index 0 leaves them in time order.
        /// Example: _windowStart 90 gives newStart 30 and added 60, inserting indices 89 down to
        /// 30.
        /// </summary>
        private int LoadOlderMessages()
        {
            if (_windowStart <= 0 || _history.Count == 0) return 0;
            int newStart = Math.Max(0, _windowStart - MessageWindowBatch);
            int added = _windowStart - newStart;
            for (int i = _windowStart - 1; i >= newStart; i--)
                _messages.Insert(0, _history[i]);
            _windowStart = newStart;
            return added;
        }

        /// <summary>
        /// Restarts a per-key timer on every call, so a burst of calls runs the action once,
        /// delayMs after the last call. The tick runs on the timer's dispatcher, and exceptions
        /// from the action are swallowed there.
        /// </summary>
        private void Throttle(string key, Action action, int delayMs = 120)
        {
            if (_throttles.TryGetValue(key, out var existing))
            {
                existing.Stop();
                _throttles.Remove(key);
            }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            timer.Tick += (_, _) =>
            {
                // Stops the timer so it acts as a one-shot.
                timer.Stop();
                _throttles.Remove(key);
                try { action(); }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            };
            _throttles[key] = timer;
            timer.Start();
        }

        /// <summary>
        /// Move notifications are ignored because Reload re-sorts anyway. Every other change
        /// schedules a Reload, and bursts are coalesced under the "chat" key.
        /// </summary>
        private void ChatMessages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
                return;
            Throttle("chat", Reload);
        }

        /// <summary>
        /// Since Reload keeps the newest batch visible, the window is empty only when this
        /// conversation has no messages.
        /// </summary>
        private void UpdateEmptyTip()
        {
            EmptyTip.Visibility = _messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Scrolls to the list's last item, which is the newest message.
        /// </summary>
        private void ScrollToBottom()
        {
            if (_messages.Count == 0) return;
            MessageList.ScrollIntoView(MessageList.Items[MessageList.Items.Count - 1]);
        }

        /// <summary>
        /// Treats an empty list or a missing scroller as being at the bottom. Otherwise, near means
        /// within 160 pixels of the end.
        /// </summary>
        private bool IsNearBottom()
        {
            if (_messages.Count == 0) return true;
            EnsureScroller();
            if (_msgScroller == null) return true;
            return _msgScroller.ScrollableHeight - _msgScroller.VerticalOffset < 160;
        }

        private void EnsureScroller()
        {
            if (_msgScroller == null && !_msgScrollerSearched)
            {
                _msgScroller = FindVisualChild<ScrollViewer>(MessageList);
                _msgScrollerSearched = true;
            }
        }

        /// <summary>
        /// Replaces default wheel scrolling with a fixed step per notch; example: a Delta of 240 is
        /// two notches, or 192 pixels. Near the top, wheeling up loads older messages instead, then
        /// brings the message that was first before the load (now at index added) into view. If
        /// nothing was added, the event stays unhandled and default scrolling applies.
        /// </summary>
        private void MessageList_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            try
            {
                EnsureScroller();
                var sv = _msgScroller;
                if (sv == null || sv.ScrollableHeight <= 0) return;
                bool wheelUp = e.Delta > 0;
                double notches = System.Math.Abs(e.Delta) / 120.0;
                double step = WheelPixelStep * notches;
                // The step is 0 only when Delta is 0; that case falls back to a single notch.
                if (step <= 0) step = WheelPixelStep;
                if (wheelUp && sv.VerticalOffset <= TopLoadThreshold && _windowStart > 0)
                {
                    int added = LoadOlderMessages();
                    // Index added is the message that was first in the window before the prepend.
                    if (added > 0 && added < _messages.Count)
                    {
                        MessageList.ScrollIntoView(_messages[added]);
                        e.Handled = true;
                    }
                    return;
                }
                // Moves against the wheel direction, clamped to the range 0 to ScrollableHeight.
                double target = sv.VerticalOffset + (wheelUp ? -step : step);
                if (target < 0) target = 0;
                if (target > sv.ScrollableHeight) target = sv.ScrollableHeight;
                // Already at an edge, so the event is left unhandled for default processing.
                if (System.Math.Abs(target - sv.VerticalOffset) < 0.001) return;
                sv.ScrollToVerticalOffset(target);
                e.Handled = true;
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match in child order, or null when
        /// none exists.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;
                var deeper = FindVisualChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Same remote pull and rebuild as on load, started by the user.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try { _db.HandleRemotePush("chatmessages", null); }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            Reload();
        }

        /// <summary>
        /// Enter sends; marking the event handled stops the input from inserting a line break.
        /// Shift+Enter skips this branch and reaches default handling.
        /// </summary>
        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                SendText();
            }
        }

        private void SendText_Click(object sender, RoutedEventArgs e) => SendText();

        /// <summary>
        /// Text is trimmed before sending, so input that is only whitespace sends nothing.
        /// </summary>
        private void SendText()
        {
            var txt = MessageInput.Text?.Trim();
            if (string.IsNullOrEmpty(txt)) return;

            // Time uses the fixed format that _history sorts by.
            var msg = new ChatMessage
            {
                ConversationId = ConversationId,
                Sender = MyName,
                Text = txt,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                IsMine = true,
                AvatarColor = "#2F6BFF",
                AvatarText = MyAvatarText
            };

            Post(msg);
            MessageInput.Clear();
            MessageInput.Focus();
        }

        /// <summary>
        /// Reads the whole file as the full image and decodes it separately for the thumbnail. A
        /// thumbnail failure leaves thumb empty and the image is still sent; a read failure shows
        /// an error box instead.
        /// </summary>
        private void SendImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要发送的图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var bytes = File.ReadAllBytes(dlg.FileName);
                string thumb = "";
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the file is not kept open;
                    // Freeze makes the bitmap read-only.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(dlg.FileName);
                    bmp.EndInit();
                    bmp.Freeze();
                    // EncodeThumbBase64 returns an empty string on failure, so the "!" only
                    // silences the nullability warning.
                    thumb = EncodeThumbBase64(bmp)!;
                }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); /* 缩略失败可接受 */ }

                AddImageMessage(bytes, thumb);
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("图片发送失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SendFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择要发送的文件" };
            if (dlg.ShowDialog() != true) return;
            // Fire-and-forget: SendFileAsync reports its own failures in message boxes.
            _ = SendFileAsync(dlg.FileName);
        }

        /// <summary>
        /// Posts a file message only after the upload reports success. The message carries just the
        /// file name and formatted size, and viewers later fetch the file by that name in
        /// EnsureLocalFileAsync.
        /// </summary>
        private async Task SendFileAsync(string path)
        {
            var fi = new FileInfo(path);
            try
            {
                var (ok, err) = await NorvalorApiClient.Instance.Files.UploadAsync("", path);
                if (!ok)
                {
                    NORVALOR.Shared.Controls.AppMessageBox.Show("上传到主机共享盘失败：" + err, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var msg = new ChatMessage
                {
                    ConversationId = ConversationId,
                    Sender = MyName,
                    Text = "[文件] " + fi.Name,
                    FileName = fi.Name,
                    FileSize = FormatSize(fi.Length),
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    IsMine = true,
                    AvatarColor = "#2F6BFF",
                    AvatarText = MyAvatarText
                };
                Post(msg);
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("文件发送失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Embeds the full image bytes as Base64 alongside the given thumbnail, which may be empty;
        /// Text stays empty.
        /// </summary>
        private void AddImageMessage(byte[] bytes, string thumb)
        {
            var msg = new ChatMessage
            {
                ConversationId = ConversationId,
                Sender = MyName,
                Text = "",
                ImageBase64 = Convert.ToBase64String(bytes),
                ImageThumbBase64 = thumb,
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                IsMine = true,
                AvatarColor = "#2F6BFF",
                AvatarText = MyAvatarText
            };
            Post(msg);
        }

        /// <summary>
        /// Files pasted from the clipboard are sent, and bitmap data becomes an image message. Both
        /// cases cancel the paste so nothing is inserted as text; any other format falls through to
        /// the normal paste.
        /// </summary>
        private void Input_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var data = e.DataObject;

            // 文件粘贴（从资源管理器复制后 Ctrl+V）
            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                e.CancelCommand();
                // Sending is fire-and-forget so the paste returns at once.
                if (data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                    _ = SendFilesAsync(files);
                return;
            }

            // 图片粘贴（截屏 Win+Shift+S 或 微信/QQ复制图片）
            if (data.GetDataPresent(DataFormats.Bitmap))
            {
                e.CancelCommand();
                try
                {
                    // Bitmap 对应 BitmapSource（System.Windows.Media.Imaging.BitmapSource）
                    if (data.GetData(DataFormats.Bitmap) is System.Windows.Media.Imaging.BitmapSource bs)
                    {
                        // Re-encodes the clipboard bitmap as PNG for the full image, then adds a
                        // JPEG thumbnail made from the same source.
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bs));
                        using var ms = new System.IO.MemoryStream();
                        enc.Save(ms);
                        var pngBytes = ms.ToArray();
                        AddImageMessage(pngBytes, EncodeThumbBase64(bs)!);
                    }
                }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            }
        }

        /// <summary>
        /// Handles pasted paths one at a time. Paths with an image extension (the open-dialog set)
        /// become inline image messages; any other path is uploaded through awaited SendFileAsync,
        /// so uploads run in order. An image that fails to read is skipped and the loop continues.
        /// </summary>
        private async Task SendFilesAsync(IEnumerable<string> files)
        {
            var imgExts = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
            foreach (var f in files)
            {
                // Lowercased so an upper-case extension such as .PNG still matches.
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (imgExts.Contains(ext))
                {
                    try
                    {
                        var bytes = File.ReadAllBytes(f);
                        string thumb = "";
                        try
                        {
                            var bmp = new System.Windows.Media.Imaging.BitmapImage();
                            bmp.BeginInit();
                            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmp.UriSource = new Uri(f);
                            bmp.EndInit();
                            bmp.Freeze();
                            thumb = EncodeThumbBase64(bmp)!;
                        }
                        catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                        AddImageMessage(bytes, thumb);
                    }
                    catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
                }
                else
                {
                    await SendFileAsync(f);
                }
            }
        }

        /// <summary>
        /// Resolves the clicked element's DataContext, which is the item's ChatMessage, or null for
        /// any other element.
        /// </summary>
        private static ChatMessage? GetMessage(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as ChatMessage;
        }

        private void ImageMsg_Click(object sender, MouseButtonEventArgs e) => ViewImage(sender);

        private void ViewImage_Click(object sender, RoutedEventArgs e) => ViewImage(sender);

        /// <summary>
        /// Decodes the bytes from memory with OnLoad, so the stream can be disposed at the end of
        /// the using scope. A result with zero size opens nothing, and the suggested name gets its
        /// extension from the content.
        /// </summary>
        private void ViewImage(object sender)
        {
            var msg = GetMessage(sender);
            if (msg == null) return;
            var bytes = GetImageBytes(msg);
            if (bytes == null) return;
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return;
                ImagePreviewWindow.ShowImage(bmp, "image_" + msg.Id + "." + GuessImageExtension(bytes));
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("打开图片失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same decode as ViewImage. Clipboard and decode errors are swallowed, so a
        /// failed copy gives no feedback.
        /// </summary>
        private void CopyImage_Click(object sender, RoutedEventArgs e)
        {
            var msg = GetMessage(sender);
            if (msg == null) return;
            var bytes = GetImageBytes(msg);
            if (bytes == null) return;
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
                    Clipboard.SetImage(bmp);
            }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Writes the stored bytes unchanged; the dialog offers a name and filter built from the
        /// content-derived extension. Example: JPEG bytes suggest image_&lt;Id&gt;.jpg.
        /// </summary>
        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            var msg = GetMessage(sender);
            if (msg == null) return;
            var bytes = GetImageBytes(msg);
            if (bytes == null) return;
            var ext = GuessImageExtension(bytes);
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存图片",
                FileName = "image_" + msg.Id + "." + ext,
                Filter = ext.ToUpperInvariant() + " 文件|*." + ext + "|所有文件|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                File.WriteAllBytes(dlg.FileName, bytes);
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("保存图片失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only non-empty text is copied, so image messages with an empty Text do nothing.
        /// </summary>
        private void CopyText_Click(object sender, RoutedEventArgs e)
        {
            var msg = GetMessage(sender);
            if (msg == null || string.IsNullOrEmpty(msg.Text)) return;
            try { Clipboard.SetText(msg.Text); }
            catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
        }

        /// <summary>
        /// Returns a local path for the message's file, or null when it has no FileName or when the
        /// download fails after a warning box. The download source is the stored FileName as given.
        /// </summary>
        private static async Task<string?> EnsureLocalFileAsync(ChatMessage? msg)
        {
            if (msg == null || string.IsNullOrEmpty(msg.FileName)) return null;
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanCollab", "received_files");
            System.IO.Directory.CreateDirectory(dir);
            // The cache is keyed by message id and file name. GetFileName drops any directory part
            // of the stored name, and an existing file at that path is reused without downloading
            // again.
            var dst = System.IO.Path.Combine(dir, msg.Id, System.IO.Path.GetFileName(msg.FileName));
            // Creates the per-message folder before downloading so the target directory exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dst)!);
            if (!System.IO.File.Exists(dst))
            {
                var (ok, err) = await NorvalorApiClient.Instance.Files.DownloadAsync(msg.FileName, dst);
                if (!ok)
                {
                    NORVALOR.Shared.Controls.AppMessageBox.Show("下载失败：" + err, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
            }
            return dst;
        }

        private void FileMsg_Click(object sender, MouseButtonEventArgs e) => OpenFileLocationAsync(sender);

        private void OpenFileLocation_Click(object sender, RoutedEventArgs e) => OpenFileLocationAsync(sender);

        /// <summary>
        /// Makes sure the file is local, then starts Explorer with the file selected. Download or
        /// launch exceptions are shown in an error box.
        /// </summary>
        private static async Task OpenFileLocationAsync(object sender)
        {
            var msg = GetMessage(sender);
            if (msg == null) return;
            try
            {
                var dst = await EnsureLocalFileAsync(msg);
                if (string.IsNullOrEmpty(dst)) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + dst + "\"")
                {
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("打开文件位置失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for the target path before downloading, so cancelling avoids the download. The copy
        /// overwrites because the dialog has already confirmed the target.
        /// </summary>
        private async void SaveFileAs_Click(object sender, RoutedEventArgs e)
        {
            var msg = GetMessage(sender);
            if (msg == null || string.IsNullOrEmpty(msg.FileName)) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "另存为",
                FileName = msg.FileName,
                Filter = "所有文件|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var src = await EnsureLocalFileAsync(msg);
                if (string.IsNullOrEmpty(src)) return;
                System.IO.File.Copy(src, dlg.FileName, overwrite: true);
            }
            catch (Exception ex)
            {
                NORVALOR.Shared.Controls.AppMessageBox.Show("另存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region 编码工具

        /// <summary>
        /// Scales down so the longer side is at most 480 pixels and never scales up, then encodes
        /// JPEG at quality 78 as Base64; any failure returns an empty string. Example: 1920×1080
        /// gives a scale of 0.25 and a 480×270 image; 300×200 gives a scale of 1.
        /// </summary>
        private static string EncodeThumbBase64(System.Windows.Media.Imaging.BitmapSource src)
        {
            try
            {
                const int MaxSide = 480;
                int w = src.PixelWidth;
                int h = src.PixelHeight;
                int longerSide = Math.Max(w, h);
                double scale = MaxSide / (double)Math.Max(longerSide, MaxSide);
                var trans = new System.Windows.Media.Imaging.TransformedBitmap(src, new ScaleTransform(scale, scale));
                trans.Freeze();
                var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 78 };
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(trans));
                using var ms = new System.IO.MemoryStream();
                enc.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
            catch { return ""; }
        }

        private static byte[]? GetImageBytes(ChatMessage msg)
        {
            // Prefers the full image and falls back to the thumbnail. Returns null when neither is
            // present or the text is not valid Base64.
            // 主机下发的消息只带缩略图，原图按需向主机取一次
            if (string.IsNullOrEmpty(msg.ImageBase64) && !string.IsNullOrEmpty(msg.ImageThumbBase64))
                msg.ImageBase64 = NorvalorApiClient.Instance.GetChatImageBase64(msg.Id) ?? "";
            // A null fetch leaves ImageBase64 empty, so the thumbnail is decoded instead and the
            // next call tries the fetch again.
            var b64 = !string.IsNullOrEmpty(msg.ImageBase64) ? msg.ImageBase64 : msg.ImageThumbBase64;
            if (string.IsNullOrEmpty(b64)) return null;
            try { return Convert.FromBase64String(b64); }
            catch { return null; }
        }

        /// <summary>
        /// Checks leading signature bytes, with length checks guarding each index. Content that is
        /// not recognised, including an empty array, defaults to png.
        /// </summary>
        private static string GuessImageExtension(byte[] bytes)
        {
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8) return "jpg";
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return "png";
            if (bytes.Length >= 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return "gif";
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return "bmp";
            return "png";
        }

        /// <summary>
        /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,242,880 gives "5.0 MB"; larger
        /// sizes stay in MB. F1 formats with the current culture's decimal separator.
        /// </summary>
        private static string FormatSize(long size)
        {
            if (size < 1024) return size + " B";
            if (size < 1024 * 1024) return (size / 1024d).ToString("F1") + " KB";
            return (size / 1024d / 1024d).ToString("F1") + " MB";
        }

        #endregion
    }
}
