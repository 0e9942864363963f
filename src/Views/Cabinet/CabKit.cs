/*
 * Builds the dark, red-accented cabinet UI in code: every factory returns a new Avalonia control
 * tree styled from the shared brush palette, and screens hand back a ScreenRef whose Body and
 * SetBusy let callers fill content and toggle a busy bar. Dialogs all go through DialogShell,
 * which wraps a title, a body control and a button row built by a callback that receives the
 * window so its buttons can close it. Confirm and text prompts complete a TaskCompletionSource
 * from either a button or the window closing, and the first outcome wins. Toasts, clipboard copy
 * and https link opening swallow their own failures.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TelriRel.Views.Cabinet;

/// <summary>
/// Shared UI kit for the cabinet screens: screens, cards, action rows,
/// nodes, dialogs and toast in dark navy + red.
/// </summary>
internal static class CabKit
{
    // Palette.
    public static readonly IBrush RedBright = B(0xFFFF2E3F);
    public static readonly IBrush RedDeep = B(0xFF8F0E1A);
    public static readonly IBrush RedDark = B(0xFF5C1016);
    private static readonly IBrush RedBright28 = B(0x47FF2E3F);
    private static readonly IBrush RedBright45 = B(0x73FF2E3F);
    private static readonly IBrush RedBright50 = B(0x80FF2E3F);
    private static readonly IBrush RedDeep50 = B(0x808F0E1A);
    public static readonly IBrush RedSoft = B(0xFFFF6B78);
    public static readonly IBrush Panel = B(0xFF12161E);
    public static readonly IBrush Night = B(0xFF0A0C11);
    public static readonly IBrush Snow = B(0xFFF2F5FA);
    private static readonly IBrush Snow72 = B(0xB8F2F5FA);
    private static readonly IBrush Snow65 = B(0xA6F2F5FA);
    private static readonly IBrush Snow60 = B(0x99F2F5FA);
    private static readonly IBrush BadgeText = B(0xFFFFD0D7);
    private static readonly IBrush IconTint = B(0xFFFFC4CE);
    public static readonly IBrush NeonGreen = B(0xFF00E676);
    private static readonly IBrush Danger = B(0xFFC00E1E);
    public static readonly IBrush White = Brushes.White;
    public static readonly IBrush Transparent = Brushes.Transparent;
    private static readonly IBrush ToastGreen = B(0xD9388E3C);
    private static readonly IBrush Amber = B(0xFFFBBF24);
    private static readonly IBrush DatePink = B(0xFFB8828D);
    private static readonly IBrush PillGreenBg = B(0xFF15362D);
    private static readonly IBrush PillRedBg = B(0xFF47121F);

    /// <summary>
    /// Color.FromUInt32 reads the value as ARGB, and each call creates its own SolidColorBrush,
    /// shared by every control that uses the field.
    /// </summary>
    private static IBrush B(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>Mutable handles a screen exposes to its business logic.</summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class ScreenRef
    {
        /// <summary>
        /// The defaults keep a ScreenRef usable before Screen fills it in: an empty Border, an
        /// empty StackPanel and a SetBusy that does nothing.
        /// </summary>
        public Control Root = new Border();
        public StackPanel Body = new();
        public Action<bool> SetBusy = _ => { };

        /// <summary>Adds a section heading to the body.</summary>
        public void Section(string title) => Body.Children.Add(Line(title, 18, true));
    }

    /// <summary>
    /// L forwards the key and any format arguments to T.S and returns its string; every dialog
    /// label and toast text in the kit goes through it.
    /// </summary>
    private static string L(string key, params object[] args) => T.S(key, args);

    /// <summary>
    /// HbScreen + HbTopBar: pinned navy top bar with a back arrow and the flag+title,
    /// a busy track right under it, and the body inside a scroll view.
    /// </summary>
    public static ScreenRef Screen(string title, string? subtitle = null, Action? onBack = null,
        Bitmap? titleFlag = null)
    {
        // Callers add their controls to body; it sits last in the scrolling content, after the
        // optional subtitle and the busy bar.
        var body = new StackPanel { Spacing = 10 };
        // The busy bar starts hidden and takes no space until SetBusy(true) shows it.
        var busy = new ProgressBar
        {
            IsIndeterminate = true,
            IsVisible = false,
            Height = 4,
            Foreground = RedBright,
            Background = Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var content = new StackPanel { Margin = new Thickness(16, 12, 16, 12), Spacing = 10 };
        if (subtitle != null)
            content.Children.Add(new TextBlock
            {
                Text = subtitle, FontSize = 14, Foreground = Snow65, TextWrapping = TextWrapping.Wrap,
            });
        content.Children.Add(busy);
        content.Children.Add(body);

        // LastChildFill makes the ScrollViewer, added second, take all the height the top bar
        // leaves, so only the content scrolls while the bar stays pinned.
        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(TopBar(title, onBack, titleFlag));
        dock.Children.Add(new ScrollViewer { Content = content });
        // Children[0] is the top bar added just above; docking it to Top must be done for the bar
        // to stay above the scroll area.
        DockPanel.SetDock(dock.Children[0], Dock.Top);

        // Root is what the caller places on screen; Body is the same StackPanel object as the
        // scroll content's last child.
        var sref = new ScreenRef { Root = new Border { Child = dock }, Body = body };
        // SetBusy may be called from any thread, so it marshals to the UI thread.
        sref.SetBusy = v => Avalonia.Threading.Dispatcher.UIThread.Post(() => busy.IsVisible = v);
        return sref;
    }

    private static Control TopBar(string title, Action? onBack, Bitmap? titleFlag)
    {
        // Column 0 is Auto, so without a back button it collapses to zero width and the title
        // starts at the left edge, apart from its own margin.
        var bar = new Grid
        {
            Height = 56,
            Background = Night,
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        // The back button exists only when a callback is given, so screens with no parent show the
        // title alone.
        if (onBack != null)
        {
            var back = new Button
            {
                Content = CabIcons.Icon("back", 24, Snow),
                Width = 48,
                Height = 48,
                Background = Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Snow,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            back.Click += (_, _) => onBack();
            bar.Children.Add(back);
        }
        // The top bar passes size 20 and no wrapping, so long titles stay on one line and end in
        // an ellipsis.
        var titleLine = TitleLine(title, 20, titleFlag, false);
        titleLine.VerticalAlignment = VerticalAlignment.Center;
        titleLine.Margin = new Thickness(4, 0, 16, 0);
        Grid.SetColumn(titleLine, 1);
        bar.Children.Add(titleLine);
        return bar;
    }

    /// <summary>HbCard: panel surface, thin red border, 16 radius, titled stack.</summary>
    public sealed class CardRef
    {
        /// <summary>
        /// Root is the element to add to a parent layout; Inner is the stack inside it where
        /// callers append rows below the optional title.
        /// </summary>
        public Border Root = new();
        public StackPanel Inner = new();
    }

    public static CardRef Card(string? title = null, Bitmap? titleFlag = null)
    {
        var content = new StackPanel { Spacing = 8 };
        // Card titles use size 18 with wrapping, so a flag next to them is drawn at 26 by 20 and
        // long titles break onto new lines.
        if (title != null) content.Children.Add(TitleLine(title, 18, titleFlag, true));
        var root = new Border
        {
            Background = Panel,
            BorderBrush = RedBright28,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        return new CardRef { Root = root, Inner = content };
    }

    private static Control TitleLine(string title, int fontSize, Bitmap? flag, bool wrap)
    {
        var text = new TextBlock
        {
            Text = title,
            FontSize = fontSize,
            FontWeight = FontWeight.Bold,
            Foreground = Snow,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Ellipsis trimming is set only when wrapping is off, since a wrapping title never
        // overflows its line.
        if (!wrap) text.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        // Without a flag the bare TextBlock is returned; with one, a two-column grid puts the
        // image in the Auto column and the text in the remaining space.
        if (flag == null) return text;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The flag size depends on the font size: 20, as in the top bar, gives 29 by 22; any other
        // size, such as the card's 18, gives 26 by 20.
        var img = new Image
        {
            Source = flag,
            Width = fontSize == 20 ? 29 : 26,
            Height = fontSize == 20 ? 22 : 20,
            Margin = new Thickness(0, 0, 8, 0),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(img);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Colour follows a fixed order: accent wins over bold, so accent and bold together give bold
    /// RedSoft text; bold alone gives Snow, plain gives the dimmer Snow72.
    /// </summary>
    public static TextBlock Line(string text, int fontSize = 15, bool bold = false,
        bool accent = false, bool muted = false) =>
        new()
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            Foreground = accent ? RedSoft : bold ? Snow : muted ? Snow60 : Snow72,
            TextWrapping = TextWrapping.Wrap,
        };

    /// <summary>HbActionRow: 54dp red icon tile, bold title + secondary subtitle, optional badge.</summary>
    public static Control ActionRow(string icon, string title, string subtitle,
        string? badge, Action onClick)
    {
        var tile = new Border
        {
            Width = 54,
            Height = 54,
            Background = RedDeep,
            BorderBrush = RedBright50,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Child = CabIcons.Icon(icon, 30, IconTint),
        };
        var textCol = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Snow,
            TextWrapping = TextWrapping.Wrap,
        });
        textCol.Children.Add(new TextBlock
        {
            Text = subtitle, FontSize = 13, Foreground = Snow60, TextWrapping = TextWrapping.Wrap,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        row.Children.Add(tile);
        row.Children.Add(textCol);
        // The badge pill is added only when the string has visible characters, so null, empty or
        // whitespace badges leave the row as tile and text alone.
        if (!string.IsNullOrWhiteSpace(badge))
        {
            row.Children.Add(new Border
            {
                Background = RedDark,
                BorderBrush = RedBright50,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(11, 7, 11, 7),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = badge, FontSize = 12, FontWeight = FontWeight.Bold,
                    Foreground = BadgeText,
                },
            });
        }
        // The whole card is the hit target; the hand cursor marks it as clickable even though it
        // is a Border, not a Button.
        var card = new Border
        {
            Background = Panel,
            BorderBrush = RedBright28,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // PointerPressed fires on press of any pointer button anywhere on the card, badge
        // included, so onClick runs before release.
        card.PointerPressed += (_, _) => onClick();
        return card;
    }

    public static TextBox Input(string label, bool password = false)
    {
        var box = new TextBox
        {
            Watermark = label,
            PasswordChar = password ? '•' : '\0',
            RevealPassword = false,
            MaxLines = 1,
            Background = Night,
            BorderBrush = RedBright45,
            Foreground = Snow,
            CaretBrush = Snow,
            SelectionBrush = RedDeep,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        return box;
    }

    /// <summary>HbButton: 48dp full-width pill, Stop-red primary / outline secondary.</summary>
    public static Control CabButton(string label, bool secondary = false, bool danger = false,
        Action? onClick = null)
    {
        var btn = new Button
        {
            Content = label,
            FontSize = 15,
            MinHeight = 48,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
        };
        // Secondary wins over danger: an outline button ignores the danger flag.
        if (secondary)
        {
            btn.Background = Transparent;
            btn.BorderBrush = RedBright45;
            btn.BorderThickness = new Thickness(1);
            btn.Foreground = Snow;
        }
        else
        {
            // Theme-aware stop button: the app's "HbButtonStop" resource when present,
            // the palette red otherwise.
            var stop = Application.Current?.FindResource("HbButtonStop") as IBrush;
            // When the HbButtonStop resource exists it is used for both normal and danger buttons;
            // Danger and RedBright apply only when it is missing.
            btn.Background = stop ?? (danger ? Danger : RedBright);
            btn.BorderThickness = new Thickness(0);
            btn.Foreground = White;
        }
        // Without a callback the button still renders and can be wired by the caller, though only
        // through the returned Border's child.
        if (onClick != null) btn.Click += (_, _) => onClick();
        // Soft shadow — keeps the flat look but separates the button from the card it sits on.
        return new Border
        {
            Child = btn,
            CornerRadius = new CornerRadius(14),
            Background = Brushes.Transparent, // gives the shadow an area to project from
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = 4,
                Blur = 16,
                Spread = 0,
                Color = secondary ? Color.FromUInt32(0x55000000) : Color.FromUInt32(0x66FF2E3F),
            }),
        };
    }

    /// <summary>A bare HbButton, for callers that wire Click themselves.</summary>
    public static Button CabButton(string label) => (Button)((Border)CabButton(label, false, false, null)).Child!;

    /// <summary>HbButton by width and emphasis: a primary button is red, the others outlined.</summary>
    public static Control CabButton(string label, Action action, bool full, bool primary)
    {
        var b = CabButton(label, !primary, false, action);
        if (!full) b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>Disables a button while its request runs.</summary>
    public static void BusyBtn(Control button, bool busy) => button.IsEnabled = !busy;

    /// <summary>A service status pill in its group colour, or null when there is nothing to show.</summary>
    public static Control? StatusPill(string type, string label, uint argb)
    {
        var text = string.Join(" · ", new[] { type, label }.Where(x => x != ""));
        if (text == "") return null;
        return new Border
        {
            Background = Panel,
            BorderBrush = B(argb),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock { Text = text, FontSize = 14, Foreground = B(argb), TextWrapping = TextWrapping.Wrap },
        };
    }

    public static CheckBox Consent(string label) =>
        new()
        {
            Content = new TextBlock { Text = label, FontSize = 14, Foreground = Snow72, TextWrapping = TextWrapping.Wrap },
            Foreground = Snow72,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

    /// <summary>Indeterminate progress (CircularProgressIndicator twin).</summary>
    public static Control Spinner() =>
        new ProgressBar
        {
            IsIndeterminate = true,
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 24, 0, 24),
            Foreground = RedBright,
            Background = Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

    // ---------------- node row ----------------

    public static Control NodeRow(string title, string details, bool online, string latency)
    {
        var dot = new TextBlock
        {
            Text = "●",
            FontSize = 22,
            Foreground = online ? NeonGreen : RedBright,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var textCol = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Snow,
        });
        textCol.Children.Add(new TextBlock { Text = details, FontSize = 12, Foreground = Snow60 });
        var pill = new Border
        {
            Background = online ? PillGreenBg : PillRedBg,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 6, 9, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = online ? (string.IsNullOrWhiteSpace(latency) ? "ONLINE" : latency) : "OFFLINE",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = online ? NeonGreen : RedBright,
            },
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        row.Children.Add(dot);
        row.Children.Add(textCol);
        row.Children.Add(pill);
        // Unlike cards and action rows, node rows have no border line, only the panel fill and a
        // 12 radius.
        return new Border
        {
            Background = Panel,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ---------------- dialogs ----------------

    /// <summary>
    /// HbDialog-equivalent dark-navy dialog window: title + message (slot),
    /// then the buttons row.
    /// </summary>
    private static HbChromeWindow DialogShell(TopLevel owner, string title,
        Control body, Func<HbChromeWindow, Control> buttonsOf)
    {
        // The stack is filled in order: title, then body, then the buttons row appended after the
        // window exists.
        var stack = new StackPanel { Spacing = 12 };
        HbChromeWindow? win = null;
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Snow,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(body);
        // Width is fixed at 400 and height follows the content, so long messages make the dialog
        // taller rather than wider.
        win = new HbChromeWindow
        {
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = CabKit.Panel, Title = title,
            ShowInTaskbar = false,
            Content = new Border { Padding = new Thickness(24), Child = stack },
        };
        // The buttons callback receives the finished window so its click handlers can call Close
        // on it; this must run after the window is created.
        stack.Children.Add(buttonsOf(win));
        return win;
    }

    public sealed class DialogRef
    {
        public ScrollViewer Scroll = new();
        public StackPanel Body = new();
    }

    /// <summary>Opens a dialog whose scrolling body the caller fills after it is shown.</summary>
    public static DialogRef ModalDialog(TopLevel owner, string title, bool resizable, bool fixedContentHeight)
    {
        var d = new DialogRef();
        d.Scroll.Content = d.Body;
        if (fixedContentHeight) d.Scroll.Height = 480;
        var win = DialogShell(owner, title, d.Scroll, w =>
        {
            var close = SmallButton(L("hb_cab_close"));
            close.Click += (_, _) => w.Close();
            return new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { close } };
        });
        win.CanResize = resizable;
        win.ShowDialog((Window)owner);
        return d;
    }

    /// <summary>Stops or restores scrolling of a dialog body.</summary>
    public static void BlockScroll(ScrollViewer scroll, bool block)
    {
        var v = block ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        scroll.VerticalScrollBarVisibility = v;
        scroll.HorizontalScrollBarVisibility = v;
    }

    /// <summary>Compact dialog button: red primary / outline secondary.</summary>
    private static Button SmallButton(string label, bool secondary = false,
        bool danger = false)
    {
        var btn = new Button
        {
            Content = label,
            FontSize = 14,
            MinWidth = 90,
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(10),
        };
        if (secondary)
        {
            btn.Background = Transparent;
            btn.BorderBrush = RedBright45;
            btn.BorderThickness = new Thickness(1);
            btn.Foreground = Snow;
        }
        else
        {
            // Dialog buttons use the palette red directly, without the resource lookup CabButton
            // does.
            btn.Background = danger ? Danger : RedBright;
            btn.BorderThickness = new Thickness(0);
            btn.Foreground = White;
        }
        return btn;
    }

    /// <summary>HbAlertDialog `error`: single right-aligned OK button over navy.</summary>
    public static async Task ErrorDialog(TopLevel owner, string message)
    {
        // The message is shown through Line, so it wraps within the 400 wide dialog.
        var win = DialogShell(owner, L("hb_cab_error_title"),
            Line(message), w =>
            {
                var ok = SmallButton(L("hb_cab_ok"));
                ok.Click += (_, _) => w.Close();
                return new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok } };
            });
        // owner must be a Window at runtime because it is cast; the returned task finishes when
        // the dialog closes by OK or by the window's own close.
        await win.ShowDialog((Window)owner);
    }

    /// <summary>HbAlertDialog `confirm`: cancel + confirm.</summary>
    public static Task<bool> ConfirmDialog(TopLevel owner, string title, string message,
        string confirmLabel)
    {
        var tcs = new TaskCompletionSource<bool>();
        // A blank or whitespace message is replaced by a zero-height Border, so the title sits
        // directly above the buttons.
        Control body = !string.IsNullOrWhiteSpace(message) ? Line(message) : new Border { Height = 0 };
        var win = DialogShell(owner, title, body, w =>
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var cancel = SmallButton(L("hb_cab_cancel"), secondary: true);
            // TrySetResult is used because Closed fires after w.Close() too; the button's result
            // is already set, so the later false is ignored.
            cancel.Click += (_, _) => { tcs.TrySetResult(false); w.Close(); };
            var confirm = SmallButton(confirmLabel);
            confirm.Click += (_, _) => { tcs.TrySetResult(true); w.Close(); };
            row.Children.Add(cancel);
            row.Children.Add(confirm);
            return row;
        });
        // Closing the window any other way completes the task with false, so callers always get an
        // answer.
        win.Closed += (_, _) => tcs.TrySetResult(false);
        // The modal call is not awaited; the caller awaits tcs.Task, which the buttons or the
        // close event complete.
        win.ShowDialog((Window)owner);
        return tcs.Task;
    }

    /// <summary>HbFormDialog single-field text prompt; null on cancel.</summary>
    public static Task<string?> TextDialog(TopLevel owner, string title, string? initial,
        string? hint, string confirmLabel)
    {
        var tcs = new TaskCompletionSource<string?>();
        // A null hint becomes an empty watermark; the initial text may be null, leaving the field
        // empty.
        var input = Input(hint ?? "");
        input.Text = initial;
        var win = DialogShell(owner, title, input, w =>
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var cancel = SmallButton(L("hb_cab_cancel"), secondary: true);
            cancel.Click += (_, _) => { tcs.TrySetResult(null); w.Close(); };
            var ok = SmallButton(confirmLabel);
            // The result is trimmed, so input of two spaces and "ab" yields "ab", and input of
            // spaces alone yields an empty string rather than null.
            ok.Click += (_, _) => { tcs.TrySetResult((input.Text ?? "").Trim()); w.Close(); };
            row.Children.Add(cancel);
            row.Children.Add(ok);
            return row;
        });
        // Only cancel or closing the window yields null; this handler does nothing after OK
        // because the result is already set.
        win.Closed += (_, _) => tcs.TrySetResult(null);
        win.ShowDialog((Window)owner);
        return tcs.Task;
    }

    /// <summary>HbQrDialog: white card with the QR image (QRCoder), error text on failure.</summary>
    public static async Task QrDialog(TopLevel owner, string value, string title)
    {
        Control qrBlock;
        try
        {
            using var gen = new QRCodeGenerator();
            // Error correction level M is used; the PNG is drawn at 20 pixels per module and then
            // scaled into the 300 by 300 image.
            using var data = gen.CreateQrCode(value, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(20);
            using var ms = new MemoryStream(png);
            var bmp = new Bitmap(ms);
            qrBlock = new Border
            {
                Background = White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Child = new Image
                {
                    Source = bmp,
                    Width = 300,
                    Height = 300,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
        }
        catch
        {
            // Any failure while encoding or decoding the code, for example on input the generator
            // rejects, shows a localized message in place of the image, and the dialog still
            // opens.
            qrBlock = Line(L("hb_cab_qr_failed"));
        }
        var win = DialogShell(owner, title, qrBlock, w =>
        {
            var close = SmallButton(L("hb_cab_close"));
            close.Click += (_, _) => w.Close();
            return new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { close } };
        });
        // As with the other dialogs, owner must be a Window because of the cast.
        await win.ShowDialog((Window)owner);
    }

    /// <summary>HbToast over red/green — borderless owner-centered Window, auto-close.</summary>
    public static void Toast(TopLevel owner, string message, bool success = false)
    {
        try
        {
            var text = new TextBlock
            {
                Text = message, FontSize = 14, Foreground = Snow, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            };
            // The window has no system chrome and a transparent background, so only the rounded
            // coloured border shows; the 24 margin leaves room around it inside the window.
            var bar = new Window
            {
                SystemDecorations = WindowDecorations.None,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    Background = success ? ToastGreen : RedDark,
                    BorderBrush = RedBright50,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(18, 12, 18, 12),
                    Child = text,
                    Margin = new Thickness(24),
                },
            };
            // Owned by the calling window when there is one.
            if (owner is Window win) bar.Show(win);
            else bar.Show();
            // The timer closes the toast after 2.2 seconds; it stops itself first so the tick runs
            // only once.
            var timer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.2),
            };
            timer.Tick += (_, _) => { timer.Stop(); bar.Close(); };
            timer.Start();
        }
        catch
        {
            /* toast is cosmetic */
        }
    }

    public static async Task CopyText(TopLevel owner, string label, string value)
    {
        try
        {
            // A null owner or an owner without a clipboard makes the call a silent no-op with no
            // toast.
            if (owner?.Clipboard == null) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(value));
            await owner.Clipboard.SetDataAsync(data);
            // The copied notice appears only after the clipboard write finishes without throwing;
            // the label argument is not shown in it.
            Toast(owner, L("hb_cab_copied"));
        }
        catch
        {
            /* clipboard must never crash the UI */
        }
    }

    // ---------------- misc ----------------

    /// <summary>External URL — https ONLY, opened in the default browser.</summary>
    public static bool OpenHttps(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it with the
            // default handler for https links.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // A start failure is reported as false, the same result as a rejected scheme.
            return false;
        }
    }
}
