/*
 * Implements a shared whiteboard editor with two layers: an InkCanvas for freehand pen and eraser
 * ink, and an element layer of shapes, text and images kept in _elements with one visual per
 * element id in _elementUIs. Mouse handlers create elements, drag, resize and rotate the selected
 * one through a selection frame, and edit text through an overlaid TextBox. Local edits push a
 * JSON snapshot of elements, serialized ink and background colour onto the undo stack, then raise
 * Broadcast with an action name and payload. ApplyRemoteAction replays those same action names
 * with _applyingRemote set, so they are not broadcast again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared.Controls;

namespace LanCollab.Desktop.Controls.Whiteboard;

public partial class WhiteboardEditor : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Pixel size of the PNG that Save_Click exports. CanvasGrid is rendered into a fixed 1600×1000
    /// bitmap at 96 DPI, whatever size it has on screen.
    /// </summary>
    private const double CanvasW = 1600;
    private const double CanvasH = 1000;

    // ---------- 状态 ----------
    private bool _applyingRemote;
    /// <summary>
    /// One of "select", "pen", "eraser", "shape", "text" or "image". Only ToolButton_Click sets it,
    /// and the mouse handlers branch on it.
    /// </summary>
    private string _tool = "select";
    /// <summary>
    /// Type string written into each new shape element. CreateShapePreview and CreateElementUI
    /// match on it and draw a plain rectangle for any value they do not know.
    /// </summary>
    private string _shapeType = "rectangle";
    private Color _penColor = Colors.Black;
    /// <summary>
    /// Serves as both the ink width and the stroke thickness of new shapes.
    /// ThickSlider_ValueChanged rounds it to a whole number.
    /// </summary>
    private double _penSize = 3;
    private double _fontSize = 24;
    private bool _bold;
    private string _align = "left";
    private string _fontFamily = "微软雅黑";
    private Color _bgColor = Colors.White;
    private Color _strokeColor = Colors.Black;
    /// <summary>
    /// Fill defaults for the next shape. SyncPropertyPanel overwrites them from the selected shape,
    /// so a new shape inherits the style of the last shape selected.
    /// </summary>
    private Color _fillColor = Colors.Transparent;
    private bool _hasFill;
    /// <summary>
    /// Eraser tip diameter. It becomes twice the pen size when the thickness slider moves while the
    /// eraser tool is active.
    /// </summary>
    private double _eraserSize = 12;
    /// <summary>
    /// Names the value the colour popup edits: "brush", "fill", "stroke" or "bg". Swatch clicks, OK
    /// and Enter all apply to this target.
    /// </summary>
    private string _activeColorTarget = "";
    /// <summary>
    /// Colour shown in the popup preview. An invalid hex entry reverts the text box to this value.
    /// </summary>
    private Color _pickerCurrentColor = Colors.Black;

    /// <summary>
    /// The list order is the stacking order: elements are added to ElementLayer in the same
    /// sequence, and the layer buttons move items in both together.
    /// </summary>
    private readonly List<WhiteboardElement> _elements = new();
    /// <summary>
    /// Maps element id to the visual built by CreateElementUI. The visual's Tag points back to the
    /// model object.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _elementUIs = new();
    /// <summary>
    /// Decoded bitmaps keyed by element id, so an image element's base64 PNG Content need not be
    /// decoded again when its visual is built.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _imageCache = new();
    /// <summary>
    /// Model object of the current selection, or null. Property edits, drags and colour changes
    /// write straight into this object.
    /// </summary>
    private WhiteboardElement _selElement;

    /// <summary>
    /// True only between a shape-tool press and its release or capture loss. _previewShape is the
    /// temporary outline shown while dragging.
    /// </summary>
    private bool _drawing;
    private Point _drawStart;
    private Shape _previewShape;
    /// <summary>
    /// NaN means the pointer has not moved over the canvas yet. Paste then falls back to the centre
    /// of CanvasGrid.
    /// </summary>
    private Point _lastMousePos = new Point(double.NaN, double.NaN);

    /// <summary>
    /// Empty when idle. Otherwise "move", "rot", or an anchor code from "tl" to "br" that tells
    /// ApplyScaleDrag which edges follow the pointer.
    /// </summary>
    private string _dragMode = "";
    private Point _dragStart;
    /// <summary>
    /// Geometry of the selected element captured when a drag starts. Every move event is computed
    /// from these values plus the total pointer offset, so small per-event errors do not add up.
    /// </summary>
    private double _origX;
    private double _origY;
    private double _origW;
    private double _origH;
    private double _origRot;

    /// <summary>
    /// The overlaid TextBox and the id of the text element it edits; the id is null when the box
    /// will create a new element.
    /// </summary>
    private System.Windows.Controls.TextBox _editingTextBox;
    private string _editingElementId;
    /// <summary>
    /// Set when Enter or Escape has already ended the edit, so the LostFocus that follows does not
    /// commit a second time.
    /// </summary>
    private bool _suppressCommit;
    /// <summary>
    /// Time and position of the previous element click, used to detect a double-click on text.
    /// </summary>
    private DateTime _lastClick = DateTime.MinValue;
    private Point _lastClickPos;

    /// <summary>
    /// Both stacks hold full JSON snapshots from BuildSnapshotJson, not individual operations.
    /// </summary>
    private readonly Stack<string> _undoStack = new();
    private readonly Stack<string> _redoStack = new();
    /// <summary>
    /// Serialized ink as of the last sync point. PushInkUndo stores it as the "before" state,
    /// because by the time an ink event fires the strokes have already changed.
    /// </summary>
    private string _inkBefore = "";

    /// <summary>
    /// Parts of the selection frame built by ShowTransform. They are null whenever nothing is
    /// selected.
    /// </summary>
    private Canvas _tfCanvas;
    private System.Windows.Shapes.Rectangle _tfRect;
    private System.Windows.Shapes.Line _tfLine;
    private Border _tfRot;
    /// <summary>
    /// Each resize handle paired with its mode code, so UpdateTransformVisual can move the handles
    /// when the element's size changes.
    /// </summary>
    private readonly List<(Border, string)> _tfAnchors = new();

    public WhiteboardEditor()
    {
        // Named XAML parts such as ColorPaletteGrid exist only after InitializeComponent, so the
        // palette is built after it.
        InitializeComponent();
        Loaded += WhiteboardEditor_Loaded;
        KeyDown += WhiteboardEditor_KeyDown;
        IsTabStop = true;
        Focusable = true;
        // 监听粘贴到任意文本框的事件（截图粘贴的关键路径）
        DataObject.AddPastingHandler(this, OnPaste);
        // Fills the popup palette once. Each swatch is a button whose Tag holds its colour.
        BuildColorPalette();
    }

    private void BuildColorPalette()
    {
        // Clearing first means a repeated call does not leave duplicate swatches.
        ColorPaletteGrid.Children.Clear();
        foreach (var c in _paletteColors)
        {
            var btn = new Button
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(c),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
            };
            btn.Click += ColorSwatch_Click;
            // ColorSwatch_Click reads the colour back from Tag rather than from the button's
            // brush.
            btn.Tag = c;
            ColorPaletteGrid.Children.Add(btn);
        }
    }

    // 标准调色板：黑白灰 + 常用颜色（所有PC客户端统一）
    private static readonly Color[] _paletteColors = new[]
    {
        Colors.Black, Colors.White,
        Color.FromRgb(51, 51, 51), Color.FromRgb(102, 102, 102), Color.FromRgb(153, 153, 153),
        Color.FromRgb(204, 204, 204),
        Color.FromRgb(255, 68, 68), Color.FromRgb(255, 136, 68), Color.FromRgb(255, 204, 0),
        Color.FromRgb(255, 255, 102), Color.FromRgb(102, 221, 102), Color.FromRgb(0, 204, 136),
        Color.FromRgb(0, 170, 255), Color.FromRgb(68, 102, 255), Color.FromRgb(153, 102, 255),
        Color.FromRgb(255, 102, 255), Color.FromRgb(204, 0, 51),
        Color.FromRgb(255, 85, 0), Color.FromRgb(255, 170, 0), Color.FromRgb(0, 170, 85),
        Color.FromRgb(0, 119, 187), Color.FromRgb(51, 85, 204), Color.FromRgb(119, 68, 204),
        Color.FromRgb(204, 68, 153),
    };

    // ---------- 粘贴 ----------
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Logs the formats offered by the pasted data. The image itself is read from the clipboard
        // by GetClipboardImage.
        ClipboardLog("OnPaste formats=" + string.Join(",", e.SourceDataObject?.GetFormats() ?? Array.Empty<string>()));
        var img = GetClipboardImage();
        if (img == null)
            return;

        // Once an image is found, cancelling the paste stops the clipboard content from also
        // landing as text in the focused text box.
        e.CancelCommand();
        // The image is centred on the last pointer position over the canvas, or on the canvas
        // centre if there has been none.
        var p = _lastMousePos;
        if (double.IsNaN(p.X) || double.IsNaN(p.Y))
            p = new Point(CanvasGrid.ActualWidth / 2, CanvasGrid.ActualHeight / 2);
        InsertImage(img, p);
    }

    // ---------- 工具切换 ----------
    private void WhiteboardEditor_Loaded(object sender, RoutedEventArgs e)
    {
        // The saved background colour is applied only once the control is loaded, when the named
        // canvas parts are available.
        CanvasGrid.Background = new SolidColorBrush(_bgColor);
        ApplyPenDefaults();
        // Subscribes to the current stroke collection. LoadStrokes must re-subscribe whenever it
        // replaces that collection.
        CanvasWB.Strokes.StrokesChanged += CanvasWB_StrokesChanged;
        Deselect();
        Focus();
    }

    private void ApplyPenDefaults()
    {
        var da = CanvasWB.DefaultDrawingAttributes;
        da.Color = _penColor;
        da.Width = _penSize;
        da.Height = _penSize;
        // Plain strokes: no highlighter blending and no Bézier smoothing, so the ink appears
        // exactly as sampled.
        da.IsHighlighter = false;
        da.FitToCurve = false;
    }

    private void ApplyEraserDefaults()
    {
        // Erasing by point uses a round tip of _eraserSize device-independent units.
        CanvasWB.EraserShape = new EllipseStylusShape(_eraserSize, _eraserSize);
    }

    private void ToolButton_Click(object sender, RoutedEventArgs e)
    {
        var btn = (System.Windows.Controls.Primitives.ToggleButton)sender;
        // Maps the clicked toggle to a tool name. Any button that is not one of the first five is
        // treated as the image tool.
        var tag = btn == ToolSelect ? "select"
            : btn == ToolPen ? "pen"
            : btn == ToolEraser ? "eraser"
            : btn == ToolShape ? "shape"
            : btn == ToolText ? "text"
            : "image";
        // The toggles act as a radio group: every other tool button is unchecked and the clicked
        // one is forced on, even if the click just unchecked it.
        var all = new[] { ToolSelect, ToolPen, ToolEraser, ToolShape, ToolText, ToolImage };
        foreach (var t in all)
        {
            if (t == null || t == btn) continue;
            t.IsChecked = false;
        }
        btn.IsChecked = true;

        _tool = tag;
        var isInk = tag == "pen" || tag == "eraser";
        // Only one layer takes mouse input at a time. Pen and eraser go to the InkCanvas; every
        // other tool goes to the element layer, so elements can be clicked only when no ink tool
        // is active.
        CanvasWB.IsHitTestVisible = isInk;
        ElementLayer.IsHitTestVisible = !isInk;

        ToolNameText.Text = tag switch
        {
            "select" => "选择工具：点击选择，拖动移动，拖锚点缩放，拖顶部圆点旋转",
            "pen" => "画笔工具：按住左键自由绘制",
            "eraser" => "橡皮擦：按住左键擦除笔迹",
            "shape" => "形状工具：拖动绘制，可在右侧选择形状类型",
            "text" => "文字工具：点击画布输入文字，Enter 完成，双击已固化文字可重新编辑",
            _ => "图片工具：点击画布插入图片（支持粘贴 Ctrl+V）",
        };

        // The InkCanvas collects or erases ink only in pen and eraser modes. Otherwise it is set
        // to None so it does not interfere with shape, text or image handling.
        switch (tag)
        {
            case "pen":
                CanvasWB.EditingMode = InkCanvasEditingMode.Ink;
                ApplyPenDefaults();
                break;
            case "eraser":
                CanvasWB.EditingMode = InkCanvasEditingMode.EraseByPoint;
                ApplyEraserDefaults();
                break;
            default:
                CanvasWB.EditingMode = InkCanvasEditingMode.None;
                break;
        }

        // The fill, shape and stroke panels appear only for the shape tool; the text panel appears
        // only for the text tool.
        FillPanel.Visibility = tag == "shape" ? Visibility.Visible : Visibility.Collapsed;
        ShapePanel.Visibility = tag == "shape" ? Visibility.Visible : Visibility.Collapsed;
        StrokePanel.Visibility = tag == "shape" ? Visibility.Visible : Visibility.Collapsed;
        TextPanel.Visibility = tag == "text" ? Visibility.Visible : Visibility.Collapsed;
        // Switching tools always drops the selection and its frame.
        Deselect();
    }

    private void ShapeType_Click(object sender, RoutedEventArgs e)
    {
        var btn = (System.Windows.Controls.Primitives.ToggleButton)sender;
        // Only the clicked shape button stays checked. Its Tag string becomes _shapeType for the
        // next drawn shape.
        foreach (var b in new[] { ShapeRect, ShapeRoundRect, ShapeEllipse, ShapeTriangle, ShapeStar, ShapeArrow, ShapeLine })
            b.IsChecked = b == btn;
        _shapeType = (string)btn.Tag;
    }

    // ---------- 形状绘制 ----------
    private void CanvasWB_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Taking keyboard focus lets WhiteboardEditor_KeyDown receive Ctrl+Z, Ctrl+Y and Delete
        // after a canvas click.
        Focus();
        var p = e.GetPosition(CanvasGrid);
        if (_tool == "select")
        {
            // In select mode, a press on empty canvas clears the selection. Presses on elements
            // are handled by Element_MouseLeftButtonDown instead.
            Deselect();
            return;
        }

        if (_tool == "shape")
        {
            _drawing = true;
            _drawStart = p;
            // The preview starts with zero size at the press point and is stretched by
            // CanvasWB_MouseMove.
            _previewShape = CreateShapePreview(_shapeType);
            Canvas.SetLeft(_previewShape, p.X);
            Canvas.SetTop(_previewShape, p.Y);
            _previewShape.Width = 0;
            _previewShape.Height = 0;
            ElementLayer.Children.Add(_previewShape);
            // Capturing the mouse keeps move and release events arriving while the pointer is
            // outside the canvas during the drag.
            CanvasWB.CaptureMouse();
            return;
        }

        if (_tool == "text")
        {
            StartTextEdit(p, null);
            return;
        }

        if (_tool == "image")
        {
            AddImageAt(p);
        }
    }

    private void CanvasWB_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Recorded for every tool, because paste uses it as the insertion point.
        _lastMousePos = e.GetPosition(CanvasGrid);
        if (!_drawing || _previewShape == null) return;
        var p = e.GetPosition(CanvasGrid);
        // Normalises the drag so it works in any direction. Dragging from (300,200) to (100,250)
        // gives x=100, y=200, w=200, h=50.
        var x = Math.Min(_drawStart.X, p.X);
        var y = Math.Min(_drawStart.Y, p.Y);
        var w = Math.Abs(p.X - _drawStart.X);
        var h = Math.Abs(p.Y - _drawStart.Y);
        Canvas.SetLeft(_previewShape, x);
        Canvas.SetTop(_previewShape, y);
        // A minimum of 1 keeps the preview from collapsing to zero size while the pointer is
        // exactly on the start point.
        _previewShape.Width = Math.Max(w, 1);
        _previewShape.Height = Math.Max(h, 1);
    }

    private void CanvasWB_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_drawing || _previewShape == null) return;
        // _drawing is cleared before the capture is released, so a lost-capture event raised by
        // the release does not try to tear down the drag a second time.
        _drawing = false;
        CanvasWB.ReleaseMouseCapture();
        var p = e.GetPosition(CanvasGrid);
        var x = Math.Min(_drawStart.X, p.X);
        var y = Math.Min(_drawStart.Y, p.Y);
        var w = Math.Abs(p.X - _drawStart.X);
        var h = Math.Abs(p.Y - _drawStart.Y);
        ElementLayer.Children.Remove(_previewShape);
        _previewShape = null;

        // 防止极小图形
        if (w < 5 && h < 5)
        {
            // A plain click (both sides under 5) becomes a 200×140 shape centred on the press
            // point; a press at (400,300) gives x=300, y=230. A thin drag such as 100×2 is kept,
            // because only one side is small.
            w = 200;
            h = 140;
            x = _drawStart.X - w / 2;
            y = _drawStart.Y - h / 2;
        }

        // Color records the pen colour, while StrokeColor and FillColor carry the shape styling.
        // The id is the first 12 hex digits of a new GUID.
        var el = new WhiteboardElement
        {
            Id = NewId(),
            Type = _shapeType,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Color = ToHex(_penColor),
            StrokeColor = ToHex(_strokeColor),
            FillColor = ToHex(_fillColor),
            HasFill = _hasFill,
            HasStroke = true,
            StrokeThickness = _penSize,
            Rotation = 0,
            Scale = 1,
        };
        // AddElement pushes the undo entry, builds the visual, sends element_add and selects the
        // new shape.
        AddElement(el, broadcast: true);
    }

    private void CanvasWB_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // If capture is lost mid-drag, the preview is discarded and no element is created.
        if (_drawing)
        {
            _drawing = false;
            if (_previewShape != null)
                ElementLayer.Children.Remove(_previewShape);
            _previewShape = null;
        }
    }

    private void CanvasWB_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        // After a local stroke, the whole serialized ink collection is sent rather than just the
        // new stroke; receivers replace their ink with it.
        PushInkUndo();
        BroadcastAction("stroke_snapshot", StrokesToBase64(), 0, 0);
    }

    private void CanvasWB_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
    {
        // 橡皮擦擦除后同步
        if (_applyingRemote)
        {
            // While a remote, undo or redo state is being applied, ink changes only move the
            // _inkBefore baseline; no undo entry or broadcast is made.
            _inkBefore = StrokesToBase64();
            return;
        }
        // Locally, only removals are handled here (the eraser removes strokes, or splits them into
        // new pieces). Added strokes are already covered by CanvasWB_StrokeCollected.
        if (e.Removed.Count > 0)
        {
            PushInkUndo();
            BroadcastAction("stroke_snapshot", StrokesToBase64(), 0, 0);
        }
    }

    private string StrokesToBase64()
    {
        // StrokeCollection.Save writes Ink Serialized Format. Its base64 text is both the
        // stroke_snapshot payload and the strokes field of a snapshot.
        using var ms = new System.IO.MemoryStream();
        CanvasWB.Strokes.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    private void LoadStrokes(string b64)
    {
        // Blank input means "no ink", so the existing collection is simply emptied.
        if (string.IsNullOrWhiteSpace(b64))
        {
            CanvasWB.Strokes.Clear();
            return;
        }
        try
        {
            var bytes = Convert.FromBase64String(b64);
            using var ms = new System.IO.MemoryStream(bytes);
            // Assigning a new StrokeCollection replaces the collection that the StrokesChanged
            // handler was attached to, which is why the handler is re-attached below.
            CanvasWB.Strokes = new StrokeCollection(ms);
        }
        catch
        {
            // Undecodable input (bad base64 or bad ink data) leaves an empty canvas instead of
            // raising an error.
            CanvasWB.Strokes.Clear();
        }

        // Removing the handler first keeps exactly one subscription when the catch path only
        // cleared the existing collection.
        CanvasWB.Strokes.StrokesChanged -= CanvasWB_StrokesChanged;
        CanvasWB.Strokes.StrokesChanged += CanvasWB_StrokesChanged;
        // Resets the baseline, so the next local ink change records this loaded ink as its undo
        // state.
        _inkBefore = StrokesToBase64();
    }

    // ---------- 图形元素 ----------
    private Shape CreateShapePreview(string type)
    {
        Shape shape;
        switch (type)
        {
            case "roundedRect":
                // The preview uses a fixed corner radius; finished rounded rectangles use the
                // element's own CornerRadius.
                shape = new Rectangle { RadiusX = 12, RadiusY = 12 };
                break;
            case "ellipse":
                shape = new Ellipse();
                break;
            case "triangle":
                var tri = new Polygon();
                // Triangle, star, arrow and line geometry is defined in a 100×100 box, and
                // Stretch.Fill maps that box onto whatever Width and Height the shape receives.
                tri.Points = new PointCollection(new[]
                {
                    new Point(50, 0), new Point(0, 100), new Point(100, 100),
                });
                tri.Stretch = Stretch.Fill;
                shape = tri;
                break;
            case "star":
                var star = new Polygon { Points = StarPoints() };
                star.Stretch = Stretch.Fill;
                shape = star;
                break;
            case "arrow":
                var arrow = new Path
                {
                    Data = CreateArrowGeometry(100, 100)
                };
                arrow.Stretch = Stretch.Fill;
                shape = arrow;
                break;
            case "line":
                var line = new Path
                {
                    Data = Geometry.Parse("M0,0 L100,100")
                };
                line.Stretch = Stretch.Fill;
                shape = line;
                break;
            default:
                shape = new Rectangle();
                break;
        }
        // The preview takes the current tool colours and thickness, so what is dragged matches the
        // element created on release.
        shape.Fill = _hasFill ? new SolidColorBrush(_fillColor) : Brushes.Transparent;
        shape.Stroke = new SolidColorBrush(_strokeColor);
        shape.StrokeThickness = _penSize;
        shape.StrokeLineJoin = PenLineJoin.Round;
        return shape;
    }

    private static PointCollection StarPoints()
    {
        var pts = new PointCollection();
        // Ten vertices alternate between an outer radius of 50 and an inner radius of 20, starting
        // straight up at -90° and stepping 36°. i=0 gives (50,0); i=1 gives about (61.8,33.8).
        double cx = 50, cy = 50, outer = 50, inner = 20;
        for (int i = 0; i < 10; i++)
        {
            var r = (i % 2 == 0) ? outer : inner;
            var angle = -Math.PI / 2 + i * Math.PI / 5;
            pts.Add(new Point(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)));
        }
        return pts;
    }

    /// <summary>箭头图形：左侧为箭杆、右侧为箭头，按给定包围盒绘制。</summary>
    private static Geometry CreateArrowGeometry(double w, double h)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // For a 100×100 box: the head width is max(8, min(35, 100)) = 35, so the shaft ends at
            // x=65. The shaft is 42 tall, from y=29 to y=71. The closed outline runs
            // (0,29)→(65,29)→(65,0)→(100,50)→(65,100)→(65,71)→(0,71).
            var hw = Math.Max(8, Math.Min(w * 0.35, h)); // 箭头体宽
            var bodyW = Math.Max(0, w - hw);
            // 箭杆高度为 0.42h，垂直居中
            var stemH = Math.Max(4, h * 0.42);
            var stemTop = (h - stemH) / 2;   // 顶边
            var stemBot = stemTop + stemH;   // 底边
            var cy = h / 2;
            ctx.BeginFigure(new Point(0, stemTop), true, true);
            ctx.LineTo(new Point(bodyW, stemTop), true, false);
            ctx.LineTo(new Point(bodyW, 0), true, false);
            ctx.LineTo(new Point(w, cy), true, false);
            ctx.LineTo(new Point(bodyW, h), true, false);
            ctx.LineTo(new Point(bodyW, stemBot), true, false);
            ctx.LineTo(new Point(0, stemBot), true, false);
        }
        // A frozen geometry is read-only and can be shared by the Path without change tracking.
        g.Freeze();
        return g;
    }

    private FrameworkElement CreateElementUI(WhiteboardElement el)
    {
        FrameworkElement element;
        switch (el.Type)
        {
            case "text":
                var tb = new TextBlock
                {
                    Text = el.Content,
                    FontSize = el.FontSize,
                    FontFamily = new FontFamily(el.FontFamily),
                    FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = new SolidColorBrush(ParseColor(el.Color)),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = el.Align switch
                    {
                        "center" => TextAlignment.Center,
                        "right" => TextAlignment.Right,
                        _ => TextAlignment.Left,
                    },
                };
                // Measuring with unlimited space gives the text's natural size. It is used only
                // when the element has no positive Width or Height.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (el.Width <= 0) el.Width = tb.DesiredSize.Width;
                if (el.Height <= 0) el.Height = tb.DesiredSize.Height;
                // 用 Viewbox 包裹，文字随图元尺寸等比缩放
                var vb = new Viewbox { Child = tb, Stretch = Stretch.Uniform };
                // The Viewbox with Uniform stretch scales the text to fit the element's box, so
                // resizing a text element enlarges the glyphs instead of rewrapping them.
                element = vb;
                break;
            case "image":
                BitmapSource bmp = null;
                // A cached bitmap is used first. Otherwise the base64 PNG in Content is decoded;
                // that result is not put into the cache.
                if (_imageCache.TryGetValue(el.Id, out var c)) bmp = c;
                if (bmp == null) bmp = LoadImageFromBase64(el.Content);
                var img = new System.Windows.Controls.Image
                {
                    Source = bmp,
                    Width = el.Width > 0 ? el.Width : double.NaN,
                    Height = el.Height > 0 ? el.Height : double.NaN,
                    Stretch = Stretch.Fill,
                    SnapsToDevicePixels = true,
                };
                // If decoding fails, the empty Image sits inside a grey Border of the element's
                // size (200×150 when it has none) so the element stays visible and selectable.
                if (bmp == null)
                {
                    // 解码失败：绘制可见占位框
                    var ph = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                        Width = el.Width > 0 ? el.Width : 200,
                        Height = el.Height > 0 ? el.Height : 150,
                        Child = img,
                    };
                    element = ph;
                }
                else
                {
                    element = img;
                }
                break;
            case "roundedRect":
                var rr = new Rectangle { RadiusX = el.CornerRadius, RadiusY = el.CornerRadius };
                ApplyShapeStyle(rr, el);
                element = rr;
                break;
            case "ellipse":
                var ell = new Ellipse();
                ApplyShapeStyle(ell, el);
                element = ell;
                break;
            case "triangle":
                var tri = new Polygon();
                tri.Points = new PointCollection(new[]
                {
                    new Point(50, 0), new Point(0, 100), new Point(100, 100),
                });
                tri.Stretch = Stretch.Fill;
                ApplyShapeStyle(tri, el);
                element = tri;
                break;
            case "star":
                var st = new Polygon { Points = StarPoints() };
                st.Stretch = Stretch.Fill;
                ApplyShapeStyle(st, el);
                element = st;
                break;
            case "arrow":
                var arr = new Path
                {
                    Data = CreateArrowGeometry(100, 100)
                };
                arr.Stretch = Stretch.Fill;
                ApplyShapeStyle(arr, el);
                element = arr;
                break;
            case "line":
                var ln = new Path
                {
                    Data = Geometry.Parse("M0,0 L100,100")
                };
                ln.Stretch = Stretch.Fill;
                ApplyShapeStyle(ln, el);
                element = ln;
                break;
            default:
                var r = new Rectangle();
                ApplyShapeStyle(r, el);
                element = r;
                break;
        }

        // Non-positive sizes become NaN, which lets WPF size the visual automatically.
        element.Width = el.Width > 0 ? el.Width : double.NaN;
        element.Height = el.Height > 0 ? el.Height : double.NaN;
        Canvas.SetLeft(element, el.X);
        Canvas.SetTop(element, el.Y);
        // Rotation and scale are render transforms, so the Canvas position stays the element's
        // unrotated top-left corner.
        element.RenderTransform = GetElementTransform(el);
        // Tag links the visual back to its model. Element_MouseLeftButtonDown reads it, and
        // ApplyRemoteAction repoints it when an update replaces the object.
        element.Tag = el;
        // Every element visual, whatever its type, shares one press handler that handles
        // selection, dragging and double-click text editing.
        element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
        element.Cursor = System.Windows.Input.Cursors.Hand;
        return element;
    }

    private static void ApplyShapeStyle(Shape s, WhiteboardElement el)
    {
        s.Fill = el.HasFill ? new SolidColorBrush(ParseColor(el.FillColor)) : Brushes.Transparent;
        // If StrokeColor is empty, the outline falls back to the element's general Color.
        var stroke = string.IsNullOrEmpty(el.StrokeColor) ? el.Color : el.StrokeColor;
        s.Stroke = el.HasStroke ? new SolidColorBrush(ParseColor(stroke)) : Brushes.Transparent;
        s.StrokeThickness = el.StrokeThickness;
        s.StrokeLineJoin = PenLineJoin.Round;
        // 细边框尽量整像素对齐，避免在部分缩放比例下发虚变白
        s.SnapsToDevicePixels = true;
    }

    private void AddElement(WhiteboardElement el, bool broadcast)
    {
        // The undo entry is taken before the element is added, so undoing removes it again.
        PushUndo();
        _elements.Add(el);
        var fe = CreateElementUI(el);
        _elementUIs[el.Id] = fe;
        ElementLayer.Children.Add(fe);
        // The payload is the whole element as JSON; x and y travel alongside as its position.
        if (broadcast) BroadcastAction("element_add", System.Text.Json.JsonSerializer.Serialize(el), el.X, el.Y);
        // A newly added element, whether drawn, typed or inserted, is selected immediately.
        SelectElement(el);
    }

    private void RemoveElement(WhiteboardElement el, bool broadcast)
    {
        // The snapshot includes the element, so undo brings it back with its position in the
        // stacking order.
        PushUndo();
        _elements.Remove(el);
        // The cached bitmap is dropped with the element; undo re-decodes it from the base64
        // Content.
        _imageCache.Remove(el.Id);
        if (_elementUIs.TryGetValue(el.Id, out var fe))
        {
            ElementLayer.Children.Remove(fe);
            _elementUIs.Remove(el.Id);
        }
        // For removal, only the id is sent.
        if (broadcast) BroadcastAction("element_remove", el.Id, el.X, el.Y);
        Deselect();
    }

    private void UpdateElementVisual(WhiteboardElement el)
    {
        // Elements without a visual are ignored, so the model may be updated before its visual
        // exists.
        if (!_elementUIs.TryGetValue(el.Id, out var fe)) return;
        fe.Width = el.Width > 0 ? el.Width : double.NaN;
        fe.Height = el.Height > 0 ? el.Height : double.NaN;
        Canvas.SetLeft(fe, el.X);
        Canvas.SetTop(fe, el.Y);
        fe.RenderTransform = GetElementTransform(el);
        // Text visuals are a Viewbox around a TextBlock: the outer box takes the size while the
        // inner block takes content and styling.
        if (fe is Viewbox vb && vb.Child is TextBlock tb)
        {
            tb.Text = el.Content;
            tb.FontSize = el.FontSize;
            tb.FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal;
            tb.TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left };
            tb.Foreground = new SolidColorBrush(ParseColor(el.Color));
        }
        else if (fe is Shape s)
        {
            s.Fill = el.HasFill ? new SolidColorBrush(ParseColor(el.FillColor)) : Brushes.Transparent;
            var stroke = string.IsNullOrEmpty(el.StrokeColor) ? el.Color : el.StrokeColor;
            s.Stroke = el.HasStroke ? new SolidColorBrush(ParseColor(stroke)) : Brushes.Transparent;
            s.StrokeThickness = el.StrokeThickness;
        }
        else if (fe is System.Windows.Controls.Image iv)
        {
            // Images use the cached bitmap when there is one; otherwise Content is decoded again
            // on every update.
            if (_imageCache.TryGetValue(el.Id, out var cached) && cached != null)
            {
                iv.Source = cached;
            }
            else
            {
                var src = LoadImageFromBase64(el.Content);
                iv.Source = src;
            }
        }
    }

    private static System.Windows.Media.Transform GetElementTransform(WhiteboardElement el)
    {
        // Transforms pivot on the element's own centre. Width 200, Height 100 and Rotation 30 give
        // RotateTransform(30, 100, 50); a scale, when present, is added before the rotation.
        var cx = el.Width / 2;
        var cy = el.Height / 2;
        var group = new TransformGroup();
        if (el.Scale != 1) group.Children.Add(new ScaleTransform(el.Scale, el.Scale, cx, cy));
        if (el.Rotation != 0) group.Children.Add(new RotateTransform(el.Rotation, cx, cy));
        // Identity is used when there is no scale and no rotation, instead of an empty group.
        return group.Children.Count > 0 ? group : System.Windows.Media.Transform.Identity;
    }

    // ---------- 选择模式：选中/移动/变换 ----------
    private void Element_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // With the shape, text or image tool active, a press on an existing element behaves like a
        // press on empty canvas, so drawing or placing can start on top of elements.
        if (_tool != "select")
        {
            if (_tool == "shape" || _tool == "text" || _tool == "image")
            {
                // 交给画布的按下逻辑处理
                CanvasWB_MouseLeftButtonDown(CanvasWB, e);
                e.Handled = true;
            }
            return;
        }
        var fe = (FrameworkElement)sender;
        var el = (WhiteboardElement)fe.Tag;
        // 双击文本进入编辑
        if (_tool == "select" && el.Type == "text" &&
            (DateTime.Now - _lastClick).TotalMilliseconds < 400 &&
            (e.GetPosition(CanvasGrid) - _lastClickPos).Length < 12)
        {
            // Resetting the timestamp means a third quick click starts a new count instead of
            // triggering another edit.
            _lastClick = DateTime.MinValue;
            StartTextEdit(new Point(el.X, el.Y), el);
            e.Handled = true;
            return;
        }

        // Each press is remembered; the next press on a text element within 400 ms and 12 units of
        // this one counts as a double-click.
        _lastClick = DateTime.Now;
        _lastClickPos = e.GetPosition(CanvasGrid);

        if (_tool == "text") return; // 文字工具下不选择文本图元
        SelectElement(el);
        if (_tool == "select")
        {
            // Move handlers are attached on each press and removed on release, so the element
            // reacts to mouse movement only during its own drag.
            _dragMode = "move";
            _dragStart = e.GetPosition(CanvasGrid);
            _origX = el.X;
            _origY = el.Y;
            fe.MouseMove += Element_MouseMove;
            fe.MouseLeftButtonUp += Element_MouseLeftButtonUp;
            // Capture keeps move events coming even when the pointer moves faster than the element
            // follows.
            fe.CaptureMouse();
        }
        e.Handled = true;
    }

    private void Element_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Moves that arrive after the drag ended or the selection was cleared are ignored.
        if (_dragMode != "move" || _selElement == null) return;
        var p = e.GetPosition(CanvasGrid);
        var dx = p.X - _dragStart.X;
        var dy = p.Y - _dragStart.Y;
        // The position is the original one plus the total offset: starting at (100,100) and
        // dragging by (+30,-10) gives (130,90).
        _selElement.X = _origX + dx;
        _selElement.Y = _origY + dy;
        UpdateElementVisual(_selElement);
        UpdateTransformVisual();
        SyncPropertyPanel();
    }

    private void Element_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragMode == "move" && _selElement != null)
        {
            var fe = (UIElement)sender;
            // Releases capture and detaches both drag handlers that were added on press.
            fe.ReleaseMouseCapture();
            fe.MouseMove -= Element_MouseMove;
            fe.MouseLeftButtonUp -= Element_MouseLeftButtonUp;
            _dragMode = "";
            // The undo entry holds the position from before the drag.
            var (movedX, movedY) = (_selElement.X, _selElement.Y);
            (_selElement.X, _selElement.Y) = (_origX, _origY);
            // PushUndo serializes _elements, which holds this same object, so the coordinates are
            // swapped back for the duration of the call and restored right after.
            PushUndo();
            (_selElement.X, _selElement.Y) = (movedX, movedY);
            // Only the final position is broadcast; intermediate move events stay local.
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
            SyncPropertyPanel();
        }
    }

    private void SelectElement(WhiteboardElement el)
    {
        _selElement = el;
        // Builds a fresh selection frame around the element and shows its values in the property
        // panel.
        ShowTransform(el);
        SyncPropertyPanel();
    }

    private void Deselect()
    {
        _selElement = null;
        ClearTransform();
        // The fill and stroke panels stay visible for the shape tool without a selection, because
        // they then set the defaults for new shapes.
        ElementPanel.Visibility = Visibility.Collapsed;
        var showShapeProps = _tool == "shape";
        FillPanel.Visibility = showShapeProps ? Visibility.Visible : Visibility.Collapsed;
        StrokePanel.Visibility = showShapeProps ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearTransform()
    {
        // Nulling the frame fields makes UpdateTransformVisual do nothing until ShowTransform runs
        // again.
        _tfCanvas = null;
        _tfRect = null;
        _tfLine = null;
        _tfRot = null;
        _tfAnchors.Clear();
        TransformLayer.Children.Clear();
    }

    private void ShowTransform(WhiteboardElement el)
    {
        ClearTransform();
        if (el == null) return;
        var w = el.Width;
        var h = el.Height;

        // 选框与锚点绑在以图元原点(el.X, el.Y)为左上角、与图元同尺寸的容器内，
        // 选框边框精确贴合图元尺寸，不随缩放倍率偏移。
        _tfCanvas = new Canvas();
        // The frame container shares the element's top-left corner and size, so frame and handle
        // coordinates are local to the element.
        Canvas.SetLeft(_tfCanvas, el.X);
        Canvas.SetTop(_tfCanvas, el.Y);
        // 容器也参与图元的旋转中心一致
        _tfCanvas.RenderTransform = el.Rotation != 0 ? new RotateTransform(el.Rotation, w / 2, h / 2) : System.Windows.Media.Transform.Identity;
        TransformLayer.Children.Add(_tfCanvas);

        // The dashed outline is not hit-testable, so clicks inside the frame reach the element
        // underneath.
        _tfRect = new System.Windows.Shapes.Rectangle { Width = w, Height = h };
        _tfRect.Stroke = AccentBrush();
        _tfRect.StrokeThickness = 1.5;
        _tfRect.StrokeDashArray = new DoubleCollection { 4, 3 };
        _tfRect.IsHitTestVisible = false;
        _tfCanvas.Children.Add(_tfRect);

        // The stem runs from 22 units above the top edge down to the edge, ending where the
        // rotation knob sits.
        _tfLine = new System.Windows.Shapes.Line { X1 = w / 2, Y1 = -22, X2 = w / 2, Y2 = 0 };
        _tfLine.Stroke = AccentBrush();
        _tfLine.StrokeThickness = 1;
        _tfLine.IsHitTestVisible = false;
        _tfCanvas.Children.Add(_tfLine);

        _tfRot = new Border { Width = 13, Height = 13, CornerRadius = new CornerRadius(6.5), Background = AccentBrush(), BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5), Cursor = System.Windows.Input.Cursors.Hand };
        // The 13-unit knob is centred horizontally at w/2. Its top at -34 puts its bottom near
        // -21, at the end of the stem.
        Canvas.SetLeft(_tfRot, w / 2 - 6.5);
        Canvas.SetTop(_tfRot, -34);
        AttachTransformDrag(_tfRot, "rot");
        _tfCanvas.Children.Add(_tfRot);

        // The 9×9 handles sit inside the frame. For a 200×100 element, "r" is at (191,46) and "br"
        // is at (191,91).
        AddAnchor(0, 0, "tl", System.Windows.Input.Cursors.SizeNWSE);
        AddAnchor(w / 2 - 4, 0, "t", System.Windows.Input.Cursors.SizeNS);
        AddAnchor(w - 9, 0, "tr", System.Windows.Input.Cursors.SizeNESW);
        AddAnchor(0, h / 2 - 4, "l", System.Windows.Input.Cursors.SizeWE);
        AddAnchor(w - 9, h / 2 - 4, "r", System.Windows.Input.Cursors.SizeWE);
        AddAnchor(0, h - 9, "bl", System.Windows.Input.Cursors.SizeNESW);
        AddAnchor(w / 2 - 4, h - 9, "b", System.Windows.Input.Cursors.SizeNS);
        AddAnchor(w - 9, h - 9, "br", System.Windows.Input.Cursors.SizeNWSE);

        ElementPanel.Visibility = Visibility.Visible;
        SyncPropertyPanel();
    }

    private void UpdateTransformVisual()
    {
        // Nothing to update when no frame exists or nothing is selected.
        if (_selElement == null || _tfCanvas == null) return;
        var w = _selElement.Width;
        var h = _selElement.Height;

        // 更新容器位置（跟随图元）
        Canvas.SetLeft(_tfCanvas, _selElement.X);
        Canvas.SetTop(_tfCanvas, _selElement.Y);
        // Uses the same rotation centre as GetElementTransform, so frame and element turn
        // together. Scale is not applied to the frame.
        _tfCanvas.RenderTransform = _selElement.Rotation != 0 ? new RotateTransform(_selElement.Rotation, w / 2, h / 2) : System.Windows.Media.Transform.Identity;

        if (_tfRect != null) { _tfRect.Width = w; _tfRect.Height = h; }
        if (_tfLine != null) { _tfLine.X1 = w / 2; _tfLine.X2 = w / 2; }
        if (_tfRot != null)
        {
            Canvas.SetLeft(_tfRot, w / 2 - 6.5);
        }
        // 锚点坐标直接使用容器坐标系（容器左上角即图元左上角）
        void SetAnchor(Border e, string mode)
        {
            switch (mode)
            {
                case "tl": Canvas.SetLeft(e, 0); Canvas.SetTop(e, 0); break;
                case "t": Canvas.SetLeft(e, w / 2 - 4); Canvas.SetTop(e, 0); break;
                case "tr": Canvas.SetLeft(e, w - 9); Canvas.SetTop(e, 0); break;
                case "l": Canvas.SetLeft(e, 0); Canvas.SetTop(e, h / 2 - 4); break;
                case "r": Canvas.SetLeft(e, w - 9); Canvas.SetTop(e, h / 2 - 4); break;
                case "bl": Canvas.SetLeft(e, 0); Canvas.SetTop(e, h - 9); break;
                case "b": Canvas.SetLeft(e, w / 2 - 4); Canvas.SetTop(e, h - 9); break;
                case "br": Canvas.SetLeft(e, w - 9); Canvas.SetTop(e, h - 9); break;
            }
        }
        // Repositions every handle from its recorded mode, using the same offsets ShowTransform
        // used.
        foreach (var (anchor, mode) in _tfAnchors)
            SetAnchor(anchor, mode);
    }

    private void AddAnchor(double left, double top, string mode, System.Windows.Input.Cursor cursor)
    {
        // Builds one resize handle, wires its drag behaviour and records it in _tfAnchors so it
        // follows later size changes.
        var a = new Border
        {
            Width = 9,
            Height = 9,
            Background = Brushes.White,
            BorderBrush = AccentBrush(),
            BorderThickness = new Thickness(1.5),
            Cursor = cursor,
        };
        Canvas.SetLeft(a, left);
        Canvas.SetTop(a, top);
        AttachTransformDrag(a, mode);
        _tfAnchors.Add((a, mode));
        // The null-conditional adds the handle only while a frame container exists.
        _tfCanvas?.Children.Add(a);
    }

    private static Brush AccentBrush()
    {
        // Each call returns a new frozen brush in the fixed accent colour of the frame and
        // handles.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2F6BFF"));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Same as the other AddAnchor, but it adds the handle straight to the given canvas and does
    /// not record it in _tfAnchors, so UpdateTransformVisual does not reposition it.
    /// </summary>
    private void AddAnchor(Canvas parent, double left, double top, string mode, System.Windows.Input.Cursor cursor)
    {
        var a = new Border
        {
            Width = 9,
            Height = 9,
            Background = Brushes.White,
            BorderBrush = AccentBrush(),
            BorderThickness = new Thickness(1.5),
            Cursor = cursor,
        };
        Canvas.SetLeft(a, left);
        Canvas.SetTop(a, top);
        AttachTransformDrag(a, mode);
        parent.Children.Add(a);
    }

    private void AttachTransformDrag(Border handle, string mode)
    {
        // Pressing a handle records the element's full geometry as the baseline for every move
        // event until release.
        handle.MouseLeftButtonDown += (_, e) =>
        {
            if (_selElement == null) return;
            _dragMode = mode;
            _dragStart = e.GetPosition(CanvasGrid);
            _origX = _selElement.X;
            _origY = _selElement.Y;
            _origW = _selElement.Width;
            _origH = _selElement.Height;
            _origRot = _selElement.Rotation;
            // Capture on the small handle keeps the drag going after the pointer leaves it.
            handle.CaptureMouse();
            e.Handled = true;
        };
        handle.MouseMove += (s, e) =>
        {
            // Ignores moves when no drag is running on this handle or the selection has gone.
            if (_dragMode == "" || _selElement == null) return;
            var p = e.GetPosition(CanvasGrid);
            var dx = p.X - _dragStart.X;
            var dy = p.Y - _dragStart.Y;
            // Holding Shift keeps the aspect ratio, which only the corner handles honour.
            var shiftKey = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (_dragMode == "rot")
            {
                // Rotation follows the change in pointer angle around the original centre. For an
                // element at (100,100) of size 200×100, the centre is (200,150); starting at
                // (200,50) (-90°) and moving to (300,150) (0°) adds 90°.
                var cx = _origX + _origW / 2;
                var cy = _origY + _origH / 2;
                var startAngle = Math.Atan2(_dragStart.Y - cy, _dragStart.X - cx) * 180 / Math.PI;
                var curAngle = Math.Atan2(p.Y - cy, p.X - cx) * 180 / Math.PI;
                _selElement.Rotation = _origRot + (curAngle - startAngle);
            }
            else if (_dragMode == "move")
            {
                _selElement.X = _origX + dx;
                _selElement.Y = _origY + dy;
            }
            else
            {
                // Every other mode is a resize handle, handled by ApplyScaleDrag.
                ApplyScaleDrag(dx, dy, shiftKey);
            }
            // Each move refreshes the element, the frame and the panel without broadcasting; the
            // network sees only the final state on release.
            UpdateElementVisual(_selElement);
            UpdateTransformVisual();
            SyncPropertyPanel();
        };
        handle.MouseLeftButtonUp += (s, e) =>
        {
            if (_dragMode != "" && _selElement != null)
            {
                ((Border)s).ReleaseMouseCapture();
                // Ends the drag before the undo entry is taken and the final geometry is
                // broadcast.
                _dragMode = "";
                // The undo entry holds the geometry from before the drag.
                var cur = (_selElement.X, _selElement.Y, _selElement.Width, _selElement.Height, _selElement.Rotation);
                (_selElement.X, _selElement.Y, _selElement.Width, _selElement.Height, _selElement.Rotation) = (_origX, _origY, _origW, _origH, _origRot);
                // As with moves, the pre-drag geometry is put back briefly so PushUndo records it,
                // and the dragged values are restored afterwards.
                PushUndo();
                (_selElement.X, _selElement.Y, _selElement.Width, _selElement.Height, _selElement.Rotation) = cur;
                // The element's whole JSON is broadcast once, carrying the final geometry.
                BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
            }
        };
    }

    private void ApplyScaleDrag(double dx, double dy, bool keepAspect)
    {
        // Starts from the original edges and moves only those the handle controls.
        var el = _selElement;
        var left = _origX;
        var top = _origY;
        var right = _origX + _origW;
        var bottom = _origY + _origH;
        // Width over height of the element at press time, falling back to 1 when either is zero,
        // so the Shift division never divides by zero.
        var ratio = _origW > 0 && _origH > 0 ? _origW / _origH : 1.0;

        switch (_dragMode)
        {
            // Top and left corners keep the opposite edges fixed. With Shift, the new height is
            // computed from the new width and the top edge moves to match.
            case "tl":
                left = _origX + dx;
                top = _origY + dy;
                if (keepAspect)
                {
                    var w = right - left;
                    top = bottom - w / ratio;
                }
                break;
            case "tr":
                right = _origX + _origW + dx;
                top = _origY + dy;
                if (keepAspect)
                {
                    var w = right - left;
                    top = bottom - w / ratio;
                }
                break;
            case "bl":
                left = _origX + dx;
                bottom = _origY + _origH + dy;
                if (keepAspect)
                {
                    var w = right - left;
                    bottom = top + w / ratio;
                }
                break;
            // With an original box (0,0,200,100), dx=50 and dy=10: right=250 and bottom=110. With
            // Shift, the ratio of 2 gives bottom=0+250/2=125, so the box becomes 250×125.
            case "br":
                right = _origX + _origW + dx;
                bottom = _origY + _origH + dy;
                if (keepAspect)
                {
                    var w = right - left;
                    bottom = top + w / ratio;
                }
                break;
            // The edge handles change one dimension only and ignore the aspect ratio.
            case "t":
                top = _origY + dy;
                break;
            case "b":
                bottom = _origY + _origH + dy;
                break;
            case "l":
                left = _origX + dx;
                break;
            case "r":
                right = _origX + _origW + dx;
                break;
        }
        var newWidth = right - left;
        var newHeight = bottom - top;
        // A result narrower or shorter than 8 is rejected outright, so the element keeps the
        // geometry from the last accepted move.
        if (newWidth < 8 || newHeight < 8) return;
        el.X = left;
        el.Y = top;
        el.Width = newWidth;
        el.Height = newHeight;
    }

    private void SyncPropertyPanel()
    {
        if (_selElement == null)
        {
            ElementPanel.Visibility = Visibility.Collapsed;
            return;
        }
        ElementPanel.Visibility = Visibility.Visible;
        // Rounds to one decimal and drops a trailing zero: 12.34 shows as "12.3", 12.0 as "12".
        PropX.Text = Math.Round(_selElement.X, 1).ToString("0.#");
        PropY.Text = Math.Round(_selElement.Y, 1).ToString("0.#");
        PropW.Text = Math.Round(_selElement.Width, 1).ToString("0.#");
        PropH.Text = Math.Round(_selElement.Height, 1).ToString("0.#");
        PropRotate.Text = Math.Round(_selElement.Rotation, 1).ToString("0.#");

        // For shapes, the selection's fill and stroke are copied into the tool state and controls
        // as well as shown.
        if (IsShapeType(_selElement.Type))
        {
            FillPanel.Visibility = Visibility.Visible;
            StrokePanel.Visibility = Visibility.Visible;
            _hasFill = _selElement.HasFill;
            HasFillCheck.IsChecked = _hasFill;
            FillColorRow.IsEnabled = _hasFill;
            FillColorRow.Opacity = _hasFill ? 1 : 0.5;
            // An unreadable fill colour becomes Transparent; a missing stroke colour falls back to
            // the element's Color.
            _fillColor = TryParseColor(_selElement.FillColor, out var fill) ? fill : Colors.Transparent;
            FillColorPreview.Background = new SolidColorBrush(_fillColor);
            FillColorBox.Text = ToHex(_fillColor);
            _strokeColor = TryParseColor(_selElement.StrokeColor, out var stroke) ? stroke : ParseColor(_selElement.Color);
            StrokeColorPreview.Background = new SolidColorBrush(_strokeColor);
            StrokeColorBox.Text = ToHex(_strokeColor);
            // Setting the slider raises ThickSlider_ValueChanged whenever the value differs from
            // the current one.
            ThickSlider.Value = _selElement.StrokeThickness;
        }
    }

    private void PropText_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyPropertyText();
    }

    private void PropText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyPropertyText();
            e.Handled = true;
        }
    }

    private void ApplyPropertyText()
    {
        if (_selElement == null) return;
        // The non-short-circuit | runs all five parses. If any box does not parse as a number in
        // the current culture, all boxes are reset from the element.
        if (!TryParseDouble(PropX.Text, out var x) |
            !TryParseDouble(PropY.Text, out var y) |
            !TryParseDouble(PropW.Text, out var w) |
            !TryParseDouble(PropH.Text, out var h) |
            !TryParseDouble(PropRotate.Text, out var r))
        {
            SyncPropertyPanel();
            return;
        }
        // One undo entry covers all five fields.
        PushUndo();
        _selElement.X = x;
        _selElement.Y = y;
        // Width and height are floored at 8, the same minimum the resize handles use.
        _selElement.Width = Math.Max(w, 8);
        _selElement.Height = Math.Max(h, 8);
        _selElement.Rotation = r;
        UpdateElementVisual(_selElement);
        // The frame is rebuilt rather than adjusted, since size, position and rotation may all
        // have changed.
        ShowTransform(_selElement);
        // The x and y sent alongside are the typed values, which are also the element's new
        // position.
        BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), x, y);
    }

    // ---------- 文字工具（在画布上叠加 TextBox 编辑） ----------
    private void StartTextEdit(Point pos, WhiteboardElement existing)
    {
        // 如果已有编辑框先提交（必须在赋值新 editingId 之前，否则提交的是新编辑目标）
        if (_editingTextBox != null)
        {
            // Clearing the flag first makes sure the pending edit really commits, even if Enter or
            // Escape set it earlier.
            _suppressCommit = false;
            CommitTextEdit();
        }
        // Each new box starts with commit-on-blur enabled.
        _suppressCommit = false;

        // A null id marks a new text element; otherwise CommitTextEdit updates the element with
        // this id.
        _editingElementId = existing?.Id;

        // 编辑已有文字时隐藏原图元，避免重叠像素穿透看到下层内容
        if (existing != null && _elementUIs.TryGetValue(existing.Id, out var hideUi))
            hideUi.Visibility = Visibility.Collapsed;

        // Existing text keeps its own colour; new text uses the current pen colour.
        var textBrush = new SolidColorBrush(ParseColor(existing?.Color ?? ToHex(_penColor)));
        var c = textBrush.Color;
        // Uses the standard luma weights to give dark text a light box and light text a dark one.
        // Black gives 0, below 128, so the near-white background; white gives 255, so the dark
        // one.
        var bg = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128
            ? new SolidColorBrush(Color.FromRgb(251, 251, 255))
            : new SolidColorBrush(Color.FromRgb(46, 46, 64));
        // A fixed, partly transparent border marks the box as being in edit mode.
        var borderBrush = new SolidColorBrush(Color.FromArgb(204, 91, 77, 247));

        // Font, size and weight come from the edited element, or from the current text tool
        // settings for new text.
        var editor = new System.Windows.Controls.TextBox
        {
            Text = existing?.Content ?? "",
            FontSize = existing?.FontSize ?? _fontSize,
            FontFamily = new FontFamily(existing?.FontFamily ?? _fontFamily),
            FontWeight = (existing?.Bold ?? _bold) ? FontWeights.Bold : FontWeights.Normal,
            Foreground = textBrush,
            Background = bg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1.5),
            MinWidth = 120,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
            Padding = new Thickness(4, 2, 4, 2),
            Width = (existing != null && existing.Width > 0) ? existing.Width : 240,
            Height = (existing != null && existing.Height > 0) ? existing.Height : 40,
        };

        // The box is placed at the given point; for re-editing, the caller passes the element's
        // own X and Y so the box covers it.
        Canvas.SetLeft(editor, pos.X);
        Canvas.SetTop(editor, pos.Y);
        ElementLayer.Children.Add(editor);
        _editingTextBox = editor;

        // Enter, Escape and loss of focus are the only ways an edit ends.
        editor.KeyDown += TextEdit_KeyDown;
        editor.LostFocus += TextEdit_LostFocus;
        editor.Focus();
        // The caret starts at the end of the existing text.
        editor.CaretIndex = editor.Text.Length;
    }

    private void TextEdit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Esc 取消编辑
            _suppressCommit = true;
            // Escape discards the text; the flag stops the LostFocus that follows from committing
            // it anyway.
            CancelTextEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            // Enter 完成编辑；Shift+Enter 由 TextBox 插入换行
            _suppressCommit = true;
            // Enter commits here, and the flag stops the later LostFocus from committing again.
            CommitTextEdit();
            e.Handled = true;
        }
    }

    private void TextEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        // 取消或已提交的场景已设置 suppressCommit，不再重复提交
        if (!_suppressCommit)
            CommitTextEdit();
    }

    private void CancelTextEdit()
    {
        // Returns early when no edit is open, so repeated cancels are harmless.
        if (_editingTextBox == null) return;
        ElementLayer.Children.Remove(_editingTextBox);
        _editingTextBox = null;

        // 取消编辑时恢复可见，并清空编辑 ID
        if (_editingElementId != null && _elementUIs.TryGetValue(_editingElementId, out var restoreUi))
            restoreUi.Visibility = Visibility.Visible;
        _editingElementId = null;
    }

    private void CommitTextEdit()
    {
        // The box is detached from the field before any work, so a nested LostFocus finds no
        // editor and returns.
        var editor = _editingTextBox;
        if (editor == null) return;
        var content = editor.Text;
        // The final position comes from the box, so the element lands where the box was placed.
        var x = Canvas.GetLeft(editor);
        var y = Canvas.GetTop(editor);
        // The box is removed from the layer before the element is created or updated.
        ElementLayer.Children.Remove(editor);
        _editingTextBox = null;

        // 快照图元 ID 再恢复可见性
        var editingId = _editingElementId;
        // Cleared before the element update, so a new StartTextEdit cannot pick up the old id.
        _editingElementId = null;
        if (editingId != null && _elementUIs.TryGetValue(editingId, out var restoreUi))
            restoreUi.Visibility = Visibility.Visible;

        // Re-editing keeps the element even if the text is now empty; only new text is discarded
        // when blank.
        if (editingId != null)
        {
            // 编辑已有 text 图元
            var el = _elements.FirstOrDefault(e => e.Id == editingId);
            // If the element has gone from _elements in the meantime, the edit is dropped.
            if (el == null) return;
            // The undo entry holds the text before this edit.
            PushUndo();
            el.Content = content;
            el.X = x;
            el.Y = y;
            // 重新测量
            if (el.Width <= 0 || el.Height <= 0) MeasureTextSize(el, content);
            // Writes the new content into the existing TextBlock and resizes its Viewbox.
            UpdateElementVisual(el);
            // Rebuilds the frame only when the edited element is the one selected.
            if (_selElement == el) ShowTransform(el);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(el), el.X, el.Y);
        }
        else
        {
            // 新建文本图元
            if (string.IsNullOrWhiteSpace(content)) return;
            // New text takes the text tool settings and the pen colour; HasStroke is false because
            // text has no outline.
            var el = new WhiteboardElement
            {
                Id = NewId(),
                Type = "text",
                Content = content,
                X = x,
                Y = y,
                FontSize = _fontSize,
                FontFamily = _fontFamily,
                Bold = _bold,
                Align = _align,
                Color = ToHex(_penColor),
                Rotation = 0,
                Scale = 1,
                HasStroke = false,
            };
            // Size is measured before AddElement so the visual and the frame get real dimensions.
            MeasureTextSize(el, content);
            AddElement(el, broadcast: true);
        }
    }

    private void MeasureTextSize(WhiteboardElement el, string text)
    {
        // Text wraps at the element's width, or at 240 when it has none.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = el.FontSize,
            FontFamily = new FontFamily(el.FontFamily),
            FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Width = el.Width > 0 ? el.Width : 240,
        };
        // Because the TextBlock's Width is fixed, the measured width equals the wrap width; only
        // the height grows with the number of lines. New text is therefore 240 wide.
        tb.Measure(new Size(el.Width > 0 ? el.Width : 240, double.PositiveInfinity));
        el.Width = tb.DesiredSize.Width;
        el.Height = tb.DesiredSize.Height;
    }

    // 优先插入剪贴板图片，否则让用户选择图片文件
    private void AddImageAt(Point p)
    {
        // The image tool takes a clipboard image first and opens a file dialog only when the
        // clipboard has none.
        var clip = GetClipboardImage();
        if (clip != null) { InsertImage(clip, p); return; }

        // The dialog lists common raster image extensions; a cancelled dialog or a load failure
        // inserts nothing.
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp" };
        if (dlg.ShowDialog() != true) return;
        var bmp = LoadFromFile(dlg.FileName);
        if (bmp == null) return;
        InsertImage(bmp, p);
    }

    private void InsertImage(BitmapSource src, Point p)
    {
        // Every image is stored as PNG bytes. Decoding those same bytes checks that peers will be
        // able to read them and gives the pixel size.
        var pngBytes = EncodePng(src);
        if (pngBytes == null)
        {
            ClipboardLog("InsertImage: EncodePng failed, skip insert");
            return;
        }
        // 先解一次码做宽高和解码验证；再用同一批字节做尺寸计算
        var decoded = DecodeBytes(pngBytes);
        if (decoded == null)
        {
            ClipboardLog("InsertImage: decode png failed, skip insert");
            return;
        }
        // Sizes start from the pixel counts of the decoded PNG.
        double w = decoded.PixelWidth, h = decoded.PixelHeight;
        const double maxW = 500, maxH = 350;
        // Shrinks large images to fit within 500×350 and never enlarges small ones. 1000×700 gives
        // min(1, 0.5, 0.5) = 0.5, so 500×350; 400×300 stays at scale 1.
        var scale = Math.Min(1.0, Math.Min(maxW / w, maxH / h));
        w *= scale;
        h *= scale;
        var el = new WhiteboardElement
        {
            Id = NewId(),
            Type = "image",
            X = p.X - w / 2,
            Y = p.Y - h / 2,
            Width = w,
            Height = h,
            Content = Convert.ToBase64String(pngBytes),
            Color = ToHex(_penColor),
            HasStroke = false,
        };
        // Caching before AddElement lets CreateElementUI use this bitmap instead of decoding the
        // base64 again.
        _imageCache[el.Id] = decoded;
        AddElement(el, broadcast: true);
    }

    private void WbRoot_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // 兜底：粘贴事件未冒泡到控件时显式粘贴
        if (e.Key != Key.V || (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        // Ctrl+V is handled here only when the clipboard holds an image; otherwise the key passes
        // through unchanged.
        var img = GetClipboardImage();
        if (img == null) return;
        e.Handled = true;
        // The same placement rule as OnPaste: last pointer position, or the canvas centre.
        var p = _lastMousePos;
        if (double.IsNaN(p.X) || double.IsNaN(p.Y))
            p = new Point(CanvasGrid.ActualWidth / 2, CanvasGrid.ActualHeight / 2);
        InsertImage(img, p);
    }

    private void WbRoot_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any mouse press on the root closes an open colour popup.
        if (ColorPickerPopup.IsOpen) ColorPickerPopup.IsOpen = false;
    }

    private static BitmapSource LoadFromFile(string file)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open; freezing
            // makes the bitmap read-only.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(file);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    private static void ClipboardLog(string msg)
    {
        try
        {
            // Appends a timestamped line to a log file in the temp folder. Logging failures are
            // swallowed so they never stop an image operation.
            var text = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}";
            System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lancollab_clipboard.log"), text);
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
    }

    private static BitmapSource GetClipboardImage()
    {
        try
        {
            // Tries four sources in order: WPF's own image support, encoded PNG data under three
            // format names, a System.Drawing bitmap, then the first copied file.
            var data = System.Windows.Clipboard.GetDataObject();
            var formats = data?.GetFormats() ?? Array.Empty<string>();
            ClipboardLog("formats=" + string.Join(",", formats));
            if (data == null) return null;

            // 1) WPF 原生能取到图片（PNG/Bitmap）就直接用
            if (System.Windows.Clipboard.ContainsImage())
            {
                var img = System.Windows.Clipboard.GetImage();
                if (img != null && img.PixelWidth > 0 && img.PixelHeight > 0)
                {
                    ClipboardLog($"WPF native {img.PixelWidth}x{img.PixelHeight} format={img.Format}");
                    // Frozen so the image can be held in caches and shared without change
                    // tracking.
                    img.Freeze();
                    return img;
                }
            }

            // 2) PNG / image/png：BitmapImage(StreamSource) 走 WIC 解码，截图最稳
            foreach (var fmt in new[] { "PNG", "image/png", "Format17" })
            {
                // Each format name is tried independently; a failure on one is logged and the next
                // is tried.
                if (!data.GetDataPresent(fmt)) continue;
                try
                {
                    byte[] bytes = null;
                    // The data may arrive as a MemoryStream or as a raw byte array; both are
                    // reduced to bytes for DecodeBytes.
                    if (data.GetData(fmt) is System.IO.MemoryStream ms) bytes = ms.ToArray();
                    else if (data.GetData(fmt) is byte[] b) bytes = b;

                    if (bytes != null && bytes.Length > 0)
                    {
                        ClipboardLog($"decode {fmt} len={bytes.Length}");
                        var bsp = DecodeBytes(bytes);
                        if (bsp != null) return bsp;
                    }
                }
                catch (Exception ex) { ClipboardLog(fmt + " err=" + ex.Message); }
            }

            // 3) System.Drawing.Bitmap 格式
            if (data.GetDataPresent(typeof(System.Drawing.Bitmap)))
            {
                try
                {
                    // The using disposes the GDI+ bitmap after conversion, since the result is an
                    // independent frozen copy.
                    using var bmp = data.GetData(typeof(System.Drawing.Bitmap)) as System.Drawing.Bitmap;
                    if (bmp != null)
                    {
                        ClipboardLog($"System.Drawing.Bitmap {bmp.Width}x{bmp.Height}");
                        var bsp = BitmapToBitmapSource(bmp);
                        if (bsp != null && bsp.PixelWidth > 0 && bsp.PixelHeight > 0) return bsp;
                    }
                }
                catch (Exception ex) { ClipboardLog("bitmap err=" + ex.Message); }
            }

            // 4) FileDrop（复制文件）
            if (data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                try
                {
                    var files = data.GetData(System.Windows.DataFormats.FileDrop) as string[];
                    // Only the first copied file is tried; LoadFromFile returns null if it is not
                    // a readable image.
                    if (files != null && files.Length > 0) return LoadFromFile(files[0]);
                }
                catch (Exception ex) { ClientDiagnostics.Swallow(ex); }
            }
        }
        catch (Exception ex) { ClipboardLog("GetClipboardImage outer err=" + ex.Message); }

        // Reached when every source failed or threw.
        ClipboardLog("no image found");
        return null;
    }

    private static BitmapImage DecodeBytes(byte[] bytes)
    {
        try
        {
            // The using disposes the stream on return, which is possible because OnLoad copies the
            // pixels during EndInit.
            using var ms = new System.IO.MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            // A zero-sized decode counts as failure, just like an exception.
            if (bi.PixelWidth > 0 && bi.PixelHeight > 0) return bi;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
        return null;
    }

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    private static BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap bmp)
    {
        // GetHbitmap creates a GDI handle that is not garbage-collected; the finally block deletes
        // it on success and on failure.
        IntPtr hBitmap = bmp.GetHbitmap();
        try
        {
            var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            bs.Freeze();
            return bs;
        }
        catch (Exception ex)
        {
            ClipboardLog("BitmapToBitmapSource err=" + ex.Message);
            return null;
        }
        finally
        {
            DeleteObject(hBitmap);
        }
    }

    private static byte[] EncodePng(BitmapSource src)
    {
        try
        {
            // 不是 BGRA32 就转换一次，避免默认 Indexed/比特每像素 的 PNG 编码，并保留透明通道
            BitmapSource conv = src.Format == System.Windows.Media.PixelFormats.Bgra32
                ? src : new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Only a bitmap newly made by conversion is frozen here; the source passed in is left
            // as it is.
            if (!ReferenceEquals(conv, src)) conv.Freeze();

            // Encodes a single PNG frame into memory and returns its bytes, or null on any error.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(conv));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            ClipboardLog($"EncodePng ok {src.PixelWidth}x{src.PixelHeight} format={src.Format} -> {ms.Length} bytes");
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            ClipboardLog("EncodePng err=" + ex.Message);
            return null;
        }
    }

    private static string BitmapToBase64(BitmapSource src)
    {
        try
        {
            // Returns an empty string instead of null when encoding fails.
            var png = EncodePng(src);
            if (png == null) return "";
            var s = Convert.ToBase64String(png);
            ClipboardLog($"base64 len={s.Length} first80={s[..Math.Min(80, s.Length)]} raw={png.Length}");
            return s;
        }
        catch (Exception ex)
        {
            ClipboardLog("BitmapToBase64 err=" + ex.Message);
            return "";
        }
    }

    private static BitmapImage LoadImageFromBase64(string b64)
    {
        // Blank content means there is no image, so null is returned without logging.
        if (string.IsNullOrWhiteSpace(b64)) return null;
        try
        {
            // Bad base64 throws here; the catch logs it and returns null, and the caller then
            // shows a placeholder.
            var bytes = Convert.FromBase64String(b64);
            ClipboardLog($"LoadImageFromBase64 bytes={bytes.Length} first16={BitConverter.ToString(bytes.Take(16).ToArray())}");
                var bmp = DecodeBytes(bytes);
                if (bmp == null) ClipboardLog("LoadImageFromBase64 DecodeBytes returned null");
                else ClipboardLog($"LoadImageFromBase64 ok {bmp.PixelWidth}x{bmp.PixelHeight}");
                return bmp;
        }
        catch (Exception ex)
        {
            ClipboardLog("LoadImageFromBase64 err=" + ex.Message);
            return null;
        }
    }

    // ---------- 颜色选择（标准调色板 + 自定义颜色，所有PC客户端统一） ----------
    private void ColorPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border border) return;
        // The clicked preview's Tag names the colour target, defaulting to the pen colour.
        var target = (border.Tag as string) ?? "brush";
        OpenColorPicker(border, target);
        e.Handled = true;
    }

    private void OpenColorPicker(FrameworkElement placementTarget, string target)
    {
        // The target is remembered so the swatch, OK and Enter handlers know which colour to
        // change.
        _activeColorTarget = target;

        // 根据当前目标设置当前颜色、标题和预览
        var currentColor = target switch
        {
            "brush" => _penColor,
            "fill" => _fillColor,
            "stroke" => _strokeColor,
            "bg" => _bgColor,
            _ => Colors.Black,
        };
        // The popup opens on the target's current colour.
        _pickerCurrentColor = currentColor;
        PickerPreview.Background = new SolidColorBrush(currentColor);
        PickerHexBox.Text = ToHex(currentColor);
        ColorPickerTitle.Text = target switch
        {
            "brush" => "画笔颜色",
            "fill" => "填充颜色",
            "stroke" => "描边颜色",
            "bg" => "画布背景色",
            _ => "选择颜色",
        };

        ColorPickerPopup.PlacementTarget = placementTarget;
        ColorPickerPopup.IsOpen = true;
        // Focusing the hex box with its text selected lets a new value be typed over the old one
        // at once.
        PickerHexBox.Focus();
        PickerHexBox.SelectAll();
    }

    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not Color c) return;
        _pickerCurrentColor = c;
        PickerPreview.Background = new SolidColorBrush(c);
        PickerHexBox.Text = ToHex(c);
        // 点击标准调色板颜色后直接应用并关闭
        ApplyColor(_activeColorTarget, c);
        // A swatch click applies the colour and closes the popup in a single step.
        ColorPickerPopup.IsOpen = false;
    }

    private void PickerOk_Click(object sender, RoutedEventArgs e)
    {
        // Invalid hex text closes the popup without changing anything.
        if (TryParseColor(PickerHexBox.Text, out var c))
        {
            _pickerCurrentColor = c;
            ApplyColor(_activeColorTarget, c);
        }
        ColorPickerPopup.IsOpen = false;
    }

    private void PickerHexBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // 失焦时也解析并更新预览色块
        if (TryParseColor(PickerHexBox.Text, out var c))
        {
            _pickerCurrentColor = c;
            PickerPreview.Background = new SolidColorBrush(c);
        }
        else
        {
            // Invalid text is replaced by the last valid colour instead of being kept.
            PickerHexBox.Text = ToHex(_pickerCurrentColor);
        }
    }

    private void PickerHexBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter applies the typed colour; other keys edit the box normally.
        if (e.Key != Key.Enter) return;
        if (TryParseColor(PickerHexBox.Text, out var c))
        {
            _pickerCurrentColor = c;
            ApplyColor(_activeColorTarget, c);
        }
        ColorPickerPopup.IsOpen = false;
        e.Handled = true;
    }

    private void ColorBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox tb) return;
        var target = (tb.Tag as string) ?? "brush";
        // A valid entry is applied; an invalid one is reset to the current colour for that target.
        if (TryParseColor(tb.Text, out var c))
            ApplyColor(target, c);
        else
            tb.Text = target switch
            {
                "brush" => ToHex(_penColor),
                "fill" => ToHex(_fillColor),
                "stroke" => ToHex(_strokeColor),
                "bg" => ToHex(_bgColor),
                _ => tb.Text,
            };
    }

    private void ColorBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not System.Windows.Controls.TextBox tb) return;
        var target = (tb.Tag as string) ?? "brush";
        if (TryParseColor(tb.Text, out var c))
            ApplyColor(target, c);
        // After Enter the box is rewritten from the stored colour, normalising input: "red" or
        // "#F00" both become "#FFFF0000".
        tb.Text = target switch
        {
            "brush" => ToHex(_penColor),
            "fill" => ToHex(_fillColor),
            "stroke" => ToHex(_strokeColor),
            "bg" => ToHex(_bgColor),
            _ => tb.Text,
        };
        e.Handled = true;
    }

    private void ApplyColor(string target, Color c)
    {
        // Each target updates its stored colour and controls, then changes the selection only
        // where that target applies to it.
        switch (target)
        {
            case "brush":
                // Picking the same pen colour again is a no-op, with no undo entry and no
                // broadcast.
                if (c == _penColor) return;
                _penColor = c;
                BrushColorPreview.Background = new SolidColorBrush(c);
                BrushColorBox.Text = ToHex(c);
                ApplyPenDefaults();
                if (_selElement != null)
                {
                    PushUndo();
                    // On a selected shape the pen colour sets the outline; on text or images it
                    // sets Color.
                    if (IsShapeType(_selElement.Type))
                        _selElement.StrokeColor = ToHex(c);
                    else
                    {
                        _selElement.Color = ToHex(c);
                        // text 类型：同步更新 HasStroke 防止样式残留
                        if (_selElement.Type == "text")
                            _selElement.HasStroke = false;
                    }
                    UpdateElementVisual(_selElement);
                    BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
                }
                break;
            case "fill":
                // The fill default changes even without a selection; a selected shape also gets
                // the colour.
                _fillColor = c;
                FillColorPreview.Background = new SolidColorBrush(c);
                FillColorBox.Text = ToHex(c);
                if (_selElement != null && IsShapeType(_selElement.Type))
                {
                    PushUndo();
                    _selElement.FillColor = ToHex(c);
                    // 只要用户选了填充色，就自动启用填充并同步复选框和 _hasFill
                    if (!_selElement.HasFill)
                    {
                        // Choosing a fill colour for a shape without fill turns fill on for it and
                        // for new shapes.
                        _selElement.HasFill = true;
                        _hasFill = true;
                        if (HasFillCheck != null)
                        {
                            HasFillCheck.IsChecked = true;
                            FillColorRow.IsEnabled = true;
                            FillColorRow.Opacity = 1;
                        }
                    }
                    UpdateElementVisual(_selElement);
                    BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
                }
                break;
            case "stroke":
                _strokeColor = c;
                StrokeColorPreview.Background = new SolidColorBrush(c);
                StrokeColorBox.Text = ToHex(c);
                if (_selElement != null && IsShapeType(_selElement.Type))
                {
                    PushUndo();
                    _selElement.StrokeColor = ToHex(c);
                    UpdateElementVisual(_selElement);
                    BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
                }
                break;
            case "bg":
                if (c != _bgColor)
                {
                    // A background change gets its own undo entry and a "bgcolor" broadcast
                    // carrying the hex value; picking the current colour again does nothing.
                    PushUndo();
                    _bgColor = c;
                    CanvasGrid.Background = new SolidColorBrush(_bgColor);
                    BgColorPreview.Background = new SolidColorBrush(_bgColor);
                    BgColorBox.Text = ToHex(_bgColor);
                    BroadcastAction("bgcolor", ToHex(_bgColor), 0, 0);
                }
                break;
        }
    }

    /// <summary>
    /// The seven shape types that have fill and stroke; "text" and "image" are the others.
    /// </summary>
    private bool IsShapeType(string type)
    {
        switch (type)
        {
            case "rectangle":
            case "roundedRect":
            case "ellipse":
            case "triangle":
            case "star":
            case "line":
            case "arrow":
                return true;
            default:
                return false;
        }
    }

    private void ApplyBrushColor()
    {
        // These helpers reapply the box's colour, or the current colour when the text is invalid.
        ApplyColor("brush", TryParseColor(BrushColorBox.Text, out var c) ? c : _penColor);
    }

    private void ApplyFillColor()
    {
        ApplyColor("fill", TryParseColor(FillColorBox.Text, out var c) ? c : _fillColor);
    }

    private void ApplyBgColor()
    {
        ApplyColor("bg", TryParseColor(BgColorBox.Text, out var c) ? c : _bgColor);
    }

    private void ApplyStrokeColor()
    {
        ApplyColor("stroke", TryParseColor(StrokeColorBox.Text, out var c) ? c : _strokeColor);
    }

    private void HasFillCheck_Click(object sender, RoutedEventArgs e)
    {
        // The check box sets both the default for new shapes and the fill of any selected element.
        _hasFill = HasFillCheck.IsChecked == true;
        FillColorRow.IsEnabled = _hasFill;
        FillColorRow.Opacity = _hasFill ? 1 : 0.5;
        if (_selElement != null)
        {
            PushUndo();
            _selElement.HasFill = _hasFill;
            UpdateElementVisual(_selElement);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
        }
    }

    private void ThickSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null checks are there because the slider can fire during InitializeComponent, before
        // the other named parts exist.
        _penSize = Math.Round(e.NewValue);
        if (ThickValue != null) ThickValue.Text = _penSize.ToString("F0");
        if (CanvasWB == null) return;

        if (_tool == "eraser")
        {
            // With the eraser active, the eraser tip is twice the thickness: a slider value of 6
            // gives a 12-unit eraser.
            _eraserSize = _penSize * 2;
            ApplyEraserDefaults();
        }
        else
        {
            ApplyPenDefaults();
        }

        // Any selected element other than text takes the new stroke thickness.
        if (_selElement != null && _selElement.Type != "text")
        {
            PushUndo();
            _selElement.StrokeThickness = _penSize;
            UpdateElementVisual(_selElement);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
        }
    }

    private void FontSizeSlider2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Font size is rounded to a whole number and becomes the default for new text.
        _fontSize = Math.Round(e.NewValue);
        if (FontSizeValue2 != null) FontSizeValue2.Text = _fontSize.ToString("F0");
        if (_selElement != null && _selElement.Type == "text")
        {
            PushUndo();
            _selElement.FontSize = _fontSize;
            // Re-measuring at the current width gives the new height, so the Viewbox does not
            // squeeze the larger text.
            MeasureTextSize(_selElement, _selElement.Content);
            UpdateElementVisual(_selElement);
            ShowTransform(_selElement);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
        }
    }

    private void BoldCheck_Click(object sender, RoutedEventArgs e)
    {
        _bold = BoldCheck.IsChecked == true;
        if (_selElement != null && _selElement.Type == "text")
        {
            PushUndo();
            _selElement.Bold = _bold;
            MeasureTextSize(_selElement, _selElement.Content);
            UpdateElementVisual(_selElement);
            ShowTransform(_selElement);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
        }
    }

    private void AlignCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The combo index maps 1 to centre, 2 to right and anything else to left.
        var align = AlignCombo.SelectedIndex switch
        {
            1 => "center",
            2 => "right",
            _ => "left",
        };
        _align = align;
        if (_selElement != null && _selElement.Type == "text")
        {
            PushUndo();
            _selElement.Align = align;
            UpdateElementVisual(_selElement);
            BroadcastAction("element_update", System.Text.Json.JsonSerializer.Serialize(_selElement), _selElement.X, _selElement.Y);
        }
    }

    // ---------- 图层、清空 ----------
    private void LayerUp_Click(object sender, RoutedEventArgs e)
    {
        if (_selElement == null) return;
        // Position in _elements is the element's layer: index 0 is the bottom.
        var idx = _elements.IndexOf(_selElement);
        // The topmost element (last index) cannot move up.
        if (idx < 0 || idx >= _elements.Count - 1) return;
        PushUndo();
        _elements.RemoveAt(idx);
        _elements.Insert(idx + 1, _selElement);
        // The visual moves one step in ElementLayer.Children too, so what is drawn follows the
        // list order.
        var fe = _elementUIs[_selElement.Id];
        ElementLayer.Children.Remove(fe);
        // The visual goes just above the element it now sits over, matching the list order.
        ElementLayer.Children.Insert(idx + 1, fe);
        // There is no action for reordering, so the whole board goes out as a snapshot.
        BroadcastAction("snapshot", BuildSnapshotJson(), 0, 0);
    }

    private void LayerDown_Click(object sender, RoutedEventArgs e)
    {
        if (_selElement == null) return;
        var idx = _elements.IndexOf(_selElement);
        // The bottom element (index 0) cannot move down.
        if (idx <= 0) return;
        PushUndo();
        _elements.RemoveAt(idx);
        _elements.Insert(idx - 1, _selElement);
        var fe = _elementUIs[_selElement.Id];
        ElementLayer.Children.Remove(fe);
        ElementLayer.Children.Insert(idx - 1, fe);
        BroadcastAction("snapshot", BuildSnapshotJson(), 0, 0);
    }

    private void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        if (_selElement != null) RemoveElement(_selElement, broadcast: true);
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation dialog uses the owning window when there is one.
        var owner = System.Windows.Window.GetWindow(this);
        var r = owner == null
            ? AppMessageBox.Show("确定清空画布所有内容吗？", "清空画布", MessageBoxButton.YesNo, MessageBoxImage.Question)
            : AppMessageBox.Show(owner, "确定清空画布所有内容吗？", "清空画布", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        // The undo entry is taken before clearing, so the whole board, ink included, can be
        // restored.
        PushUndo();
        _elements.Clear();
        _elementUIs.Clear();
        _imageCache.Clear();
        ElementLayer.Children.Clear();
        CanvasWB.Strokes.Clear();
        Deselect();
        BroadcastAction("clear", "", 0, 0);
    }

    // ---------- 撤销/重做 ----------
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        Redo();
    }

    private void PushUndo(string? strokes = null)
    {
        // Each entry is a full board snapshot. An ink-only change passes in the earlier ink so the
        // snapshot shows the state before that change.
        _undoStack.Push(BuildSnapshotJson(strokes));
        // Stack enumeration starts at the newest item, so Take(60) keeps the newest 60. Pushing
        // them back oldest first restores their order, so the oldest entry is the one dropped.
        if (_undoStack.Count > 60)
        {
            // 只保留最近 60 步
            var keep = _undoStack.Take(60).ToList();
            _undoStack.Clear();
            for (int i = keep.Count - 1; i >= 0; i--)
                _undoStack.Push(keep[i]);
        }
        // Any new action makes the redo history invalid.
        _redoStack.Clear();
    }

    private void PushInkUndo()
    {
        // The undo entry keeps the ink as it was before the change that just happened.
        var current = StrokesToBase64();
        // The snapshot holds the current elements together with the previous ink; the new ink then
        // becomes the baseline for the next change.
        PushUndo(_inkBefore);
        _inkBefore = current;
    }

    private void Undo()
    {
        if (_undoStack.Count == 0) return;
        // The current state goes onto the redo stack before the older state is applied, so Redo
        // can return to it.
        _redoStack.Push(BuildSnapshotJson());
        var json = _undoStack.Pop();
        // The flag stops the ink and element events raised while the snapshot is rebuilt from
        // pushing undo entries or broadcasting.
        _applyingRemote = true;
        try
        {
            ApplySnapshotJson(json);
        }
        finally
        {
            _applyingRemote = false;
        }
        // The restored state is broadcast after the flag is cleared, because BroadcastAction drops
        // everything while it is set.
        BroadcastAction("snapshot", json, 0, 0);
    }

    private void Redo()
    {
        if (_redoStack.Count == 0) return;
        // Mirror image of Undo: the current state goes onto the undo stack and the redo state is
        // applied and broadcast.
        _undoStack.Push(BuildSnapshotJson());
        var json = _redoStack.Pop();
        _applyingRemote = true;
        try
        {
            ApplySnapshotJson(json);
        }
        finally
        {
            _applyingRemote = false;
        }
        BroadcastAction("snapshot", json, 0, 0);
    }

    private string BuildSnapshotJson(string? strokes = null)
    {
        // A snapshot holds a copy of the element list, the base64 ink and the background colour as
        // hex.
        return System.Text.Json.JsonSerializer.Serialize(new WbSnapshot
        {
            elements = _elements.ToList(),
            strokes = strokes ?? StrokesToBase64(),
            bg = ToHex(_bgColor),
        });
    }

    private void ApplySnapshotJson(string json)
    {
        try
        {
            // Invalid JSON is swallowed by the catch, leaving the board as it was.
            var snap = System.Text.Json.JsonSerializer.Deserialize<WbSnapshot>(json);
            if (snap == null) return;
            // The list, the visual map and the layer are rebuilt from scratch; the image cache is
            // kept.
            _elements.Clear();
            _elementUIs.Clear();
            ElementLayer.Children.Clear();
            // Every caller here has set _applyingRemote, so the ink events raised by loading only
            // reset _inkBefore.
            LoadStrokes(snap.strokes ?? "");
            // A missing or unreadable background colour falls back to white.
            _bgColor = TryParseColor(snap.bg ?? "", out var s) ? s : Colors.White;
            CanvasGrid.Background = new SolidColorBrush(_bgColor);
            BgColorPreview.Background = new SolidColorBrush(_bgColor);
            BgColorBox.Text = ToHex(_bgColor);
            // Elements are added in snapshot order, so the stacking order survives.
            foreach (var el in snap.elements ?? new List<WhiteboardElement>())
            {
                _elements.Add(el);
                var fe = CreateElementUI(el);
                _elementUIs[el.Id] = fe;
                ElementLayer.Children.Add(fe);
            }
            // The old selection object is not in the rebuilt list, so the selection is cleared.
            Deselect();
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG 图片|*.png",
            FileName = $"白板-{DateTime.Now:yyyyMMdd-HHmmss}.png",
        };
        if (dlg.ShowDialog() != true) return;
        // CanvasGrid is rendered into a fixed 1600×1000 bitmap at 96 DPI, so the export size does
        // not depend on the window size.
        var rt = new RenderTargetBitmap((int)CanvasW, (int)CanvasH, 96, 96, PixelFormats.Pbgra32);
        rt.Render(CanvasGrid);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rt));
        using var fs = System.IO.File.Create(dlg.FileName);
        enc.Save(fs);
        var win = System.Windows.Window.GetWindow(this);
        if (win == null)
            AppMessageBox.Show("白板已保存：" + dlg.FileName, "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            AppMessageBox.Show(win, "白板已保存：" + dlg.FileName, "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Raised by the exit button so the hosting view can close the editor.
    /// </summary>
    public event Action ExitRequested;

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // The selection is cleared before exit so no frame is left behind.
        Deselect();
        ExitRequested?.Invoke();
    }

    private void WhiteboardEditor_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+Z 撤销，Ctrl+Y 重做，Delete 删除选中
        if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
        { Undo(); e.Handled = true; return; }
        // The modifier check needs Ctrl alone, so Ctrl+Shift+Z does not count as undo.
        if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y)
        { Redo(); e.Handled = true; return; }
        // Delete removes the selection only while something is selected; otherwise the key is left
        // for other handlers.
        if (e.Key == Key.Delete && _selElement != null)
        { RemoveElement(_selElement, broadcast: true); e.Handled = true; return; }
    }

    // ---------- 广播 ----------
    public event Action<string, string, double, double> Broadcast;

    private void BroadcastAction(string action, string payload, double x, double y)
    {
        // Nothing is sent while a remote change, undo or redo is being applied, so received
        // actions are never echoed back.
        if (_applyingRemote) return;
        Broadcast?.Invoke(action, payload, x, y);
    }

    // ---------- 接收远端操作 ----------
    public void ApplyRemoteAction(string action, string payload, double x, double y)
    {
        // Every change below runs with the flag set, so none of it pushes undo entries or
        // broadcasts.
        _applyingRemote = true;
        try
        {
            switch (action)
            {
                case "element_add":
                    // A received element is added without an undo entry and without being
                    // selected.
                    var added = System.Text.Json.JsonSerializer.Deserialize<WhiteboardElement>(payload);
                    if (added == null) return;
                    _elements.Add(added);
                    var addedUi = CreateElementUI(added);
                    _elementUIs[added.Id] = addedUi;
                    ElementLayer.Children.Add(addedUi);
                    break;
                case "element_update":
                    var updated = System.Text.Json.JsonSerializer.Deserialize<WhiteboardElement>(payload);
                    if (updated == null) return;
                    // An update for an unknown id is treated as an add.
                    var exist = _elements.FirstOrDefault(e => e.Id == updated.Id);
                    if (exist == null)
                    {
                        _elements.Add(updated);
                        var updatedUi = CreateElementUI(updated);
                        _elementUIs[updated.Id] = updatedUi;
                        ElementLayer.Children.Add(updatedUi);
                    }
                    else
                    {
                        var idx = _elements.IndexOf(exist);
                        _elements[idx] = updated;
                        // The received object replaces the old one in the list, and the visual's
                        // Tag is repointed so later clicks select the new object.
                        if (_elementUIs.TryGetValue(updated.Id, out var existingUi)) existingUi.Tag = updated;
                        UpdateElementVisual(updated);
                        if (_selElement != null && _selElement.Id == updated.Id)
                        {
                            // If the updated element was selected, the selection moves to the new
                            // object and its frame is rebuilt.
                            _selElement = updated;
                            ShowTransform(updated);
                        }
                    }
                    break;
                case "element_remove":
                    // The payload of a removal is just the element id.
                    var removed = _elements.FirstOrDefault(e => e.Id == payload);
                    if (removed == null) return;
                    _elements.Remove(removed);
                    if (_elementUIs.TryGetValue(removed.Id, out var removedUi))
                    {
                        ElementLayer.Children.Remove(removedUi);
                        _elementUIs.Remove(removed.Id);
                    }
                    if (_selElement != null && _selElement.Id == removed.Id) Deselect();
                    break;
                case "stroke_snapshot":
                    // The received ink replaces all local ink.
                    LoadStrokes(payload);
                    break;
                case "bgcolor":
                    if (TryParseColor(payload, out var c))
                    {
                        // An unparseable colour leaves the background unchanged.
                        _bgColor = c;
                        CanvasGrid.Background = new SolidColorBrush(c);
                        BgColorPreview.Background = new SolidColorBrush(c);
                        BgColorBox.Text = ToHex(c);
                    }
                    break;
                case "clear":
                    // A remote clear empties everything locally but, unlike ClearAll_Click, pushes
                    // no undo entry.
                    _elements.Clear();
                    _elementUIs.Clear();
                    _imageCache.Clear();
                    ElementLayer.Children.Clear();
                    CanvasWB.Strokes.Clear();
                    Deselect();
                    break;
                case "snapshot":
                    ApplySnapshotJson(payload);
                    break;
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
        finally
        {
            // The flag is reset even when a case returns early or throws.
            _applyingRemote = false;
        }
    }

    public void RequestBroadcastSnapshot()
    {
        // Sends the full current board as one snapshot action.
        BroadcastAction("snapshot", BuildSnapshotJson(), 0, 0);
    }

    // ---------- 工具 ----------
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Always eight hex digits in ARGB order: Colors.Black gives "#FF000000".
    /// </summary>
    private static string ToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    private static bool TryParseColor(string text, out Color c)
    {
        // On failure the result is Transparent and the return value false.
        c = Colors.Transparent;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // ColorConverter accepts named colours and #RGB, #ARGB, #RRGGBB or #AARRGGBB forms,
            // after surrounding spaces are trimmed.
            if (ColorConverter.ConvertFromString(text.Trim()) is Color r)
            {
                c = r;
                return true;
            }
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
        return false;
    }

    private static Color ParseColor(string hex)
    {
        try
        {
            if (ColorConverter.ConvertFromString(hex) is Color c)
                return c;
        }
        catch (Exception ex)
        {
            ClientDiagnostics.Swallow(ex);
        }
        // Any value that cannot be parsed, including null, becomes black.
        return Colors.Black;
    }

    private static bool TryParseDouble(string text, out double val)
    {
        // Parsing uses the current culture, and null text simply fails.
        return double.TryParse(text?.Trim(), out val);
    }
}
