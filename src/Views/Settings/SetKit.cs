/*
 * Builds the settings user interface out of plain Avalonia controls. Fixed brushes hold the colour
 * palette, and factory methods return finished controls. Every row goes through RowBase, which
 * lays out an optional icon, a title and description, and a trailing control, and makes the row
 * clickable only when it is given a callback. Every dialog goes through DlgShell and is shown
 * modally over the window that holds the owner control. Dialog methods return immediately; results
 * arrive later, either through callbacks or through Tasks backed by a TaskCompletionSource.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace TelriRel.Views.Settings;

/// Settings UI kit: palette, rows and HbChromeWindow dialogs.
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal static class SetKit
{
    // ── Palette ───────────────────────────────────────────────────────────────

    private static SolidColorBrush B(uint v) => new(Color.FromUInt32(v));
    /// <summary>
    /// The leading byte of each value is alpha for Color.FromUInt32. That makes every palette brush
    /// opaque except InputBorder.
    /// </summary>
    public static readonly SolidColorBrush Primary            = B(0xFFFF2E3F);
    public static readonly SolidColorBrush Secondary          = B(0xFFFF5040);
    public static readonly SolidColorBrush OnSecondary        = B(0xFF2B0A00);
    public static readonly SolidColorBrush Surface            = B(0xFF0A0C11);
    public static readonly SolidColorBrush OnSurface          = B(0xFFF2F5FA);
    public static readonly SolidColorBrush OnSurfaceVariant   = B(0xFFB9C2D0);
    public static readonly SolidColorBrush SurfaceContainerLow = B(0xFF0D1017);
    public static readonly SolidColorBrush SurfaceVariant     = B(0xFF1D2431);
    public static readonly SolidColorBrush Outline            = B(0xFF5A6472);
    public static readonly SolidColorBrush OutlineVariant     = B(0xFF2A313D);
    /// <summary>
    /// With alpha 0x73, this text-box border lets what is behind it show through.
    /// </summary>
    public static readonly SolidColorBrush InputBorder        = B(0x73FF2E3F);

    /// <summary>
    /// Every dialog button label uses this with a key such as action_cancel or action_ok.
    /// </summary>
    private static string L(string key) => T.S(key);

    // ── TopBar ────────────────────────────────────────────────────────────────

    public static Control TopBar(string title, Action onBack, params Control[] actions)
    {
        // The three columns are back button, title and actions. The star column takes the leftover
        // width, so the title is the part that shrinks.
        var grid = new Grid { Height = 56, Background = Surface,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var backBtn = new Button {
            Content = Cabinet.CabIcons.Icon("back", 24, OnSurface),
            Width = 48, Height = 48,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center };
        // The back button only calls onBack; navigation is left to the caller.
        backBtn.Click += (_, _) => onBack();
        grid.Children.Add(backBtn);

        // Ellipsis trimming stops a long title from pushing the action buttons out of their Auto
        // column.
        var titleText = new TextBlock {
            Text = title, FontSize = 20, FontWeight = FontWeight.Bold,
            Foreground = OnSurface, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 16, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(titleText, 1);
        grid.Children.Add(titleText);

        // The action panel is added only when at least one action control is passed.
        if (actions.Length > 0)
        {
            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var a in actions) actionPanel.Children.Add(a);
            Grid.SetColumn(actionPanel, 2);
            grid.Children.Add(actionPanel);
        }

        return grid;
    }

    // ── IconButton ────────────────────────────────────────────────────────────

    public static Button IconButton(string icon, Action onClick,
        string? tip = null, IBrush? tint = null)
    {
        // When no tint is given, the icon uses OnSurface, matching the other row icons.
        var btn = new Button {
            Content = Cabinet.CabIcons.Icon(icon, 24, tint ?? OnSurface),
            Width = 48, Height = 48,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center };
        // A tooltip is set only when a tip string is supplied.
        if (tip != null) ToolTip.SetTip(btn, tip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // ── GroupHeader ───────────────────────────────────────────────────────────

    public static Control GroupHeader(string title, bool expanded, Action onToggle)
    {
        var arrow = Cabinet.CabIcons.Icon("expand", 24, Secondary);
        // The rotation is fixed when the header is built, and clicking only calls onToggle. To
        // show the new state, the caller must rebuild the header with the flipped expanded flag.
        arrow.RenderTransform = new RotateTransform(expanded ? 180 : 0);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titleText = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.Medium,
            Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        grid.Children.Add(titleText);
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);

        // Both the button and its content stretch, so the whole width is clickable and the arrow
        // sits at the far right.
        var btn = new Button { Content = grid, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(16, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        btn.Click += (_, _) => onToggle();
        return btn;
    }

    // ── Row helpers ───────────────────────────────────────────────────────────

    private static Control RowBase(string title, string? desc, bool enabled,
        Action? onClick, Control? trailing = null, string? icon = null)
    {
        // The columns are icon, text and trailing control. The Auto columns collapse to zero width
        // when their child is absent.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        if (icon != null)
        {
            var iconCtrl = Cabinet.CabIcons.Icon(icon, 24, OnSurface);
            iconCtrl.Margin = new Thickness(0, 0, 16, 0);
            iconCtrl.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(iconCtrl);
        }

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock { Text = title, FontSize = 16,
            Foreground = OnSurface, TextWrapping = TextWrapping.Wrap });
        // A null or empty description adds no second line. EditRow and ListRow use this by passing
        // null when there is nothing to show.
        if (!string.IsNullOrEmpty(desc))
            textPanel.Children.Add(new TextBlock { Text = desc, FontSize = 12,
                Foreground = OnSurfaceVariant, Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }

        Control result;
        // A row with a callback becomes a Button, so the whole row is the click target. A row
        // without one becomes a Border with the same 16 padding, so both kinds line up.
        if (onClick != null)
        {
            var btn = new Button { Content = grid, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch };
            btn.Click += (_, _) => onClick();
            result = btn;
        }
        else
        {
            result = new Border { Child = grid, Padding = new Thickness(16) };
        }

        // Setting IsEnabled to false blocks clicks on a Button row, and the 0.38 opacity dims the
        // row so this shows.
        if (!enabled) { result.Opacity = 0.38; result.IsEnabled = false; }
        return result;
    }

    // ── SwitchRow ─────────────────────────────────────────────────────────────

    public static Control SwitchRow(string title, string? summary, bool value,
        Action<bool> onChange, bool enabled = true, string? icon = null, bool indented = false)
    {
        // cur is captured by the click lambda and carries the switch state between clicks. The
        // value passed in is only the starting state.
        var cur = value;
        // The switch sits inside a ContentControl rather than a Button. Clicks therefore land on
        // the row's button, and the visual is swapped by replacing Content.
        var switchHolder = new ContentControl { Content = M3Switch(cur, 0.8) };
        var trailing = switchHolder;
        // Each click flips cur, draws a new switch for it, then calls onChange with the new value.
        // A first click on a row built with true reports false.
        var row = RowBase(title, summary, enabled, () => {
            cur = !cur;
            switchHolder.Content = M3Switch(cur, 0.8);
            onChange(cur);
        }, trailing, icon);
        if (indented) row.Margin = new Thickness(16, 0, 0, 0);
        return row;
    }

    /// Compact standalone switch, rendered at the given scale.
    public static Control MiniSwitch(bool value, Action<bool> onChange, double scale = 0.8)
    {
        // This works like SwitchRow, but the switch button itself is the click target and there is
        // no row around it.
        var cur = value;
        var btn = new Button { Content = M3Switch(cur, scale),
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0) };
        btn.Click += (_, _) => {
            cur = !cur;
            btn.Content = M3Switch(cur, scale);
            onChange(cur);
        };
        return btn;
    }

    /// Builds the switch. Pill is 48×28 with an 18×18 knob inside; positioning
    /// uses a HorizontalAlignment swap on the knob. The pill is scaled by `scale`.
    private static Control M3Switch(bool value, double scale = 0.8)
    {
        // The 5-pixel side margins set how far the knob travels. When off, the 2-pixel border
        // moves the knob to x=7; when on, with no border, the knob sits at 48-5-18=25.
        var knob = new Ellipse {
            Width = 18, Height = 18,
            Fill = value ? OnSecondary : Outline,
            HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 5, 0) };

        var pill = new Border {
            Width = 48, Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = value ? Secondary : SurfaceVariant,
            BorderBrush = value ? Brushes.Transparent : Outline,
            BorderThickness = new Thickness(value ? 0 : 2),
            Child = knob,
            RenderTransform = new ScaleTransform(scale, scale),
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative) };
        return pill;
    }

    // ── EditRow ───────────────────────────────────────────────────────────────

    public static Control EditRow(Control owner, string title, string value,
        Action<string> onCommit, bool enabled = true, bool password = false)
    {
        // A password shows a fixed mask only when it is non-empty. An empty value gives null, and
        // RowBase then shows no description line.
        var display = password ? (value.Length > 0 ? "******" : null) : (value.Length > 0 ? value : null);
        // The dialog opens with the raw value, masked in the box for a password. onCommit
        // receives the text as the user left it.
        return RowBase(title, display, enabled, () => InputDlg(owner, title, value, onCommit, password));
    }

    // ── ListRow ───────────────────────────────────────────────────────────────

    public static Control ListRow(Control owner, string title, string[] entries,
        string[] values, string selected, Action<string> onSelect, bool enabled = true)
    {
        // A selected value that is not in values falls back to the first entry. For example,
        // values a,b with selected z gives idx 0, shows entries[0], and the dialog marks a.
        var idx = Array.IndexOf(values, selected);
        if (idx < 0) idx = 0;
        // The guards cover empty arrays and entries shorter than values; in those cases the row
        // shows no description.
        var display = entries.Length > 0 && idx < entries.Length ? entries[idx] : null;
        // If values is empty, the original selected string is passed on, so no dialog item is
        // marked.
        var sel = values.Length > idx ? values[idx] : selected;
        return RowBase(title, display, enabled, () => ListDlg(owner, title, entries, values, sel, onSelect));
    }

    // ── MenuRow ───────────────────────────────────────────────────────────────

    public static Control MenuRow(string title, string? subtitle, Action onClick, string? icon = null)
        => RowBase(title, subtitle, true, onClick, null, icon);

    // ── FormField ─────────────────────────────────────────────────────────────

    public static Control FormField(string label, string initial, out TextBox box)
    {
        // The TextBox is also returned through box, so the caller can read its Text later. The
        // returned panel only adds the label above it.
        var tb = new TextBox { Text = initial, Background = Brushes.Transparent,
            Foreground = OnSurface, CaretBrush = Secondary, BorderBrush = InputBorder,
            SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x50, 0x40)) };
        box = tb;
        // The same box is referenced in the Children collection, so the returned panel contains
        // the TextBox that was just assigned to the out parameter.
        return new StackPanel { Margin = new Thickness(16, 4, 16, 4), Spacing = 4,
            Children = { new TextBlock { Text = label, FontSize = 12, Foreground = OnSurfaceVariant }, box } };
    }

    // ── Dialog infrastructure ─────────────────────────────────────────────────

    private static Window HostOf(Control c) =>
        TopLevel.GetTopLevel(c) as Avalonia.Controls.Window
        ?? throw new InvalidOperationException("dialog owner is not attached");

    private static HbChromeWindow DlgShell(Control owner, string? title, Control body,
        Control buttons, double width = 400)
    {
        // Content is stacked in this order: optional heading, then body, then the button row.
        var panel = new StackPanel { Margin = new Thickness(24) };
        if (title != null)
            panel.Children.Add(new TextBlock { Text = title, FontSize = 24,
                Foreground = OnSurface, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(body);
        panel.Children.Add(buttons);

        // The width is fixed and the height follows the content, so long bodies depend on their
        // ScrollViewer MaxHeight. A dialog without a title gets the fallback window title and no
        // heading.
        var host = new HbChromeWindow {
            Title = title ?? "TelriRel",
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Surface,
            Content = panel
        };
        return host;
    }

    /// <summary>
    /// The button has no background or border, so only the coloured label is visible.
    /// </summary>
    private static Button TextBtn(string label, Action onClick)
    {
        var tb = new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeight.Medium,
            Foreground = Primary };
        var btn = new Button { Content = tb, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(12, 10) };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Buttons are right-aligned in the order given, so pass Cancel first and the confirming action
    /// last.
    /// </summary>
    private static Control BtnRow(params Button[] btns)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0), Spacing = 8 };
        foreach (var b in btns) panel.Children.Add(b);
        return panel;
    }

    // ── InputDlg ──────────────────────────────────────────────────────────────

    public static void InputDlg(Control owner, string title, string initial, Action<string> onCommit, bool password = false)
    {
        var box = new TextBox { Text = initial, Watermark = title, PasswordChar = password ? '•' : '\0',
            Background = Brushes.Transparent, Foreground = OnSurface,
            CaretBrush = Secondary, BorderBrush = InputBorder,
            SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x50, 0x40)) };

        // dlg must be declared before DlgShell because the button lambdas refer to it. It is
        // assigned before ShowDialog, so no click can reach the null value.
        Avalonia.Controls.Window dlg = null!;
        dlg = DlgShell(owner, title, box, BtnRow(
            TextBtn(L("action_cancel"), () => dlg.Close()),
            TextBtn(L("action_ok"), () => {
                // The text is read before Close, and onCommit runs after the window is gone.
                // Cancel or closing the window never calls onCommit.
                var done = box.Text ?? "";
                dlg.Close();
                onCommit(done);
            })));
        // Focus is requested once the window has opened; before that the box is not yet attached
        // to a shown window.
        dlg.Opened += (_, _) => box.Focus();
        // The Task from ShowDialog is not awaited, so this method returns at once and onCommit
        // runs later.
        dlg.ShowDialog(HostOf(owner));
    }

    // ── ListDlg ───────────────────────────────────────────────────────────────

    public static void ListDlg(Control owner, string title, string[] entries,
        string[] values, string selected, Action<string> onSelect, bool showRadio = true)
    {
        var col = new StackPanel();
        Avalonia.Controls.Window dlg = null!;

        // Only indices present in both arrays become items, so extra entries or values are
        // ignored.
        for (var i = 0; i < Math.Min(entries.Length, values.Length); i++)
        {
            // A for-loop variable is shared by all of its iterations, so each click lambda needs
            // its own copy of the index.
            var idx = i;
            // Every item whose value equals selected is marked, so duplicate values can mark more
            // than one item.
            var isSelected = values[idx] == selected;

            // Radio dot
            var dot = new Ellipse { Width = 10, Height = 10, Fill = Primary,
                IsVisible = isSelected, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            var radio = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                BorderBrush = isSelected ? Primary : OnSurfaceVariant, BorderThickness = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center, Child = dot };

            var lblPanel = new StackPanel { Orientation = Orientation.Horizontal,
                Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // With showRadio false, no radio circle is added and the list shows plain labels.
            if (showRadio) lblPanel.Children.Add(radio);
            lblPanel.Children.Add(new TextBlock { Text = entries[idx], FontSize = 14,
                Foreground = OnSurface, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

            var btn = new Button { Content = lblPanel, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(4, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left };
            // The click closes the dialog first and then reports the value. Cancel or closing the
            // window reports nothing.
            btn.Click += (_, _) => { dlg.Close(); onSelect(values[idx]); };
            col.Children.Add(btn);
        }

        // Items scroll once the list grows past 380 pixels high.
        dlg = DlgShell(owner, title,
            new ScrollViewer { Content = col, MaxHeight = 380 },
            BtnRow(TextBtn(L("action_cancel"), () => dlg.Close())),
            width: 420);
        dlg.ShowDialog(HostOf(owner));
    }

    // ── MultiInputDlg ─────────────────────────────────────────────────────────

    public static void MultiInputDlg(Control owner, string title,
        (string label, string value, bool isPassword)[] fields,
        string okLabel, Action<string[]> onSave)
    {
        var col = new StackPanel { Spacing = 12 };
        // boxes runs parallel to fields, so the value at index i in the saved array belongs to
        // field i.
        var boxes = new TextBox[fields.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            // A PasswordChar of '\0' turns masking off, so only fields flagged as passwords are
            // masked.
            boxes[i] = new TextBox { Text = fields[i].value, Watermark = fields[i].label,
                PasswordChar = fields[i].isPassword ? '•' : '\0',
                Background = Brushes.Transparent, Foreground = OnSurface,
                CaretBrush = Secondary, BorderBrush = InputBorder,
                SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x50, 0x40)) };
            var sp = new StackPanel { Spacing = 4 };
            sp.Children.Add(new TextBlock { Text = fields[i].label, FontSize = 12, Foreground = OnSurfaceVariant });
            sp.Children.Add(boxes[i]);
            col.Children.Add(sp);
        }

        Avalonia.Controls.Window dlg = null!;
        // On OK, each box's text is collected in field order, with null treated as "", and onSave
        // runs after Close. An empty fields array saves an empty array.
        dlg = DlgShell(owner, title, new ScrollViewer { Content = col, MaxHeight = 420 },
            BtnRow(TextBtn(L("action_cancel"), () => dlg.Close()),
                   TextBtn(okLabel, () => { var values = new string[boxes.Length]; for (int i = 0; i < boxes.Length; i++) values[i] = boxes[i].Text ?? ""; dlg.Close(); onSave(values); })),
            width: 400);
        dlg.ShowDialog(HostOf(owner));
    }

    // ── ConfirmInfoDlg ────────────────────────────────────────────────────────

    public static void ConfirmInfoDlg(Control owner, string title, string body,
        string confirmLabel, Action onConfirm)
    {
        // onConfirm runs only from the confirm button. Cancel or closing the window does nothing,
        // and the body scrolls past 380 pixels.
        Avalonia.Controls.Window dlg = null!;
        dlg = DlgShell(owner, title,
            new ScrollViewer { Content = new TextBlock { Text = body, FontSize = 14,
                Foreground = OnSurface, TextWrapping = TextWrapping.Wrap }, MaxHeight = 380 },
            BtnRow(TextBtn(L("action_cancel"), () => dlg.Close()),
                   TextBtn(confirmLabel, () => { dlg.Close(); onConfirm(); })),
            width: 440);
        dlg.ShowDialog(HostOf(owner));
    }

    // ── SwitchListDlg ─────────────────────────────────────────────────────────

    public static void SwitchListDlg(Control owner,
        (string key, string text, bool isChecked)[] items,
        Func<bool[], bool>[] enabledFn,
        Action<bool[]> onOk)
    {
        // vals starts as a copy of the checked flags, and it is the only state the dialog changes.
        var vals = items.Select(i => i.isChecked).ToArray();
        var col = new StackPanel();
        Avalonia.Controls.Window dlg = null!;

        // Rebuild throws away and recreates every row. This re-runs each enabledFn on the current
        // vals, so a row whose condition depends on another switch is re-enabled or disabled right
        // after that switch changes.
        void Rebuild()
        {
            col.Children.Clear();
            for (var i = 0; i < items.Length; i++)
            {
                var k = i;
                // A null enabledFn array, a short array or a null entry leaves the row enabled.
                // For example, an entry of v => v[0] makes row 1 usable only while row 0 is on.
                var enabled = enabledFn is not null && k < enabledFn.Length && enabledFn[k] is not null
                    ? enabledFn[k](vals) : true;
                // key is used as the row title and text as its summary. Each toggle stores the new
                // value and then rebuilds the whole list.
                col.Children.Add(SwitchRow(items[k].key, items[k].text, vals[k],
                    v => { vals[k] = v; Rebuild(); }, enabled));
            }
        }
        Rebuild();

        // This dialog has no heading. OK hands over the vals array itself after closing, and
        // Cancel discards the changes.
        dlg = DlgShell(owner, null, new ScrollViewer { Content = col, MaxHeight = 480 },
            BtnRow(TextBtn(L("action_cancel"), () => dlg.Close()),
                   TextBtn(L("action_ok"), () => { dlg.Close(); onOk(vals); })),
            width: 440);
        dlg.ShowDialog(HostOf(owner));
    }

    // ── ConfirmDlg ────────────────────────────────────────────────────────────

    public static Task<bool> ConfirmDlg(Control owner, string title,
        string body, string okLabel)
    {
        // The Task completes from whichever result is set first. Later TrySetResult calls are
        // ignored.
        var tcs = new TaskCompletionSource<bool>();
        Avalonia.Controls.Window dlg = null!;
        TextBlock bodyTb = new TextBlock { Text = body, FontSize = 14,
            Foreground = OnSurface, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        dlg = DlgShell(owner, title, bodyTb,
            BtnRow(TextBtn(L("action_cancel"), () => { tcs.TrySetResult(false); dlg.Close(); }),
                   TextBtn(okLabel, () => { tcs.TrySetResult(true); dlg.Close(); })),
            width: 400);
        // Closing the window any other way, such as from its chrome, resolves the Task to false.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        dlg.ShowDialog(HostOf(owner));
        return tcs.Task;
    }

    /// Destructive confirm with a delete icon and label on the confirm button.
    public static Task<bool> DeleteConfirmDlg(Control owner, string message, string itemName)
    {
        var tcs = new TaskCompletionSource<bool>();
        // itemName goes after a blank line only when it has visible characters; otherwise only the
        // message is shown.
        var body = string.IsNullOrWhiteSpace(itemName) ? message : message + "\n\n" + itemName;
        Avalonia.Controls.Window dlg = null!;
        var bodyTb = new TextBlock { Text = body, FontSize = 14,
            Foreground = OnSurface, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Stretch };

        // This button is built by hand rather than with TextBtn so it can carry an icon next to
        // its label.
        var delBtn = new Button { Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(12, 10) };
        var delRow = new StackPanel { Orientation = Orientation.Horizontal,
            Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        delRow.Children.Add(Cabinet.CabIcons.Icon("delete", 18, Primary));
        delRow.Children.Add(new TextBlock { Text = L("action_delete"), FontSize = 14,
            FontWeight = FontWeight.Medium, Foreground = Primary, VerticalAlignment = VerticalAlignment.Center });
        delBtn.Content = delRow;
        // Setting true before Close means the Closed handler's false is ignored.
        delBtn.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };

        dlg = DlgShell(owner, null, bodyTb,
            BtnRow(TextBtn(L("action_cancel"), () => { tcs.TrySetResult(false); dlg.Close(); }), delBtn),
            width: 400);
        // Dismissing the dialog without pressing either button gives false, as in ConfirmDlg.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        dlg.ShowDialog(HostOf(owner));
        return tcs.Task;
    }

    // ── InfoDlg ───────────────────────────────────────────────────────────────

    public static Task InfoDlg(Control owner, string title, string body, double width = 440)
    {
        // The bool result is never read. The Task only signals that the dialog has closed.
        var tcs = new TaskCompletionSource<bool>();
        Avalonia.Controls.Window dlg = null!;
        var bodyScroll = new ScrollViewer
        {
            Content = new TextBlock
            {
                Text = body,
                FontSize = 14,
                Foreground = OnSurface,
                TextWrapping = TextWrapping.Wrap,
            },
            MaxHeight = 420,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        dlg = DlgShell(owner, title, bodyScroll,
            BtnRow(TextBtn(L("action_ok"), () => dlg.Close())), width: width);
        // The Task completes however the window closes, whether through the OK button or the
        // window chrome.
        dlg.Closed += (_, _) => tcs.TrySetResult(true);
        dlg.ShowDialog(HostOf(owner));
        return tcs.Task;
    }
}
