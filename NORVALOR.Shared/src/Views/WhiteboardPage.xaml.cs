/*
 * Implements a shared whiteboard: mouse input on DrawCanvas builds WbShape records (lines, arrows,
 * rectangles, ellipses, text, images), and the whole canvas is redrawn from the `_shapes` list
 * after every change. Each finished shape is given an Id, stored, and broadcast as a "wb-draw"
 * message through Session.Whiteboard. Incoming messages for the current room upsert shapes by Id,
 * clear the board, or answer a "wb-sync" request by resending every local shape. The page sends
 * "wb-sync" when it loads while connected and on each later connect. Boards can also be saved to
 * and loaded from JSON files, and images enter as PNG data URLs from a file or the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NORVALOR.Shared.Controls;

namespace NORVALOR.Shared.Views
{
    public partial class WhiteboardPage : UserControl
    {
        /// <summary>
        /// Committed shapes in drawing order; later entries are drawn on top. Local commits, remote
        /// upserts, clears and file loads all write here.
        /// </summary>
        private readonly List<WbShape> _shapes = new();
        /// <summary>
        /// Tool key from the toolbar; apart from "pointer", these strings are copied into
        /// WbShape.Kind, so they must match the cases in DrawShape.
        /// </summary>
        private string _tool = "pointer";
        private Color _color = System.Windows.Media.Colors.Red;
        private double _width = 3;
        /// <summary>
        /// Shape being dragged, non-null only between mouse-down and mouse-up; RenderAll draws it
        /// as a preview until it is committed.
        /// </summary>
        private WbShape? _current;
        private System.Windows.Point _start;

        public WhiteboardPage()
        {
            InitializeComponent();
            InitColorBox();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached on Loaded and removed on Unloaded so a page that is no longer
            // shown does not keep receiving board traffic.
            Session.Whiteboard.OnMessage += OnWsMessage;
            Session.Whiteboard.OnConnected += OnWbConnected;
            UpdateStatus();
            // Asks peers to resend their shapes so a page opened mid-session catches up; if not
            // yet connected, OnWbConnected sends the same request later.
            if (Session.Whiteboard.IsConnected)
                _ = Session.Whiteboard.SendAsync(new WsMessage { Type = "wb-sync" });
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Session.Whiteboard.OnMessage -= OnWsMessage;
            Session.Whiteboard.OnConnected -= OnWbConnected;
        }

        private void OnWbConnected()
        {
            _ = Session.Whiteboard.SendAsync(new WsMessage { Type = "wb-sync" });
        }

        private void UpdateStatus()
        {
            StatusText.Text = Session.Whiteboard.IsConnected
                ? $"已连接 · {_shapes.Count} 个元素 · 房间 {Session.Whiteboard.Room}"
                : "白板未连接（请先连接主机）";
        }

        /// <summary>
        /// Each item keeps its ARGB hex string in Tag; Color_Changed parses that Tag, so the list
        /// entries and the handler must agree on this format.
        /// </summary>
        private void InitColorBox()
        {
            var colors = new[]
            {
                ("红色", "#FFFF0000"), ("橙色", "#FFFF8C00"), ("黄色", "#FFFFD700"),
                ("绿色", "#FF28A745"), ("蓝色", "#FF007BFF"), ("紫色", "#FF8E44AD"),
                ("黑色", "#FF000000"), ("灰色", "#FF888888"),
            };
            foreach (var (name, hex) in colors)
            {
                ColorBox.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = name,
                    Tag = hex,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                });
            }
            // Selecting index 0 raises Color_Changed, which sets `_color` to the first entry's
            // colour.
            ColorBox.SelectedIndex = 0;
        }

        private void Color_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (ColorBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
                && item.Tag is string hex)
            {
                _color = (Color)ColorConverter.ConvertFromString(hex);
            }
        }

        private void Width_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Guards against the handler running before both named elements exist, for example
            // while the XAML is still being loaded.
            if (WidthSlider == null || WidthText == null) return;
            _width = WidthSlider.Value;
            WidthText.Text = _width.ToString("0.#");
        }

        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            // Reads every tool button rather than trusting the sender, so whichever button is
            // checked wins; with none checked the tool falls back to "pointer".
            if (ToolLine?.IsChecked == true) _tool = "line";
            else if (ToolRect?.IsChecked == true) _tool = "rect";
            else if (ToolEllipse?.IsChecked == true) _tool = "ellipse";
            else if (ToolArrow?.IsChecked == true) _tool = "arrow";
            else if (ToolText?.IsChecked == true) _tool = "text";
            else _tool = "pointer";
            DrawCanvas?.Focus();
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DrawCanvas.Focus(); // 保证粘贴 Ctrl+V 能作用到白板

            // The pointer tool never starts a shape, and only the left button draws.
            if (e.ChangedButton != MouseButton.Left || _tool == "pointer") return;

            System.Windows.Point p = e.GetPosition(DrawCanvas);
            _start = p;

            // Text is placed with one click: a modal prompt asks for the text, and the shape is
            // committed straight away without any drag phase.
            if (_tool == "text")
            {
                var dlg = new TextInputDialog { Prompt = "输入标注文字：" };
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Result))
                {
                    var shape = new WbShape
                    {
                        Kind = "text",
                        Text = dlg.Result,
                        Color = ToHex(_color),
                        FontSize = _width * 8,
                        X = p.X,
                        Y = p.Y,
                    };
                    CommitShape(shape);
                }
                return;
            }

            _current = new WbShape
            {
                Kind = _tool,
                Color = ToHex(_color),
                Width = _width,
            };
            if (_tool is "line" or "arrow")
            {
                // Lines and arrows keep their endpoints in Pts as [x1, y1, x2, y2]; both ends
                // start at the click point, and MouseMove overwrites the second pair.
                _current.Pts.AddRange(new double[] { p.X, p.Y, p.X, p.Y });
            }
            else
            {
                // Rectangles and ellipses use X/Y as the anchor corner, with W/H set during the
                // drag.
                _current.X = p.X;
                _current.Y = p.Y;
            }
            // Capturing the mouse keeps move and up events coming to the canvas when the pointer
            // leaves it, so the drag always ends in Canvas_MouseUp.
            DrawCanvas.CaptureMouse();
        }

        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_current == null) return;
            System.Windows.Point p = e.GetPosition(DrawCanvas);
            if (_tool is "line" or "arrow")
            {
                _current.Pts[2] = p.X;
                _current.Pts[3] = p.Y;
            }
            else
            {
                // W and H stay signed here, so dragging up or left gives negative values;
                // DrawShape turns them into a positive size.
                _current.W = p.X - _current.X;
                _current.H = p.Y - _current.Y;
            }
            // Redraws everything rather than updating one element, so the preview is rebuilt on
            // each mouse move.
            RenderAll();
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_current == null) return;
            DrawCanvas.ReleaseMouseCapture();
            // The shape is committed at whatever size the last move gave it, then `_current` is
            // cleared so RenderAll stops drawing it as a separate preview.
            CommitShape(_current);
            _current = null;
        }

        private void CommitShape(WbShape shape)
        {
            // Shapes received from peers or loaded from a file keep their existing Id; new local
            // shapes get a 32-hex-digit GUID, which peers use to replace rather than duplicate.
            if (string.IsNullOrEmpty(shape.Id)) shape.Id = Guid.NewGuid().ToString("N");
            _shapes.Add(shape);
            RenderAll();
            // Fire-and-forget send: the local board is updated first and does not wait for the
            // network.
            _ = Session.Whiteboard.SendAsync(new WsMessage
            {
                Type = "wb-draw",
                Data = JsonSerializer.Serialize(shape),
            });
            UpdateStatus();
        }

        private void RenderAll()
        {
            // Full rebuild: every committed shape is turned into fresh WPF elements in list order.
            DrawCanvas.Children.Clear();
            foreach (WbShape shape in _shapes)
                DrawShape(shape);
            // The Contains check avoids drawing the in-progress shape twice if it is already in
            // the list.
            if (_current != null && !_shapes.Contains(_current))
                DrawShape(_current);
            UpdateStatus();
        }

        private void DrawShape(WbShape s)
        {
            Brush brush = ToBrush(s.Color);

            switch (s.Kind)
            {
                case "line":
                    // Lines or arrows with fewer than four coordinates, such as malformed remote
                    // data, are skipped instead of throwing.
                    if (s.Pts.Count < 4) return;
                    DrawCanvas.Children.Add(new System.Windows.Shapes.Line
                    {
                        X1 = s.Pts[0], Y1 = s.Pts[1],
                        X2 = s.Pts[2], Y2 = s.Pts[3],
                        Stroke = brush,
                        StrokeThickness = s.Width,
                    });
                    break;

                case "arrow":
                    if (s.Pts.Count < 4) return;
                    DrawArrow(s, brush);
                    break;

                case "rect":
                    var rect = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Abs(s.W), Height = Math.Abs(s.H),
                        Stroke = brush,
                        StrokeThickness = s.Width,
                    };
                    // Normalises a negative drag, e.g. X=100, W=-40 gives Left=60 and Width=40.
                    System.Windows.Controls.Canvas.SetLeft(rect, Math.Min(s.X, s.X + s.W));
                    System.Windows.Controls.Canvas.SetTop(rect, Math.Min(s.Y, s.Y + s.H));
                    DrawCanvas.Children.Add(rect);
                    break;

                case "ellipse":
                    var ell = new System.Windows.Shapes.Ellipse
                    {
                        Width = Math.Abs(s.W), Height = Math.Abs(s.H),
                        Stroke = brush,
                        StrokeThickness = s.Width,
                    };
                    System.Windows.Controls.Canvas.SetLeft(ell, Math.Min(s.X, s.X + s.W));
                    System.Windows.Controls.Canvas.SetTop(ell, Math.Min(s.Y, s.Y + s.H));
                    DrawCanvas.Children.Add(ell);
                    break;

                case "text":
                    var tb = new TextBlock
                    {
                        Text = s.Text,
                        Foreground = brush,
                        FontSize = s.FontSize > 0 ? s.FontSize : 24,
                        FontFamily = new FontFamily("Microsoft YaHei"),
                    };
                    System.Windows.Controls.Canvas.SetLeft(tb, s.X);
                    System.Windows.Controls.Canvas.SetTop(tb, s.Y);
                    DrawCanvas.Children.Add(tb);
                    break;

                case "image":
                    // An image whose data URL cannot be decoded is skipped, and the other shapes
                    // still draw.
                    var bmp = DecodeBase64Image(s.Image);
                    if (bmp != null)
                    {
                        var img = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            Width = s.W > 0 ? s.W : 200,
                            Height = s.H > 0 ? s.H : 150,
                            Stretch = Stretch.Uniform,
                        };
                        System.Windows.Controls.Canvas.SetLeft(img, s.X);
                        System.Windows.Controls.Canvas.SetTop(img, s.Y);
                        DrawCanvas.Children.Add(img);
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws the shaft plus two head strokes from the tip, each turned ±30° (π/6) back along
        /// the shaft's direction.
        /// </summary>
        private void DrawArrow(WbShape s, Brush brush)
        {
            double x1 = s.Pts[0], y1 = s.Pts[1], x2 = s.Pts[2], y2 = s.Pts[3];
            DrawCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = brush,
                StrokeThickness = s.Width,
            });
            double angle = Math.Atan2(y2 - y1, x2 - x1);
            // Head length grows with stroke width but is at least 12, e.g. width 3 gives 12 and
            // width 5 gives 20.
            double len = Math.Max(12, s.Width * 4);
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // For a horizontal arrow pointing right (angle 0) with len 12, the wings end about
                // 10.4 units behind the tip and 6 units above and below it.
                double ax = x2 - len * Math.Cos(angle + sign * Math.PI / 6);
                double ay = y2 - len * Math.Sin(angle + sign * Math.PI / 6);
                DrawCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = x2, Y1 = y2, X2 = ax, Y2 = ay,
                    Stroke = brush,
                    StrokeThickness = s.Width,
                });
            }
        }

        private async void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (AppMessageBox.Show("确定清空白板（全员同步清空）？", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Clears locally before telling peers, so this window updates even if the send fails.
            _shapes.Clear();
            RenderAll();
            await Session.Whiteboard.SendAsync(new WsMessage { Type = "wb-clear" });
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存白板",
                Filter = "白板文件|*.wbd",
                FileName = $"白板_{DateTime.Now:yyyyMMdd_HHmm}.wbd",
            };
            if (dlg.ShowDialog() != true) return;
            // The file is the JSON-serialised `_shapes` list, the same format Open_Click reads
            // back.
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(_shapes));
            AppMessageBox.Show("已保存：" + dlg.FileName, "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "打开白板",
                Filter = "白板文件|*.wbd",
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Any read or JSON error is caught below and shown; the current board is only
                // replaced after a non-null list has parsed.
                var list = JsonSerializer.Deserialize<List<WbShape>>(File.ReadAllText(dlg.FileName));
                if (list == null) return;
                _shapes.Clear();
                _shapes.AddRange(list);
                // Loaded shapes are only rendered locally; nothing is broadcast here.
                RenderAll();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("打开失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Image_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var bmp = new BitmapImage(new Uri(dlg.FileName));
                // Re-encodes the file as PNG whatever its original format, so every image shape
                // carries a "data:image/png;base64," URL that DecodeBase64Image can read.
                byte[] png = EncodePng(bmp);
                var shape = new WbShape
                {
                    Kind = "image",
                    Image = "data:image/png;base64," + Convert.ToBase64String(png),
                    X = 100, Y = 100,
                    W = bmp.PixelWidth,
                    H = bmp.PixelHeight,
                };
                CommitShape(shape);
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("图片处理失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            PasteImageFromClipboard();
        }

        /// <summary>Ctrl+V 粘贴剪贴板图片（微信/QQ/浏览器复制）。</summary>
        private void Canvas_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Marks the key as handled so no other handler processes this Ctrl+V as well.
                e.Handled = true;
                PasteImageFromClipboard();
            }
        }

        private void PasteImageFromClipboard()
        {
            try
            {
                BitmapSource? src = null;

                // 1) 标准图片（CF_BITMAP / CF_DIB）
                if (System.Windows.Clipboard.ContainsImage())
                {
                    var img = System.Windows.Clipboard.GetImage();
                    if (img != null)
                        src = DecodePng(EncodePng(img));
                }

                // 2) PNG 原始字节（微信等软件常用格式名）
                if (src == null)
                {
                    // Tries each named PNG format in turn and stops at the first that decodes.
                    foreach (string fmt in new[] { "PNG", "image/png", "PNG.png" })
                    {
                        if (!System.Windows.Clipboard.ContainsData(fmt)) continue;
                        // Only MemoryStream data is tried, and streams no longer than the 8-byte
                        // PNG signature are skipped.
                        if (System.Windows.Clipboard.GetData(fmt) is MemoryStream ms && ms.Length > 8)
                        {
                            src = DecodePng(ms.ToArray());
                            if (src != null) break;
                        }
                    }
                }

                if (src == null)
                {
                    StatusText.Text = "剪贴板中没有图片";
                    return;
                }

                var shape = new WbShape
                {
                    Kind = "image",
                    Image = "data:image/png;base64," + Convert.ToBase64String(EncodePng(src)),
                    X = 60, Y = 60,
                    W = Math.Min(src.PixelWidth, 500),
                    H = src.PixelHeight * (Math.Min(src.PixelWidth, 500) / (double)src.PixelWidth),
                };
                CommitShape(shape);
            }
            catch (Exception ex)
            {
                // Clipboard or encoding errors are reported in the status bar rather than a
                // dialog.
                StatusText.Text = "粘贴失败：" + ex.Message;
            }
        }

        private async void OnWsMessage(WsMessage msg)
        {
            // Messages for another room are dropped before any work is queued on the UI thread.
            if (msg.Room != Session.Whiteboard.Room) return;
            // Handling runs through the Dispatcher because it touches `_shapes` and DrawCanvas,
            // which belong to the UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                switch (msg.Type)
                {
                    case "wb-draw":
                        var shape = msg.GetData<WbShape>();
                        if (shape != null && !string.IsNullOrEmpty(shape.Id))
                        {
                            // Upsert by Id: an existing shape is removed and the new version
                            // appended, so an updated shape also moves to the top of the drawing
                            // order.
                            var old = _shapes.FirstOrDefault(s => s.Id == shape.Id);
                            if (old != null) _shapes.Remove(old);
                            _shapes.Add(shape);
                            RenderAll();
                        }
                        break;
                    case "wb-clear":
                        _shapes.Clear();
                        RenderAll();
                        break;
                    case "wb-sync":
                        // Answers a sync request by resending every local shape as "wb-draw";
                        // receivers upsert by Id, so shapes they already have are not duplicated.
                        foreach (WbShape s in _shapes)
                            _ = Session.Whiteboard.SendAsync(new WsMessage
                            {
                                Type = "wb-draw",
                                Data = JsonSerializer.Serialize(s),
                            });
                        break;
                }
            });
        }

        /// <summary>
        /// Formats as #AARRGGBB, e.g. opaque red becomes "#FFFF0000", a form ColorConverter parses
        /// back.
        /// </summary>
        private static string ToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        private static Brush ToBrush(string hex)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch { return System.Windows.Media.Brushes.Red; }
        }

        private static byte[] EncodePng(BitmapSource src)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            // The encoder writes one frame, and the bytes are copied out before the stream is
            // disposed.
            enc.Save(ms);
            return ms.ToArray();
        }

        private static BitmapSource? DecodePng(byte[] data)
        {
            try
            {
                using var ms = new MemoryStream(data);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad makes the decoder read all pixels during EndInit, which is required
                // because the stream is disposed when this method returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        private static BitmapSource? DecodeBase64Image(string dataUrl)
        {
            try
            {
                int idx = dataUrl.IndexOf("base64,", StringComparison.Ordinal);
                if (idx < 0) return null;
                // Skips past the 7-character "base64," marker; input without the marker, or with
                // invalid base64 or image data, returns null.
                byte[] data = Convert.FromBase64String(dataUrl[(idx + 7)..]);
                return DecodePng(data);
            }
            catch { return null; }
        }
    }
}
