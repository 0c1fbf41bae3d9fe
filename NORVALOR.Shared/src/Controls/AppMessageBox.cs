/*
 * Shows modal, borderless WPF message dialogs that stand in for MessageBox.Show and return a
 * MessageBoxResult in the same way. Every public Show overload funnels into ShowCore, which picks
 * an owner window and builds a private MessageDialogWindow. That window builds its whole visual
 * tree in code: a header with an icon badge and title, the wrapped message, and a right-aligned
 * row of buttons. Clicking a button or pressing Escape stores a result and closes the window.
 * ShowResult blocks in ShowDialog and then hands that stored result back to the caller.
 */
namespace NORVALOR.Shared.Controls;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

/// <summary>
/// 统一高端弹窗。
/// 不依赖程序集内嵌图标或主窗口构造。
/// </summary>
public static class AppMessageBox
{
    /// <summary>
    /// Overloads without an owner pass null, so ShowCore falls back to the application's main
    /// window if it is visible; the forms without a caption supply the same title the dialog also
    /// uses for a blank caption.
    /// </summary>
    public static MessageBoxResult Show(string messageBoxText)
        => ShowCore(null, messageBoxText, "提示", MessageBoxButton.OK,
            MessageBoxImage.None, MessageBoxResult.OK);

    public static MessageBoxResult Show(string messageBoxText, string caption)
        => ShowCore(null, messageBoxText, caption, MessageBoxButton.OK,
            MessageBoxImage.None, MessageBoxResult.OK);

    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button)
        => ShowCore(null, messageBoxText, caption, button, MessageBoxImage.None,
            GetDefaultResult(button));

    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => ShowCore(null, messageBoxText, caption, button, icon,
            GetDefaultResult(button));

    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        => ShowCore(null, messageBoxText, caption, button, icon, defaultResult);

    public static MessageBoxResult Show(string messageBoxText, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult,
        MessageBoxOptions options)
        => ShowCore(null, messageBoxText, caption, button, icon, defaultResult);

    public static MessageBoxResult Show(Window owner, string messageBoxText)
        => ShowCore(owner, messageBoxText, "提示", MessageBoxButton.OK,
            MessageBoxImage.None, MessageBoxResult.OK);

    public static MessageBoxResult Show(Window owner, string messageBoxText,
        string caption)
        => ShowCore(owner, messageBoxText, caption, MessageBoxButton.OK,
            MessageBoxImage.None, MessageBoxResult.OK);

    public static MessageBoxResult Show(Window owner, string messageBoxText,
        string caption, MessageBoxButton button)
        => ShowCore(owner, messageBoxText, caption, button, MessageBoxImage.None,
            GetDefaultResult(button));

    public static MessageBoxResult Show(Window owner, string messageBoxText,
        string caption, MessageBoxButton button, MessageBoxImage icon)
        => ShowCore(owner, messageBoxText, caption, button, icon,
            GetDefaultResult(button));

    public static MessageBoxResult Show(Window owner, string messageBoxText,
        string caption, MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult)
        => ShowCore(owner, messageBoxText, caption, button, icon, defaultResult);

    public static MessageBoxResult Show(Window owner, string messageBoxText,
        string caption, MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult, MessageBoxOptions options)
        => ShowCore(owner, messageBoxText, caption, button, icon, defaultResult);

    /// <summary>
    /// Picks the affirmative button as the default, which BuildButtons always places last; for
    /// example, YesNoCancel maps to Yes, so Enter answers Yes unless the caller passed another
    /// default.
    /// </summary>
    private static MessageBoxResult GetDefaultResult(MessageBoxButton button) => button switch
    {
        MessageBoxButton.OK        => MessageBoxResult.OK,
        MessageBoxButton.OKCancel  => MessageBoxResult.OK,
        MessageBoxButton.YesNo     => MessageBoxResult.Yes,
        MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
        _                          => MessageBoxResult.OK,
    };

    /// <summary>
    /// The owner is chosen in order: the given window if it is visible, otherwise the visible main
    /// window, otherwise none. Only a visible window is used, so a hidden or not-yet-shown window
    /// is never made the owner.
    /// </summary>
    private static MessageBoxResult ShowCore(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        var window = new MessageDialogWindow(text, caption, button, icon, defaultResult);
        if (owner is { IsVisible: true })
            window.Owner = owner;
        else if (Application.Current?.MainWindow is { IsVisible: true } mainWindow)
            window.Owner = mainWindow;
        return window.ShowResult();
    }

    /// <summary>
    /// A chromeless, transparent window that sizes to its content, draws a shadowed card, and
    /// records which button closed it.
    /// </summary>
    private sealed class MessageDialogWindow : Window
    {
        /// <summary>
        /// Frozen, static brushes are shared by every dialog instance and never change after
        /// creation.
        /// </summary>
        private static readonly Brush AccentBrush = FromHex("#5B4DF7");
        private static readonly Brush AccentHoverBrush = FromHex("#483DD4");
        private static readonly Brush AccentLightBrush = FromHex("#EDEEFE");
        private static readonly Brush AccentLightHoverBrush = FromHex("#D8DAFB");
        private static readonly Brush CardBrush = FromHex("#FFFFFF");
        private static readonly Brush CardBorderBrush = FromHex("#E6E8F0");
        private static readonly Brush TextBrush = FromHex("#1F2136");
        private static readonly Brush TextSecondaryBrush = FromHex("#6B7094");
        private static readonly Brush WarningBrush = FromHex("#F59E0B");
        private static readonly Brush DangerBrush = FromHex("#EF4444");

        private readonly string _message;
        private readonly MessageBoxButton _button;
        /// <summary>
        /// Stays None unless a button click or Escape sets it, so closing the window any other way
        /// makes ShowResult return None.
        /// </summary>
        private MessageBoxResult _result;

        public MessageDialogWindow(string text, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            _message = text;
            _button = button;
            _result = MessageBoxResult.None;

            Title = caption;
            // WPF requires WindowStyle.None whenever AllowsTransparency is true, and the
            // transparent background lets the card's rounded corners and shadow show over whatever
            // lies behind.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The width follows the content but is clamped to 320–460; a long message therefore
            // stops widening the window at 460 and wraps instead.
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 320;
            MaxWidth = 460;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, PingFang SC, Segoe UI");

            Content = BuildUi(caption, icon, defaultResult);
            PreviewKeyDown += OnPreviewKeyDown;
            // Because the window has no title bar, dragging anywhere on it moves the window.
            // Presses that land inside a Button are skipped so that its Click still fires instead
            // of being swallowed by DragMove.
            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is actually down, so other states return
                // early.
                if (e.ButtonState != MouseButtonState.Pressed) return;
                if (e.OriginalSource is DependencyObject dep && IsPartOf(dep, typeof(Button)))
                    return;
                DragMove();
            };
        }

        /// <summary>
        /// ShowDialog blocks until a handler calls Close, and only then is _result read.
        /// </summary>
        public MessageBoxResult ShowResult()
        {
            ShowDialog();
            return _result;
        }

        private UIElement BuildUi(string caption, MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            Brush iconBrush = AccentBrush;
            string iconText = "i";
            // Because Hand and Stop share Error's value and Exclamation shares Warning's, those
            // aliases take the same branches; None, Information and Asterisk fall through to the
            // default "i" badge.
            switch (icon)
            {
                case MessageBoxImage.Warning:
                    iconBrush = WarningBrush;
                    iconText = "!";
                    break;
                case MessageBoxImage.Error:
                    iconBrush = DangerBrush;
                    iconText = "×";
                    break;
                case MessageBoxImage.Question:
                    iconBrush = AccentBrush;
                    iconText = "?";
                    break;
                default:
                    iconBrush = AccentBrush;
                    iconText = "i";
                    break;
            }

            // The badge background is the icon colour at alpha 30 of 255, roughly 12% opacity, so
            // it reads as a pale tint behind the full-strength glyph.
            var iconBadge = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(14),
                Background = IconBackBrush(iconBrush),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            iconBadge.Child = new TextBlock
            {
                Text = iconText,
                Foreground = iconBrush,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // A null, empty or whitespace caption falls back to the default title, and a long
            // title is cut with an ellipsis instead of widening the header.
            var titleText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(caption) ? "提示" : caption,
                Foreground = TextBrush,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0),
            };

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12),
            };
            header.Children.Add(iconBadge);
            header.Children.Add(titleText);

            var messageText = new TextBlock
            {
                Text = _message,
                Foreground = TextSecondaryBrush,
                FontSize = 13,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap,
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
            };

            Button? defaultBtn = null;
            // Each button's Click handler captures that iteration's result, sets it on the window
            // and closes the dialog.
            foreach (var (result, text, primary) in BuildButtons(_button))
            {
                var button = CreateButton(text, primary);
                button.Click += (_, _) =>
                {
                    _result = result;
                    Close();
                };
                buttons.Children.Add(button);
                if (result == defaultResult)
                    defaultBtn = button;
            }

            // When defaultResult matches no button, for example Cancel with an OK-only dialog, the
            // last button becomes the default, and that is always the primary one.
            if (defaultBtn == null)
                defaultBtn = buttons.Children.OfType<Button>().LastOrDefault();

            var layout = new Grid { Margin = new Thickness(24, 20, 24, 20) };
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(header, 0);
            Grid.SetRow(messageText, 1);
            Grid.SetRow(buttons, 2);
            layout.Children.Add(header);
            layout.Children.Add(messageText);
            layout.Children.Add(buttons);

            // The 14-unit margin leaves transparent space inside the window where the 26-radius
            // drop shadow can be drawn without being clipped.
            var card = new Border
            {
                Margin = new Thickness(14),
                Background = CardBrush,
                CornerRadius = new CornerRadius(12),
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Child = layout,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 26,
                    ShadowDepth = 0,
                    Opacity = 0.16,
                },
            };

            if (defaultBtn != null)
            {
                // IsDefault lets Enter activate this button. Focus is deferred to Loaded because
                // an element can only take focus once it is part of a shown window.
                defaultBtn.IsDefault = true;
                Loaded += (_, _) => defaultBtn.Focus();
            }

            return card;
        }

        /// <summary>
        /// Buttons are listed with secondary choices first and the single primary choice last, so
        /// the affirmative action sits at the right edge; the default-button fallback in BuildUi
        /// relies on this order.
        /// </summary>
        private static (MessageBoxResult result, string text, bool primary)[] BuildButtons(
            MessageBoxButton button) => button switch
        {
            MessageBoxButton.OK =>
            [
                (MessageBoxResult.OK, "确定", true),
            ],
            MessageBoxButton.OKCancel =>
            [
                (MessageBoxResult.Cancel, "取消", false),
                (MessageBoxResult.OK, "确定", true),
            ],
            MessageBoxButton.YesNo =>
            [
                (MessageBoxResult.No, "否", false),
                (MessageBoxResult.Yes, "是", true),
            ],
            MessageBoxButton.YesNoCancel =>
            [
                (MessageBoxResult.Cancel, "取消", false),
                (MessageBoxResult.No, "否", false),
                (MessageBoxResult.Yes, "是", true),
            ],
            _ =>
            [
                (MessageBoxResult.OK, "确定", true),
            ],
        };

        /// <summary>
        /// Primary buttons get white text on the accent colour, and the others get accent text on
        /// the light accent colour. Each button receives its own template so that its hover colour
        /// matches its kind.
        /// </summary>
        private Button CreateButton(string text, bool primary)
        {
            var button = new Button
            {
                Content = text,
                Height = 34,
                MinWidth = 76,
                Padding = new Thickness(16, 0, 16, 0),
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary ? Brushes.White : AccentBrush,
                Background = primary ? AccentBrush : AccentLightBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Template = BuildButtonTemplate(primary),
            };
            return button;
        }

        /// <summary>
        /// Replaces the standard button chrome with a rounded border whose background is
        /// template-bound to the button's Background. The trigger below can then swap that
        /// background on hover, and the original value comes back when the mouse leaves.
        /// </summary>
        private ControlTemplate BuildButtonTemplate(bool primary)
        {
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty,
                new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            border.SetValue(FrameworkElement.UseLayoutRoundingProperty, true);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(Button))
            {
                VisualTree = border,
            };

            // A template trigger setter with no target name applies to the templated button
            // itself, so the hover colour flows into the border through the template binding.
            var hover = new Setter
            {
                Property = Button.BackgroundProperty,
                Value = primary ? AccentHoverBrush : AccentLightHoverBrush,
            };
            var hoverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true,
            };
            hoverTrigger.Setters.Add(hover);

            // Disabled buttons are shown at half opacity rather than with a separate colour.
            var disabled = new Setter
            {
                Property = UIElement.OpacityProperty,
                Value = 0.5,
            };
            var disabledTrigger = new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
            };
            disabledTrigger.Setters.Add(disabled);

            template.Triggers.Add(hoverTrigger);
            template.Triggers.Add(disabledTrigger);
            return template;
        }

        /// <summary>
        /// Escape yields OK for an OK-only dialog and Cancel for every other button set, including
        /// YesNo, which has no Cancel button. Marking the key handled stops it from reaching other
        /// handlers.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            _result = _button == MessageBoxButton.OK
                ? MessageBoxResult.OK
                : MessageBoxResult.Cancel;
            Close();
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual parents from the clicked element and reports whether any of them is
        /// an instance of the given type, including subclasses.
        /// </summary>
        private static bool IsPartOf(DependencyObject d, Type type)
        {
            while (d != null)
            {
                if (type.IsInstanceOfType(d)) return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// The cast assumes a SolidColorBrush, which holds for every brush built by FromHex.
        /// </summary>
        private static Brush IconBackBrush(Brush brush)
        {
            var color = ((SolidColorBrush)brush).Color;
            return new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));
        }

        /// <summary>
        /// Freezing makes the brush read-only, which is what allows one instance to be shared from
        /// static fields.
        /// </summary>
        private static Brush FromHex(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
