/*
 * The log page: the lines HbLog keeps in memory, newest last, refreshed whenever HbLog changes
 * while the page is shown, with actions to copy them all and to clear them.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Settings;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class LogWindow : HbPage
{
    static string L(string k) => T.S(k);

    readonly SelectableTextBlock text = new()
    {
        FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"),
        FontSize = 12, Foreground = SetKit.OnSurface, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(12),
    };
    readonly ScrollViewer scroll;

    public LogWindow()
    {
        Background = SetKit.Surface;
        scroll = new ScrollViewer { Content = text };
        var top = SetKit.TopBar(L("title_logcat"), GoBack,
            SetKit.IconButton("share", () => _ = Cabinet.CabKit.CopyText(Host, "", text.Text ?? ""), L("logcat_copy")),
            SetKit.IconButton("delete", () => { HbLog.Clear(); Refresh(); }, L("logcat_clear")));
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(top);
        root.Children.Add(scroll);
        DockPanel.SetDock(top, Dock.Top);
        Content = root;
        Refresh();
        AttachedToVisualTree += (_, _) => HbLog.Changed += OnChanged;
        DetachedFromVisualTree += (_, _) => HbLog.Changed -= OnChanged;
    }

    void OnChanged() => Dispatcher.UIThread.Post(Refresh);

    void Refresh()
    {
        text.Text = string.Join(Environment.NewLine, HbLog.Snapshot().Select(l => l.line));
        scroll.ScrollToEnd();
    }
}
