/*
 * Replaces the platform title bar with a drawn one. The constructor asks for an extended client
 * area with a border-only frame, and on the first Opened event EnsureWrapped moves the window's
 * Content into row 1 of a two-row grid whose row 0 is the bar built by BuildBar. The bar's title
 * text and maximize glyph are kept in fields so the PropertyChanged handler can follow Title and
 * WindowState afterwards. Dragging is done by hand: a press records cursor and window positions in
 * screen pixels, each move applies the cursor's offset to Position, and release or capture loss
 * ends it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Path = Avalonia.Controls.Shapes.Path;

#nullable enable

namespace TelriRel.Views;

/// <summary>
/// Window with a client-extended area and a self-drawn title bar: the caption buttons and the
/// dragging of the window are handled here; everything else is Avalonia-standard.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class HbChromeWindow : Window
{
    /// <summary>
    /// Static and shared by every instance; BarGlyph colours the title text and every glyph stroke,
    /// while the rest are hover and pressed backgrounds that MkBtn's pointer handlers swap in.
    /// </summary>
    private static readonly IBrush BarGlyph   = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA));
    private static readonly IBrush BarHover   = new SolidColorBrush(Color.FromUInt32(0x1AF2F5FA));
    private static readonly IBrush BarPressed = new SolidColorBrush(Color.FromUInt32(0x33F2F5FA));
    private static readonly IBrush CloseHover   = new SolidColorBrush(Color.FromUInt32(0xFFE81123));
    private static readonly IBrush ClosePressed = new SolidColorBrush(Color.FromUInt32(0xFFB10815));
    /// <summary>
    /// Path geometries laid out in the 12×12 box MkBtn gives each glyph with Stretch.None, so the
    /// coordinates are drawn as written.
    /// </summary>
    private const string GlyphMin     = "M1,6 H11";
    private const string GlyphMax     = "M2,2 H10 V10 H2 Z";
    private const string GlyphRestore = "M2,4 H8 V10 H2 Z M4,4 V2 H10 V8";
    private const string GlyphClose   = "M2,2 L10,10 M10,2 L2,10";
    /// <summary>
    /// Guards EnsureWrapped so the content is wrapped only once, even if Opened fires again.
    /// </summary>
    private bool wrapped;
    private bool dragging;
    /// <summary>
    /// Screen-pixel cursor and window positions captured at press; each move adds the cursor's
    /// offset from dragScr to dragWin.
    /// </summary>
    private PixelPoint dragScr;
    private PixelPoint dragWin;
    /// <summary>
    /// Set by BuildBar and null until then; chromeMaxPath also stays null when ShowMinMax is false,
    /// which the PropertyChanged handler checks.
    /// </summary>
    private TextBlock? chromeTitle;
    private Path? chromeMaxPath;

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out CursorPoint pt);

    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Only on Windows, and only if the native call succeeds, is p filled and true returned;
    /// otherwise p stays default so callers fall back to DipToScreen.
    /// </summary>
    private static bool TryCursorPos(out PixelPoint p)
    {
        p = default;
        try
        {
            if (OperatingSystem.IsWindows() && GetCursorPos(out var pt))
            {
                p = new PixelPoint(pt.X, pt.Y);
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Scales by DesktopScaling and offsets by the window's top-left, truncating: at scale 1.5,
    /// point (10,20) in a window at (100,200) gives (115,230).
    /// </summary>
    private PixelPoint DipToScreen(Point dip)
    {
        var scale = DesktopScaling;
        return new PixelPoint(Position.X + (int)(dip.X * scale), Position.Y + (int)(dip.Y * scale));
    }

    /// <summary>
    /// With the default false only a close button is drawn and double-click maximize is off;
    /// subclasses override to get minimize and maximize.
    /// </summary>
    protected virtual bool ShowMinMax => false;

    public HbChromeWindow()
    {
        ExtendClientAreaToDecorationsHint = true;
        WindowDecorations = WindowDecorations.BorderOnly;
        ExtendClientAreaTitleBarHeightHint = 36;

        // keep the drawn bar in step with Title and WindowState
        PropertyChanged += (_, e) =>
        {
            try
            {
                // Maximized shows the restore glyph; every other state shows the maximize glyph.
                if (e.Property == TitleProperty && chromeTitle != null) chromeTitle.Text = Title;
                else if (e.Property == WindowStateProperty && chromeMaxPath != null)
                    chromeMaxPath.Data = Geometry.Parse(WindowState == WindowState.Maximized ? GlyphRestore : GlyphMax);
            }
            catch { }
        };
        // Wrapping waits for Opened because a derived constructor sets Content after this base
        // constructor has run.
        Opened += (_, _) => EnsureWrapped();
    }

    private void EnsureWrapped()
    {
        if (wrapped) return;
        // Set before the try, so a failed wrap is not retried.
        wrapped = true;
        try
        {
            if (Icon == null && Owner is Window owner && owner.Icon != null) Icon = owner.Icon;
            var body = Content as Control;
            // Content is cleared first because body cannot be added to the grid while it still has
            // the window as its parent.
            Content = null;
            var host = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            host.Children.Add(BuildBar());
            // If Content was null or not a Control, body is null and only the bar remains.
            if (body != null)
            {
                Grid.SetRow(body, 1);
                host.Children.Add(body);
            }
            Content = host;
        }
        catch { /* chrome is best-effort */ }
    }

    private Grid BuildBar()
    {
        var title = new TextBlock { Text = Title, FontSize = 13, Foreground = BarGlyph, Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        chromeTitle = title;
        var bar = new Grid { Height = 36, ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // A transparent rather than null background makes the empty bar area hit-testable, so
        // presses there reach the drag handler.
        bar.Background = Brushes.Transparent;
        bar.Children.Add(title);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(buttons, 1);
        if (ShowMinMax)
        {
            buttons.Children.Add(MkBtn(GlyphMin, () => { try { WindowState = WindowState.Minimized; } catch { } }, false, out _));
            buttons.Children.Add(MkBtn(GlyphMax, ToggleMax, false, out chromeMaxPath));
        }
        buttons.Children.Add(MkBtn(GlyphClose, () => { try { Close(); } catch { } }, true, out _));
        bar.Children.Add(buttons);

        bar.PointerPressed += (_, e) =>
        {
            try
            {
                // Presses on a caption button are left to the button and never start a drag.
                if (e.Source is Control { } src && src.FindAncestorOfType<Button>() != null) return;   // a caption button
                if (!e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed) return;
                if (e.ClickCount == 2 && ShowMinMax && CanResize) { ToggleMax(); return; }   // double-click title → maximize/restore
                // A maximized window is not moved.
                if (WindowState == WindowState.Maximized) return;
                if (!TryCursorPos(out dragScr)) dragScr = DipToScreen(e.GetPosition(this));
                dragWin = Position;
                dragging = true;
                // Capture keeps PointerMoved arriving at the bar even when the cursor outruns the
                // window.
                e.Pointer.Capture(bar);
            }
            catch { }
        };
        bar.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            try
            {
                var cur = TryCursorPos(out var p) ? p : DipToScreen(e.GetPosition(this));
                // Example: press at screen (500,300) with the window at (100,50); the cursor at
                // (520,310) moves the window to (120,60).
                Position = new PixelPoint(dragWin.X + cur.X - dragScr.X, dragWin.Y + cur.Y - dragScr.Y);
            }
            catch { }
        };
        bar.PointerReleased += (_, e) => { dragging = false; try { e.Pointer.Capture(null); } catch { } };
        // Ends the drag when capture is taken away without a release.
        bar.PointerCaptureLost += (_, _) => dragging = false;
        return bar;
    }

    /// <summary>
    /// Every state other than Maximized, Minimized included, goes to Maximized.
    /// </summary>
    private void ToggleMax()
    {
        try { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        catch { }
    }

    /// <summary>
    /// Focusable is off so caption clicks don't pull focus from the content; the out path lets
    /// callers change the glyph later, and exceptions from onClick are ignored.
    /// </summary>
    private static Button MkBtn(string data, System.Action onClick, bool isClose, out Path path)
    {
        path = new Path { Data = Geometry.Parse(data), Stroke = BarGlyph, StrokeThickness = 1.4,
            Width = 12, Height = 12, Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var b = new Button
        {
            Width = 46, Height = 36, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Content = path, Focusable = false
        };
        b.Click += (_, _) => { try { onClick(); } catch { } };
        b.PointerEntered += (_, _) => b.Background = isClose ? CloseHover : BarHover;
        b.PointerExited += (_, _) => b.Background = Brushes.Transparent;
        // Button marks press and release handled, so these two also take handled events.
        b.AddHandler(PointerPressedEvent, (_, _) => b.Background = isClose ? ClosePressed : BarPressed, handledEventsToo: true);
        // Release returns to the hover brush because the pointer is still over the button.
        b.AddHandler(PointerReleasedEvent, (_, _) => b.Background = isClose ? CloseHover : BarHover, handledEventsToo: true);
        return b;
    }
}
