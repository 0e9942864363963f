/*
 * Builds a routing-rules page whose scrollable list is rebuilt from HbRouting and HbSettings by
 * Reload after every change. The list holds a domain-strategy picker, a heading, and then each
 * rule row followed by a divider. Row controls open RoutingEditWindow or flip a rule's enabled
 * flag, while the menu items replace the rule set from a preset or from clipboard JSON, or copy
 * the exported JSON. A held press on a row sets the shared drag fields, and the page's release
 * handler turns the pointer's Y position into a target index and moves the rule. Rows capture
 * their list index, so each change ends in Reload to keep those indexes in step with storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// <summary>
/// Routing (маршрутизация): кнопка «+» (новое правило) и «⋮» -- импорт пресета/буфера/QR, экспорт в буфер.
/// Список правил: domain_strategy (выбор из списка) + строки правил (remarks, domain/ip/process/port, tag, lock,
/// edit, переключатель enabled); долгое нажатие и перетаскивание = порядок правил. Edit --- RoutingEditWindow.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class RoutingWindow : HbPage
{
    /// <summary>
    /// Recreated on every Reload: child 0 is the strategy picker, child 1 the heading, then a row
    /// and a divider alternate, so rule rows sit at even positions from 2 on; IndexFromY depends on
    /// this order.
    /// </summary>
    private readonly StackPanel body = new StackPanel();
    /// <summary>
    /// Snapshot from the last Reload; export checks its count, so it reflects stored rules only as
    /// of the latest rebuild.
    /// </summary>
    private List<HbRulesetItem> rules = new List<HbRulesetItem>();

    private static readonly IBrush FG = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA));
    private static readonly IBrush DIM = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0));
    /// <summary>
    /// ARGB value with alpha 0x1F, giving a faint divider built from the foreground colour.
    /// </summary>
    private static readonly IBrush DIV = new SolidColorBrush(Color.FromUInt32(0x1FF2F5FA));
    private static readonly IBrush TAGC = new SolidColorBrush(Color.FromUInt32(0xFFFF6B78));

    private static string L(string k) => T.S(k);

    public RoutingWindow()
    {
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));
        var more = SetKit.IconButton("more_vert", () => { }, L("acc_more"), null);
        var menu = new MenuFlyout();
        var miPreset = new MenuItem { Header = L("routing_settings_import_predefined_rulesets") };
        miPreset.Click += (_, _) => PresetDlg();
        var miClip = new MenuItem { Header = L("routing_settings_import_rulesets_from_clipboard") };
        miClip.Click += (_, _) => _ = DoImportClipboardAsync();
        var miQr = new MenuItem { Header = L("routing_settings_import_rulesets_from_qrcode") };
        miQr.Click += (_, _) => CabKit.Toast(Host, T.Lang == "ru" ? "Раздел в разработке" : "Coming soon", false);
        var miExport = new MenuItem { Header = L("routing_settings_export_rulesets_to_clipboard") };
        miExport.Click += (_, _) => _ = DoExportClipboardAsync();
        menu.Items.Add(miPreset);
        menu.Items.Add(miClip);
        menu.Items.Add(miQr);
        menu.Items.Add(miExport);
        more.Flyout = menu;
        // Fills body before the ScrollViewer wraps it, so the list already has content when the
        // page is first shown.
        Reload();
        var bar = SetKit.TopBar(L("routing_settings_title"), GoBack,
            SetKit.IconButton("add", () => OpenEditor(-1), L("acc_add_rule"), null),
            more);
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = body });
        DockPanel.SetDock(bar, Dock.Top);
        Content = root;
        // drag (replace): simple manual drag via pointer events on rows.
        PointerReleased += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            // Restores the 0.6 opacity the row was given when the drag started.
            if (dragRow != null) dragRow.Opacity = 1;
            dragRow = null;
            try
            {
                var pt = e.GetCurrentPoint(body).Position;
                int to = IndexFromY(pt.Y);
                HbRouting.Move(dragFrom, to);
            }
            catch { }
            // Runs even when measuring or Move throws, so the list is always redrawn from stored
            // order.
            Reload();
        };
    }

    private void Reload()
    {
        rules = HbRouting.Reload();
        string ds = HbSettings.GetString("pref_routing_domain_strategy", HbRouting.DomainStrategies[0]);
        // A stored strategy that is not in the known list falls back to the first entry, so the
        // picker always shows a valid selection.
        if (!HbRouting.DomainStrategies.Contains(ds)) ds = HbRouting.DomainStrategies[0];
        body.Children.Clear();
        body.Children.Add(SetKit.ListRow(this, L("routing_settings_domain_strategy"), HbRouting.DomainStrategies, HbRouting.DomainStrategies, ds, v =>
        {
            // Saving then rebuilding keeps the picker's shown value equal to the stored one.
            HbSettings.SetString("pref_routing_domain_strategy", v); Reload();
        }, true));
        body.Children.Add(new TextBlock { Text = L("routing_settings_rule_title"), FontSize = 16, Foreground = FG, Margin = new Thickness(16) });
        for (int i = 0; i < rules.Count; i++)
        {
            body.Children.Add(RowFor(rules[i], i));
            body.Children.Add(new Border { Height = 1, Background = DIV });
        }
    }

    private Control RowFor(HbRulesetItem r, int index)
    {
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock { Text = r.Remarks ?? "", FontSize = 16, Foreground = FG, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        if (r.Locked == true) name.Children.Add(TelriRel.Views.Cabinet.CabIcons.Icon("lock", 16, DIM));
        var desc = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        desc.Children.Add(name);
        string s = (r.Domain?.Count > 0) ? string.Join(", ", r.Domain)
            : (r.Ip?.Count > 0) ? string.Join(", ", r.Ip)
            : (r.Process?.Count > 0) ? string.Join(", ", r.Process) : (r.Port ?? "");
        if (s.Length > 0) desc.Children.Add(new TextBlock { Text = s, FontSize = 14, Foreground = DIM, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(r.OutboundTag))
            desc.Children.Add(new TextBlock { Text = r.OutboundTag, FontSize = 12, Foreground = TAGC, MaxLines = 1 });
        var right = new StackPanel { Spacing = 4, Margin = new Thickness(8, 0, 0, 0) };
        var edit = SetKit.IconButton("edit", () => OpenEditor(index), L("acc_edit"), null); edit.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(edit);
        var sw = SetKit.MiniSwitch(r.Enabled, v => DoToggle(index, v), 0.7); sw.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(sw);
        var lay = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(right, Dock.Right);
        lay.Children.Add(right); lay.Children.Add(desc);
        var border = new Border { Background = Brushes.Transparent, Child = lay, Padding = new Thickness(16, 6, 2, 6) };
        // Per-row long-press state held in the handlers' closures; lp is non-null only while a
        // hold is being timed.
        bool armed = false; Point pressPt = new Point(0, 0); DispatcherTimer? lp = null;
        void StopLp() { armed = false; if (lp != null) { lp.Stop(); lp = null; } }
        border.PointerPressed += (_, e) =>
        {
            // Presses on the edit button or the switch are ignored, so clicking them never starts
            // a drag.
            if (e.Source is Button) return;
            var pp = e.GetCurrentPoint(border); if (!pp.Properties.IsLeftButtonPressed) return;
            armed = true; pressPt = pp.Position;
            lp = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            lp.Tick += (_, _) =>
            {
                StopLp();
                // The hold completed: shared fields record the source row, and the page-level
                // release handler finishes the move.
                dragging = true; dragFrom = index; dragRow = border; border.Opacity = 0.6;
            };
            lp.Start();
        };
        border.PointerMoved += (_, e) =>
        {
            if (!armed) return;
            var p = e.GetCurrentPoint(border).Position;
            // Movement of more than 10 units (|dx|+|dy|) cancels the hold, so scrolling or sliding
            // over a row does not start a drag.
            if (Math.Abs(p.X - pressPt.X) + Math.Abs(p.Y - pressPt.Y) > 10) StopLp();
        };
        border.PointerReleased += (_, e) => StopLp();
        return border;
    }
    private bool dragging;
    private Control? dragRow;
    private int dragFrom = -1;

    /// <summary>
    /// Counts the rows whose vertical midpoint lies above y, stepping over the dividers. A point
    /// above the first row's midpoint gives 0, and a point below every row gives the row count.
    /// </summary>
    private int IndexFromY(double y)
    {
        int i = 0;
        for (int k = 2; k < body.Children.Count; k += 2)
        {
            var c = body.Children[k]; if (c == null) continue;
            if (y < c.Bounds.Y + c.Bounds.Height / 2) return i;
            i++;
        }
        return i;
    }

    private void OpenEditor(int index)
    {
        var w = new RoutingEditWindow(index);
        w.Closed += (_, _) => Reload();
        // Not awaited; the Closed handler reloads the list once the dialog ends.
        w.ShowDialog(Host);
    }

    private void DoToggle(int index, bool v)
    {
        // Reads the stored item at this index again rather than using the row's copy, changes only
        // Enabled, and writes it back.
        var item = HbRouting.Get(index); if (item == null) return;
        item.Enabled = v;
        HbRouting.SaveAt(index, item);
        Reload();
    }

    private void PresetDlg()
    {
        string[] names = HbRouting.Presets.Select(p => L(p.TitleKey)).ToArray();
        string[] files = HbRouting.Presets.Select(p => p.File).ToArray();
        // Names come from preset text keys passed through L, values are file ids, and the first
        // preset is preselected; a preset replaces the whole rule set.
        SetKit.ListDlg(this, L("routing_settings_import_predefined_rulesets"), names, files, files[0], f =>
        {
            try { HbRouting.ResetFromPreset(f); Reload(); CabKit.Toast(Host, L("toast_success")); }
            catch (Exception ex) { HbLog.Add("routing", "preset failed: " + ex.Message.Split('\n')[0]); CabKit.Toast(Host, L("toast_failure"), false); }
        }, true);
    }

    private async Task DoImportClipboardAsync()
    {
        string? t = null;
        try
        {
            if (Clipboard != null)
            {
                t = await Clipboard.TryGetTextAsync();
            }
        }
        catch { }
        // Any failure to read the clipboard leaves t null, and ResetFromJson's result alone
        // decides which toast appears.
        if (HbRouting.ResetFromJson(t)) { Reload(); CabKit.Toast(Host, L("toast_success")); }
        else CabKit.Toast(Host, L("toast_failure"), false);
    }

    private async Task DoExportClipboardAsync()
    {
        // Export the whole list as JSON.
        try
        {
            // An empty list counts as a failure, so nothing is copied.
            if (Clipboard == null || rules.Count == 0) { CabKit.Toast(Host, L("toast_failure"), false); return; }
            var dt = new DataTransfer(); dt.Add(DataTransferItem.CreateText(HbRouting.ExportJson()));
            await Clipboard.SetDataAsync(dt);
            CabKit.Toast(Host, L("toast_success"));
        }
        catch { CabKit.Toast(Host, L("toast_failure"), false); }
    }
}
