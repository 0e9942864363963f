/*
 * Builds a connection screen in code and keeps it current by polling the shared MainViewModel. The
 * constructor lays out the controls once, then Refresh rewrites the displayed values from the view
 * model, the stored selection and the TUN setting; a one-second DispatcherTimer repeats that only
 * while the page is in the visual tree. TestAsync and ToggleAsync hand their work to the view
 * model and call Refresh when done. FetchIpAsync reads the public IP from api.ipify.org at
 * construction and after each test. The testing and ipLoading flags stop overlapping runs, and
 * testing also keeps Refresh off the ping text and test button mid-test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TelriRel.ViewModels;
using TelriRel.Views.Settings;
using static TelriRel.Views.Settings.SetKit;

namespace TelriRel.Views.Connection
{
    // Connection: status with timer, current server card, test and connect
    // buttons, and the current public IP.
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal class ConnectionPage : HbPage
    {
        /// <summary>
        /// Every displayed value is read from this view model; the page keeps no copy of server or
        /// connection state between refreshes.
        /// </summary>
        private readonly MainViewModel vm;
        private readonly Ellipse statusDot;
        private readonly TextBlock statusText;
        private readonly TextBlock timerText, profileText, addrText, typeText, pingText, ipText;
        private readonly global::Avalonia.Controls.Image profileFlag;
        private readonly Button testBtn, toggleBtn;
        private readonly TextBlock modeText;
        /// <summary>
        /// Calls Refresh once per second so the elapsed timer and status follow the view model; it
        /// is started and stopped by the visual-tree hooks below.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Guards against re-entry. While testing is true, Refresh leaves the ping text showing "…"
        /// and keeps the test button disabled.
        /// </summary>
        private bool testing, ipLoading;

        /// <summary>
        /// Turns an ARGB value into a brush, e.g. 0xFF00E676 is fully opaque because the top byte
        /// is FF.
        /// </summary>
        private static SolidColorBrush B(uint v) => new(Color.FromUInt32(v));
        private static string L(string key) => T.S(key);
        /// Empty metadata shows an em-dash instead of blank space.
        private static string OrDash(string s) => string.IsNullOrEmpty(s) ? "—" : s;
        // Theme-aware connect/disconnect brushes with green/red fallbacks.
        private static IBrush BtnGo => global::Avalonia.Application.Current?.Resources["HbButtonGo"] as IBrush
            ?? B(0xFF00E676);
        private static IBrush BtnStop => global::Avalonia.Application.Current?.Resources["HbButtonStop"] as IBrush
            ?? B(0xFFFF2E3F);

        public ConnectionPage(MainViewModel vm)
        {
            this.vm = vm;
            Background = SetKit.Surface;

            statusDot = new Ellipse { Width = 12, Height = 12 };
            statusText = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = SetKit.OnSurface, VerticalAlignment = VerticalAlignment.Center };
            timerText = new TextBlock { FontSize = 44, FontWeight = FontWeight.Bold, Foreground = SetKit.OnSurface,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new global::Avalonia.Thickness(0, 6, 0, 2) };
            profileFlag = new global::Avalonia.Controls.Image
            {
                Width = 26,
                Height = 20,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The profile line stays on one line and ends in an ellipsis, unlike the other values,
            // which wrap.
            profileText = Value();
            profileText.MaxLines = 1;
            profileText.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            addrText = Value(); typeText = Value(); pingText = Value(); ipText = Value();
            modeText = new TextBlock { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = SetKit.OnSurfaceVariant, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                TextAlignment = global::Avalonia.Media.TextAlignment.Center };

            testBtn = new Button { Content = L("hb_conn_test"), Height = 48, CornerRadius = new global::Avalonia.CornerRadius(12),
                Background = SetKit.SurfaceVariant, Foreground = SetKit.OnSurface, FontSize = 16, FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            // The returned tasks are discarded; both handlers catch their own exceptions inside.
            testBtn.Click += (_, _) => TestAsync();
            toggleBtn = new Button { Height = 52, CornerRadius = new global::Avalonia.CornerRadius(14),
                Foreground = B(0xFFFFFFFF), FontSize = 17, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            toggleBtn.Click += (_, _) => ToggleAsync();

            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(statusDot);
            title.Children.Add(statusText);

            var profileValue = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            // The flag docks left and, as the last child, the profile text fills the remaining
            // width beside it.
            DockPanel.SetDock(profileFlag, Dock.Left);
            profileFlag.Margin = new global::Avalonia.Thickness(0, 0, 8, 0);
            profileValue.Children.Add(profileFlag);
            profileValue.Children.Add(profileText);

            var body = new StackPanel { Margin = new global::Avalonia.Thickness(16, 12, 16, 24), Spacing = 12 };
            body.Children.Add(modeText);
            body.Children.Add(Card(title, timerText));
            body.Children.Add(Card(Row(L("hb_conn_profile"), profileValue), Row(L("hb_conn_address"), addrText),
                Row(L("hb_conn_type"), typeText), Row(L("hb_conn_ping"), pingText), Row(L("hb_conn_ip"), ipText)));
            body.Children.Add(testBtn);
            body.Children.Add(toggleBtn);

            var root = new StackPanel();
            root.Children.Add(TopBar(L("hb_conn_title"), GoBack));
            root.Children.Add(new ScrollViewer { Content = body });
            Content = root;

            // Runs on the UI thread, so Refresh can touch controls directly.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => Refresh());
            // Fills the fields immediately so the page does not show empty values before the first
            // tick.
            Refresh();
            // Not awaited: the page appears at once and the IP row shows "…" until the request
            // ends.
            FetchIpAsync();
        }

        private static TextBlock Value() => new() { FontSize = 16, Foreground = SetKit.OnSurface, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };

        /// Display-only profile remark:
        /// subscription rows end with "[N]" — show only the readable part.
        /// Persisted remarks are never altered.
        private static string ShortRemark(string s)
        {
            // Null becomes empty, so the result is never null. Example: "Node 01 [3]" has '[' at
            // index 8 and ends with ']', giving "Node 01".
            s = (s ?? "").Trim();
            int b = s.LastIndexOf('[');
            // b > 0 keeps a remark that is only "[3]" unchanged, so it never becomes empty; a
            // remark with brackets in the middle, such as "A [x] B", is also kept as is.
            if (b > 0 && s.EndsWith(']')) s = s[..b].TrimEnd();
            return s;
        }

        /// <summary>
        /// Stacks the given controls in one rounded, padded panel, in the order they are passed.
        /// </summary>
        private static Control Card(params Control[] items)
        {
            var sp = new StackPanel { Spacing = 10 };
            foreach (var i in items) sp.Children.Add(i);
            return new Border { Background = SetKit.SurfaceContainerLow, CornerRadius = new global::Avalonia.CornerRadius(14), Padding = new global::Avalonia.Thickness(16, 14, 16, 14), Child = sp };
        }
        /// <summary>
        /// Puts a small muted label above its value control.
        /// </summary>
        private static Control Row(string label, Control value)
        {
            var sp = new StackPanel { Spacing = 2 };
            sp.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = SetKit.OnSurfaceVariant });
            sp.Children.Add(value);
            return sp;
        }

        // Polling stops when the user leaves Connection.
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Refreshes right away so a page shown again does not keep stale values for up to a
            // second.
            try { timer.Start(); Refresh(); } catch { }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Stopping here keeps a hidden page from polling the view model.
            try { timer.Stop(); } catch { }
            base.OnDetachedFromVisualTree(e);
        }

        private void Refresh()
        {
            try
            {
                // While connected, prefer the row of the stored selection.
                var sel = !vm.IsRunning
                    ? vm.Servers.FirstOrDefault(r => r.IsSelected)
                    : vm.RowForGuid(vm.Store.SelectedGuid) ?? vm.Servers.FirstOrDefault(r => r.IsSelected);
                // Selection rule: while idle, the row flagged IsSelected; while connected, the row
                // for the stored selected GUID, falling back to the IsSelected row if that lookup
                // returns null.
                bool on = vm.IsRunning;
                // While running, "Mode:" shows the resolved mode; while idle
                // it shows the configured one.
                bool tunEffective = on ? vm.Vpn.TunEffective : TelriRel.Services.HbSettings.GetBool("pref_tun_enabled", false);
                modeText.Text = string.Format(L("hb_mode_effective"), L(tunEffective ? "hb_mode_tunnel" : "hb_mode_proxy"));
                statusDot.Fill = B(on ? 0xFF00E676U : 0xFFFF2E3FU);
                statusText.Text = on ? L("hb_conn_connected") : L("hb_conn_idle");
                // An empty Elapsed string while connected still shows "00:00".
                timerText.Text = on && vm.Elapsed.Length > 0 ? vm.Elapsed : "00:00";
                profileFlag.Source = sel?.FlagImage;
                // Comparing with true treats a missing row as having no flag.
                profileFlag.IsVisible = sel?.HasFlag == true;
                // With a flag shown, RemarksRest is used in place of Remarks; either way
                // ShortRemark strips a trailing "[N]".
                profileText.Text = sel != null ? ShortRemark(sel.HasFlag ? sel.RemarksRest : sel.Remarks) : L("hb_conn_no_profile");
                addrText.Text = OrDash(sel?.Statistics);
                typeText.Text = OrDash(sel?.TypeDescription);
                // Skipped during a test so the "…" placeholder stays until TestAsync finishes.
                if (!testing) pingText.Text = OrDash(sel?.TestText);
                toggleBtn.Content = on ? L("hb_conn_disconnect") : L("hb_conn_connect");
                toggleBtn.Background = on ? BtnStop : BtnGo;
                testBtn.IsEnabled = sel != null && !testing;
                // Connect stays available whenever at least one profile exists, even if no row is
                // selected.
                toggleBtn.IsEnabled = vm.Store.Profiles.Count > 0;
            }
            catch { }
        }

        private async Task TestAsync()
        {
            if (testing) return;
            // Same selection rule as Refresh, so the button tests the row the page shows. The row
            // only gates the call; TestSelectedAsync works on the view model's own selection.
            var sel = (vm.IsRunning ? vm.RowForGuid(vm.Store.SelectedGuid) : null)
                ?? vm.Servers.FirstOrDefault(r => r.IsSelected);
            if (sel == null) return;
            testing = true;
            try
            {
                testBtn.Content = L("hb_conn_testing");
                testBtn.IsEnabled = false;
                pingText.Text = "…";
                await vm.TestSelectedAsync();
                // Re-reads the public IP after each test, without awaiting it.
                FetchIpAsync();
            }
            catch { }
            finally
            {
                // Cleared before Refresh so that Refresh re-enables the button and writes the new
                // ping result.
                testing = false;
                testBtn.Content = L("hb_conn_test");
                Refresh();
            }
        }

        private async Task ToggleAsync()
        {
            try
            {
                // TUN needs elevation: if TUN is on and we're not admin,
                // offer to relaunch elevated.
                if (!vm.IsRunning
                    && TelriRel.Services.HbSettings.GetBool("pref_tun_enabled", false)
                    && !TelriRel.Services.HbElevate.IsAdmin)
                {
                    bool yes = await ConfirmDlg(this, L("hb_admin_title"), L("hb_admin_body"),
                        L("hb_admin_restart"));
                    // A successful relaunch request skips the toggle. If the user declines or the
                    // relaunch fails, control falls through and the connection is toggled anyway.
                    if (yes && TelriRel.Services.HbElevate.RestartAsAdmin()) return;
                }
                await vm.ToggleAsync();
            }
            catch
            {
            }
            finally
            {
                // Runs on every path, including the early return, so the button text and colour
                // follow the new state.
                Refresh();
            }
        }

        private async Task FetchIpAsync()
        {
            // A second call while a request is in flight returns at once, so only one request runs
            // at a time.
            if (ipLoading) return;
            ipLoading = true;
            try
            {
                ipText.Text = "…";
                // Gives up after 8 seconds; a timeout lands in the catch and shows the unknown
                // text.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var ip = (await http.GetStringAsync("https://api.ipify.org")).Trim();
                // The response is trimmed first, so whitespace alone also counts as unknown.
                ipText.Text = string.IsNullOrEmpty(ip) ? L("hb_conn_unknown") : ip;
            }
            catch
            {
                ipText.Text = L("hb_conn_unknown");
            }
            finally
            {
                ipLoading = false;
            }
        }
    }
}
