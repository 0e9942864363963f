/*
 * Hosts the client's main screen and wires it to a MainViewModel: the XAML home page sits inside a
 * ContentControl frame that other pages replace, and a back stack is kept beside it. The
 * constructor builds the drawer, tabs, mode bar and menus, then subscribes UI handlers and
 * view-model events. Events that may arrive from other threads are posted to the UI thread. A
 * one-second timer drives the mode bar, connection uptime, login-badge refresh and subscription
 * checks. Closing either hides the window to the tray or, after RealExit, tears down the tray, the
 * tunnel, leftover runner processes and the Windows system proxy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;
using TelriRel.ViewModels;
using TelriRel.Views.Connection;
using TelriRel.Views.Controls;
using TelriRel.Views.Servers;

namespace TelriRel;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public partial class MainWindow : Views.HbChromeWindow
{
    protected override bool ShowMinMax => true;

    internal MainViewModel Vm => vm;
    private readonly MainViewModel vm = new();
    /// <summary>
    /// Ticks once a second; the Tick handler set up in the constructor uses it for repainting,
    /// uptime and the throttled periodic checks.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// UTC moment the current connection reached Connected; each tick passes now minus this value
    /// to vm.Tick as the elapsed uptime.
    /// </summary>
    private DateTime connectedAt;
    /// <summary>
    /// Last subscription check time; the tick compares against it so HbSubs.AnyDue is asked at most
    /// about once a minute.
    /// </summary>
    private DateTime subCheck;
    /// <summary>
    /// The tick refreshes the login badge only when at least 60 seconds have passed since this
    /// value.
    /// </summary>
    private DateTime balanceCheck;
    private bool accountRefreshInFlight;
    /// <summary>
    /// While true, the menu button acts as "leave search" instead of opening the drawer.
    /// </summary>
    private bool searching;
    /// <summary>
    /// Set only by RealExit; OnClosing lets the close go through only when this is true, otherwise
    /// it may hide to the tray.
    /// </summary>
    private bool realExit;
    private HbTray? tray;
    private Button? modeProxyBtn, modeTunBtn;
    private TextBlock? modeEffText;

    /// <summary>
    /// Becomes the window's Content; holds either homePage or a page opened by Navigate, and
    /// frame.Content == homePage is the check for "home is showing".
    /// </summary>
    private readonly ContentControl frame = new();
    private Control? homePage;
    private readonly Stack<Control> backStack = new();

    /// <summary>
    /// Returns the Russian text when T.Lang is exactly "ru", and the English text for any other
    /// language.
    /// </summary>
    static string L(string ru, string en) => T.Lang == "ru" ? ru : en;

    public MainWindow()
    {
        InitializeComponent();
        // Runs before the window opens so a saved manual position takes effect at first show.
        RestoreWindowPosition();
        DataContext = vm;
        // Takes the page built by InitializeComponent before Content is swapped for the frame;
        // doing it in the other order would lose the home page.
        homePage = (Control)Content!;
        Content = frame;
        frame.Content = homePage;
        // HB_PAGE opens one named page at startup; an exception while building it is swallowed, so
        // the home page stays in place.
        if (System.Environment.GetEnvironmentVariable("HB_PAGE") == "conn")
            try { Navigate(new ConnectionPage(vm)); } catch { }
        if (System.Environment.GetEnvironmentVariable("HB_PAGE") == "update")
            try { Navigate(new Views.Settings.UpdateWindow()); } catch { }
        if (System.Environment.GetEnvironmentVariable("HB_PAGE") == "perapp")
            try { Navigate(new Views.Settings.PerAppProxyWindow()); } catch { }
        if (System.Environment.GetEnvironmentVariable("HB_PAGE") == "settings")
            try { Navigate(new Views.Settings.SettingsWindow()); } catch { }
        if (System.Environment.GetEnvironmentVariable("HB_PAGE") == "devconsole")
            try { Navigate(new Views.Settings.DevConsoleWindow()); } catch { }

        RefreshLoginBadge();
        TitleText.Text = T.S("title_server");
        SearchBox.PlaceholderText = T.S("menu_item_search");
        BuildDrawer();
        // Tabs are rebuilt on every change to vm.Groups as well as once now for the initial set.
        vm.Groups.CollectionChanged += (_, _) => BuildTabs();
        BuildTabs();
        BuildModeBar();
        BuildMenus();
        HookWheel(ListScroll);
        HookWheel(TabsScroll, horizontal: true);
        Opened += (_, _) => AutoUpdateCheckAsync();
        Opened += (_, _) => ClampToScreens();
        Opened += (_, _) => { if (frame.Content == homePage) RefreshLoginBadge(); };
        // When HB_UPDPAGE_DELAY parses as an integer, the update offer dialog is shown after that
        // many milliseconds with a fixed result and an empty exit callback.
        if (int.TryParse(System.Environment.GetEnvironmentVariable("HB_UPDPAGE_DELAY"), out int updDelay))
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(updDelay);
                Dispatcher.UIThread.Post(() =>
                    Views.Settings.UpdateWindow.OfferUpdate(this, new HbUpdate.Result(true, "9.9.9", null, "Test update", false), () => { }));
            });

        // The same button closes search when searching, and opens the drawer pane otherwise.
        MenuBtn.Click += (_, _) => { if (searching) SetSearch(false); else Drawer.IsPaneOpen = true; };
        SearchBtn.Click += (_, _) => SetSearch(true);
        SearchBox.TextChanged += (_, _) => vm.ApplySearch(SearchBox.Text ?? "");
        Power.Pressed += async (_, _) => await PowerToggleAsync();
        Pill.Clicked += (_, _) =>
        {
            try { Navigate(new ConnectionPage(vm)); }
            catch (Exception e) { HbLog.Add("nav", "conn page failed: " + e.Message.Split('\n')[0]); }
        };
        AccountFab.Clicked += (_, _) => OpenCabinet();

        Closing += OnClosing;
        Closed += (_, _) => CleanupOnExit();
        try { if (HbAutostart.IsEnabled()) HbAutostart.Enable(); } catch { }   // refresh stored path
        tray = new HbTray(this, vm);

        vm.Confirmer = (msg, item) => Views.Settings.SetKit.DeleteConfirmDlg(this, msg, item);
        vm.ShareRequested += row => ShareRow(row);
        vm.EditRequested += row => OpenEditorAsync(row.Guid);
        vm.NoProfiles += () => ShowMessage(L("Нет серверов. Добавьте через «+» или вставьте ссылку.",
                                              "No servers. Add via «+» or paste a link."));
        // Post moves the message box onto the UI thread, so these events can be raised from any
        // thread.
        vm.VpnError += msg =>
            Dispatcher.UIThread.Post(() => ShowMessage(msg));
        vm.Imported += (added, failed) =>
            Dispatcher.UIThread.Post(() => ShowMessage(L(
                $"Добавлено: {added}" + (failed > 0 ? $", не распознано: {failed}" : ""),
                $"Added: {added}" + (failed > 0 ? $", failed: {failed}" : ""))));

        vm.PropertyChanged += OnVmChanged;
        // Only the Connected transition is handled; connectedAt is written on the UI thread, the
        // same thread where the timer reads it.
        vm.Vpn.StateChanged += () =>
        {
            if (vm.Vpn.State == VpnState.Connected)
                Dispatcher.UIThread.Post(() => connectedAt = DateTime.UtcNow);
        };
        timer.Tick += (_, _) =>
        {
            PaintModeBar();
            if (vm.IsRunning) vm.Tick(DateTime.UtcNow - connectedAt);
            // The badge refresh is skipped while the window is hidden, minimized or showing
            // another page, and otherwise waits for 60 seconds since balanceCheck.
            if (IsVisible && WindowState != WindowState.Minimized && frame.Content == homePage)
                if ((DateTime.UtcNow - balanceCheck).TotalSeconds >= 60) RefreshLoginBadge();
            if ((DateTime.UtcNow - subCheck).TotalMinutes >= 1)
            {
                subCheck = DateTime.UtcNow;
                if (HbSubs.AnyDue()) RunSubUpdateAsync(silent: true, dueOnly: true);
            }
        };
        // subCheck is set before the first tick, so the tick's first check comes about a minute
        // later; the explicit AnyDue call just after covers startup.
        HbSubs.EnableAutoUpdateForAllOnce();
        timer.Start();
        subCheck = DateTime.UtcNow;
        if (HbSubs.AnyDue())
            RunSubUpdateAsync(silent: true, dueOnly: true);
        if (HbSettings.GetBool("pref_autoconnect") || System.Environment.GetEnvironmentVariable("HB_AUTOCONNECT") == "1")
        {
            // Declared as null! first so the lambda can unsubscribe itself; autoconnect then runs
            // only on the first Opened event.
            EventHandler autoOnce = null!;
            autoOnce = (_, _) =>
            {
                Opened -= autoOnce;
                _ = AutoconnectAsync();
            };
            Opened += autoOnce;
        }
        if (Program.StartMinimized)
        {
            // Same self-removing pattern: a start-minimized launch hides the window right after
            // its first open, leaving only the tray.
            EventHandler hideOnce = null!;
            hideOnce = (_, _) =>
            {
                Opened -= hideOnce;
                Hide();
            };
            Opened += hideOnce;
        }

        // Each of these flags posts a navigation to run after the constructor finishes, and any
        // failure is ignored.
        if (System.Environment.GetEnvironmentVariable("HB_CABINET") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Cabinet.CabinetWindow(this)); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_SETTINGS") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.SettingsWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_ABOUT") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.AboutWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_LOG") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.LogWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_UPDATE") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.UpdateWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_BACKUP") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.BackupWindow(this)); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_ASSET") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.AssetWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_SUB") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.SubWindow(this)); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_ROUTE") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.RoutingWindow()); }
                catch { }
            });
        if (System.Environment.GetEnvironmentVariable("HB_PERAPP") == "1")
            Dispatcher.UIThread.Post(() =>
            {
                try { Navigate(new Views.Settings.PerAppProxyWindow()); }
                catch { }
            });
            // HB_SERVEREDIT maps a keyword to a fixed profile guid; "cancel" and unknown keywords
            // map to "" and open no editor, and the 500 ms delay comes first.
            var editType = System.Environment.GetEnvironmentVariable("HB_SERVEREDIT");
            if (editType is { Length: > 0 })
                Dispatcher.UIThread.Post(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    var guid = editType switch
                    {
                        "cancel" => "",
                        "reality" => "f0000000-0000-0000-0000-000000000001",
                        "hysteria2" => "f0000000-0000-0000-0000-000000000002",
                        "edit" => "f0000000-0000-0000-0000-000000000001",
                        "edit-hy2" => "f0000000-0000-0000-0000-000000000002",
                        "edit-longname" => "f0000000-0000-0000-0000-000000000004",
                        _ => ""
                    };
                    if (!string.IsNullOrEmpty(guid))
                        _ = OpenEditorAsync(guid);
                });
        }


    /// <summary>
    /// If the user declines the admin prompt or the elevated restart does not start, the toggle
    /// still runs in the current process; any exception from the whole sequence is swallowed.
    /// </summary>
    async System.Threading.Tasks.Task PowerToggleAsync()
    {
        try
        {
            // TUN needs admin to create/configure a Wintun adapter. pref_tun_enabled
            // defaults off, so proxy users never hit this. If they enabled TUN but
            // aren't elevated, ask once and relaunch — never silently degrade.
            if (!vm.IsRunning
                && HbSettings.GetBool("pref_tun_enabled")
                && !HbElevate.IsAdmin)
            {
                var go = await Views.Settings.SetKit.ConfirmDlg(this,
                    T.S("hb_admin_title"), T.S("hb_admin_body"), T.S("hb_admin_restart"));
                if (go && HbElevate.RestartAsAdmin()) return;
            }
            await vm.ToggleAsync();
        }
        catch { }
    }

    /// <summary>
    /// Unlike the power button, no dialog is shown: with TUN wanted and no admin rights it tries
    /// the elevated restart at once, and it falls back to toggling here if that restart does not
    /// happen.
    /// </summary>
    async System.Threading.Tasks.Task AutoconnectAsync()
    {
        try
        {
            if (vm.IsRunning) return;
            if (HbSettings.GetBool("pref_tun_enabled") && !HbElevate.IsAdmin)
            {
                HbLog.Add("app", "autoconnect: TUN wanted without admin, restarting elevated");
                if (HbElevate.RestartAsAdmin()) return;
            }
            await vm.ToggleAsync();
        }
        catch { /* autostart must never crash the app */ }
    }

    private void ShareRow(ServerRow row)
    {
        ServerShareMenu.Show(this, vm, row);
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsRunning") { }
    }

    /// <summary>
    /// Leaving search clears the box and reapplies an empty filter so the full list returns;
    /// entering it focuses the box for typing.
    /// </summary>
    void SetSearch(bool on)
    {
        searching = on;
        TitleText.IsVisible = !on;
        SearchBox.IsVisible = on;
        SearchBtn.IsVisible = !on;
        MenuIconMenu.IsVisible = !on;
        MenuIconBack.IsVisible = on;
        if (!on) { SearchBox.Text = ""; vm.ApplySearch(""); }
        else SearchBox.Focus();
    }

    /// <summary>
    /// Looks up an application resource by key and yields null when it is missing or is not a
    /// Geometry, leaving the icon blank.
    /// </summary>
    Avalonia.Media.Geometry? IconGeo(string key) =>
        Application.Current!.Resources.TryGetResource(key, null, out var r) ? r as Avalonia.Media.Geometry : null;

    /// <summary>
    /// One button per DrawerEntries item, with a divider inserted before index 6 (the seventh
    /// entry); a click closes the pane before dispatching the entry's key to OnDrawer.
    /// </summary>
    void BuildDrawer()
    {
        for (int i = 0; i < DrawerEntries.Length; i++)
        {
            if (i == 6)
                DrawerItems.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = DividerBrush, Margin = new Thickness(0, 8) });
            var (icon, key) = DrawerEntries[i];
            var b = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(16, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            row.Children.Add(new PathIcon { Data = IconGeo(icon), Width = 24, Height = 24, Foreground = SnowBrush });
            row.Children.Add(new TextBlock { Text = T.S(key), FontSize = 14, Foreground = SnowBrush, VerticalAlignment = VerticalAlignment.Center });
            b.Content = row;
            b.Click += (_, _) => { Drawer.IsPaneOpen = false; OnDrawer(key); };
            DrawerItems.Children.Add(b);
        }
    }

    /// <summary>
    /// Waits two seconds after opening, checks the feed (HB_FEED_URL overrides the address when
    /// set), and offers the update; the dialog's callback calls RealExit so the app can fully
    /// close.
    /// </summary>
    private async System.Threading.Tasks.Task AutoUpdateCheckAsync()
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(2000);
            var r = await HbUpdate.CheckAsync(System.Environment.GetEnvironmentVariable("HB_FEED_URL"));
            if (!r.HasUpdate) return;
            Dispatcher.UIThread.Post(() =>
                Views.Settings.UpdateWindow.OfferUpdate(this, r, () => RealExit()));
        }
        catch { /* network down at startup must never surface an error */ }
    }

    /// <summary>
    /// Applies the saved position only when both win_x and win_y parse as integers; otherwise the
    /// default startup location stays.
    /// </summary>
    void RestoreWindowPosition()
    {
        try
        {
            var sx = HbSettings.GetString("win_x", "");
            var sy = HbSettings.GetString("win_y", "");
            if (int.TryParse(sx, out var x) && int.TryParse(sy, out var y))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = new Avalonia.PixelPoint(x, y);
            }
        }
        catch { }
    }

    /// <summary>
    /// Keeps the restored position if the window rectangle (each side at least 100) touches any
    /// screen's working area; otherwise it centers on the primary one, with 1280x800 as a fallback.
    /// Example: a 900x600 window on a 1920x1040 primary area at 0,0 moves to 510,220.
    /// </summary>
    void ClampToScreens()
    {
        try
        {
            var size = new Avalonia.PixelSize(
                System.Math.Max(100, (int)Width), System.Math.Max(100, (int)Height));
            var wnd = new Avalonia.PixelRect(Position, size);
            foreach (var s in Screens.All)
                if (s.WorkingArea.Intersects(wnd)) return;
            var pw = Screens.Primary?.WorkingArea ?? new Avalonia.PixelRect(0, 0, 1280, 800);
            Position = new Avalonia.PixelPoint(
                pw.X + System.Math.Max(0, (pw.Width - size.Width) / 2),
                pw.Y + System.Math.Max(0, (pw.Height - size.Height) / 2));
        }
        catch { }
    }

    /// <summary>
    /// Only the Normal state is saved, so a maximized or minimized window does not overwrite the
    /// last normal position.
    /// </summary>
    void SaveWindowPosition()
    {
        try
        {
            if (WindowState != WindowState.Normal) return;
            HbSettings.SetString("win_x", Position.X.ToString());
            HbSettings.SetString("win_y", Position.Y.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Position is saved on every close attempt; unless RealExit was used, pref_tray_on_close (true
    /// by default) cancels the close and hides to the tray.
    /// </summary>
    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        SaveWindowPosition();
        if (realExit) return;
        if (HbSettings.GetBool("pref_tray_on_close", true))
        {
            e.Cancel = true;
            Hide();
        }
    }

    /// <summary>
    /// Each step has its own try, so one failure does not skip the others; the VPN stop blocks
    /// until done so the tunnel and proxy are torn down before the process leaves.
    /// </summary>
    void CleanupOnExit()
    {
        try { tray?.Dispose(); } catch { }
        try { vm.Vpn.StopAsync().GetAwaiter().GetResult(); } catch { }
        try { XrayRunner.KillStale(); } catch { }
        try { if (OperatingSystem.IsWindows()) SystemProxy.Disable(); } catch { }
    }

    /// <summary>
    /// Setting the flag before Close makes OnClosing let the close proceed, which then raises
    /// Closed and runs CleanupOnExit.
    /// </summary>
    public void RealExit()
    {
        realExit = true;
        try { Close(); } catch { }
    }

    // Mouse-wheel scrolling for the tab strip and the server list. ScrollViewer
    // ignores the vertical wheel entirely while its content is horizontal
    // (CanVerticallyScroll is false there), so both get a handled tunneling
    // wheel handler instead of relying on defaults.
    private static void HookWheel(ScrollViewer sc, bool horizontal = false)
    {
        // One wheel notch with Delta.Y of 1 moves 60 pixels. Example: offset 100 becomes 40, and
        // the result is clamped to the range from 0 to extent minus viewport. The horizontal strip
        // maps the vertical wheel onto X.
        sc.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (horizontal)
            {
                double max = System.Math.Max(0, sc.Extent.Width - sc.Viewport.Width);
                double want = sc.Offset.X - e.Delta.Y * 60;
                sc.Offset = new Avalonia.Vector(System.Math.Min(System.Math.Max(want, 0), max), sc.Offset.Y);
            }
            else
            {
                double max = System.Math.Max(0, sc.Extent.Height - sc.Viewport.Height);
                double want = sc.Offset.Y - e.Delta.Y * 60;
                sc.Offset = new Avalonia.Vector(sc.Offset.X, System.Math.Min(System.Math.Max(want, 0), max));
            }
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
}
