/*
 * Builds a page that lists the stored subscription entries and lets the user add, edit, share,
 * delete, toggle, reorder and update them. Reload reads the list from HbSubs and rebuilds the body
 * as alternating row and divider children. Each action writes through HbSubs or main and then
 * calls Reload, so the page shows storage as it is after the change. Reordering is split across
 * two handlers: each row arms a long-press timer that records the dragged Guid in shared fields,
 * and the page's release handler turns the drop position into a row index and moves the entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelriRel.Views.Cabinet;
using TelriRel.Views.Settings;

namespace TelriRel.Views.Settings;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class SubWindow : HbPage
{
    private readonly MainWindow main;
    private readonly ProgressBar busy;
    /// <summary>
    /// Set by a row's long-press timer and cleared by the page-level release handler; it gates
    /// whether a release counts as a drop.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// The row border dimmed during a drag, so the drop handler can restore its opacity.
    /// </summary>
    private Control? dragRow;

    private readonly StackPanel body = new();
    /// <summary>
    /// Replaced on every Reload with a fresh copy from storage.
    /// </summary>
    private List<HbSubItem> subs = new();
    private string dragGuid = "";

    private static readonly IBrush FG = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA));
    private static readonly IBrush DIM = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0));
    private static readonly IBrush DIV = new SolidColorBrush(Color.FromUInt32(0x1FF2F5FA));

    private static string L(string k) => T.S(k);

    public SubWindow(MainWindow main)
    {
        this.main = main;
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));

        Reload();

        // busy 条
        busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFF5040)), Height = 4, MinHeight = 4 };

        // 顶栏
        var bar = SetKit.TopBar(L("title_sub_setting"), GoBack,
            SetKit.IconButton("add", () => OpenEditor(null), L("acc_add_subscription")),
            SetKit.IconButton("restore", DoUpdateDlg, L("acc_update_subscriptions")));

        // Bar and busy are docked top in that order, so the progress bar sits under the bar; the
        // scroll viewer, added last, fills the remaining space.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(busy, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(busy);
        root.Children.Add(new ScrollViewer { Content = body });
        Content = root;

        // 拖动排序
        PointerReleased += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            if (dragRow != null) dragRow.Opacity = 1.0;
            dragRow = null;
            try
            {
                // The position is taken relative to body, the same space as the row Bounds that
                // IndexFromY compares against.
                var pt = e.GetCurrentPoint(body).Position;
                int toIndex = IndexFromY(pt.Y);
                HbSubs.Move(dragGuid, toIndex);
            }
            catch { }
            Reload();
        };
    }

    public MainWindow Main => main;

    // ---- busy helper ------------------------------------------------------

    private void SetBusy(bool v) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => busy.IsVisible = v);

    // ---- 列表构建 ---------------------------------------------------------

    private void Reload()
    {
        subs = HbSubs.Load();
        // Each row is followed by a divider, so rows sit at even child indices, which IndexFromY
        // relies on.
        body.Children.Clear();
        foreach (var s in subs)
        {
            body.Children.Add(RowFor(s));
            // 分割线
            body.Children.Add(new Border { Height = 1, Background = DIV });
        }
    }

    private Control RowFor(HbSubItem s)
    {
        var col = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(new TextBlock { Text = s.Remarks, FontSize = 16, Foreground = FG,
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        // The address line, like the share button below, appears only when Url is non-empty.
        if (s.Url.Length > 0)
            col.Children.Add(new TextBlock { Text = s.Url, FontSize = 14, Foreground = DIM,
                MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        col.Children.Add(new TextBlock { Text = HbSubs.FormatTimestamp(s.LastUpdated), FontSize = 14,
            Foreground = DIM, MaxLines = 1 });

        // 操作按钮
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.HorizontalAlignment = HorizontalAlignment.Right;
        if (s.Url.Length > 0)
            btns.Children.Add(SetKit.IconButton("share", () => DoShare(s), L("acc_share_subscription")));
        btns.Children.Add(SetKit.IconButton("edit", () => OpenEditor(s.Guid), L("acc_edit")));
        btns.Children.Add(SetKit.IconButton("delete", () => _ = DoDeleteAsync(s), L("acc_delete")));

        var toggle = SetKit.MiniSwitch(s.Enabled, v => DoToggle(s, v), 0.7);
        toggle.HorizontalAlignment = HorizontalAlignment.Right;

        var trailing = new StackPanel { Spacing = 4 };
        trailing.Margin = new Thickness(8, 0, 0, 0);
        trailing.Children.Add(btns);
        trailing.Children.Add(toggle);

        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(trailing, Dock.Right);
        row.Children.Add(trailing);
        row.Children.Add(col);

        // 行容器 + 长按拖拽
        bool armed = false;
        Avalonia.Point pressPt = new(0, 0);
        Avalonia.Threading.DispatcherTimer? lp = null;
        EventHandler? tickHandler = null;

        // Stops and drops the pending timer, so a cancelled press can never fire the drag start.
        void Cancel()
        {
            armed = false;
            if (lp != null) { lp.Stop(); lp = null; }
        }

        var border = new Border
        {
            Background = Brushes.Transparent,
            Child = row,
            Padding = new Thickness(14, 6, 2, 6),
        };
        border.PointerPressed += (a, e) =>
        {
            // Presses that begin on a button are left to that button and never arm a drag.
            if (e.Source is Button) return;
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
            armed = true;
            pressPt = e.GetCurrentPoint(border).Position;
            lp = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Created once per row and attached to each new timer; holding the button for 400 ms
            // starts the drag by filling the page's shared drag fields and dimming this row.
            tickHandler ??= (_, _) =>
            {
                Cancel();
                dragging = true;
                dragGuid = s.Guid;
                dragRow = border;
                border.Opacity = 0.6;
            };
            lp.Tick += tickHandler;
            lp.Start();
        };
        border.PointerMoved += (a, e) =>
        {
            if (!armed) return;
            var cur = e.GetCurrentPoint(border).Position;
            // Uses the summed X and Y distance: moving 6 right and 5 down gives 11, which exceeds
            // 10 and cancels, so scrolling or small drags do not turn into a reorder.
            if (Math.Abs(cur.X - pressPt.X) + Math.Abs(cur.Y - pressPt.Y) > 10) Cancel();
        };
        // A release before the timer fires cancels it, so a short click never starts a drag.
        border.PointerReleased += (a, e) => Cancel();

        return border;
    }

    private int IndexFromY(double y)
    {
        int index = 0;
        // Steps by two to skip dividers. With rows at Y 0 and 61, each 60 high, y = 100 passes
        // both midpoints (30 and 91) and returns 2, one past the last row.
        for (int i = 0; i < body.Children.Count; i += 2)
        {
            var child = body.Children[i];
            if (child != null)
            {
                if (y < child.Bounds.Y + child.Bounds.Height / 2) return index;
                index++;
            }
        }
        return index;
    }

    // ---- 打开编辑对话框 ---------------------------------------------------

    private void OpenEditor(string? guid)
    {
        // A null guid opens the editor for a new entry; closing it in any way rebuilds the list.
        var ed = new SubEditWindow(this, guid);
        ed.Closed += (_, _) => Reload();
        ed.ShowDialog(Host);
    }

    private void DoToggle(HbSubItem s, bool v)
    {
        // Works on a freshly loaded list matched by Guid rather than on the row's captured item,
        // and saves only if the entry still exists.
        var list = HbSubs.Load();
        var it = list.FirstOrDefault(x => x.Guid == s.Guid);
        if (it != null) { it.Enabled = v; HbSubs.Save(list); }
        Reload();
    }

    /// <summary>
    /// Labels and values are parallel arrays, with "qr" preselected.
    /// </summary>
    private void DoShare(HbSubItem s) =>
        SetKit.ListDlg(this, null, new[] { L("share_subscription_qrcode"), L("share_subscription_clipboard") },
            new[] { "qr", "clip" }, "qr",
            v =>
            {
                if (v == "qr") CabKit.QrDialog(Host, s.Url, s.Remarks);
                else _ = CopyUrlAsync(s.Url);
            }, true);

    private async Task CopyUrlAsync(string url)
    {
        try
        {
            // Returns silently without a clipboard; any exception is swallowed too, so the toast
            // shows only after a successful copy.
            if (Clipboard == null) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(url));
            await Clipboard.SetDataAsync(data);
            CabKit.Toast(Host, L("toast_success"), true);
        }
        catch
        {
        }
    }

    private async Task DoDeleteAsync(HbSubItem s)
    {
        // Confirmation is asked only when the preference is on, and it defaults to off.
        if (HbSettings.GetBool("pref_confirm_remove", false))
        {
            var ok = await SetKit.DeleteConfirmDlg(this, L("confirm_delete_subscription_group"), s.Remarks);
            if (!ok) return;
        }

        // After removal the local list is rebuilt first, then main reloads its own list.
        HbSubs.RemoveWithDefault(s.Guid, main.VM.Store);
        Reload();
        await main.ReloadListAsync();
    }

    private void DoUpdateDlg()
    {
        // Four switches are seeded from stored preferences. The last two get a predicate returning
        // the auto-test switch value, and the first two get none.
        SetKit.SwitchListDlg(this,
            new (string, string?, bool)[]
            {
                (L("title_sub_update"), null, HbSettings.GetBool("pref_update_subscription", true)),
                (L("title_pref_auto_test_after_update_subscription"),
                    L("summary_pref_auto_test_after_update_subscription"),
                    HbSettings.GetBool("pref_auto_test_after_update_subscription", false)),
                (L("title_pref_auto_remove_invalid_after_test"),
                    L("summary_pref_auto_remove_invalid_after_test"),
                    HbSettings.GetBool("pref_auto_remove_invalid_after_test", false)),
                (L("title_pref_auto_sort_after_test"),
                    L("summary_pref_auto_sort_after_test"),
                    HbSettings.GetBool("pref_auto_sort_after_test", false))
            },
            new Func<bool[], bool>?[]
            {
                null,
                null,
                v => v[1],
                v => v[1]
            },
            vals =>
            {
                // The indices follow the switch order above; all four are saved before the update
                // starts.
                HbSettings.SetBool("pref_update_subscription", vals[0]);
                HbSettings.SetBool("pref_auto_test_after_update_subscription", vals[1]);
                HbSettings.SetBool("pref_auto_remove_invalid_after_test", vals[2]);
                HbSettings.SetBool("pref_auto_sort_after_test", vals[3]);
                _ = RunUpdateAsync();
            });
    }

    private async Task RunUpdateAsync()
    {
        SetBusy(true);
        // The finally block hides the busy bar and rebuilds the list even if the update throws.
        try { await main.RunSubUpdateAsync(false, false); }
        finally { SetBusy(false); Reload(); }
    }
}
