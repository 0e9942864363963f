/*
 * Builds a developer page whose buttons open app screens, drive the connection through the shared
 * main view model, and run repair actions on proxy processes, tunnel routes and adapters. All
 * widgets are created once in the constructor. The two read-only boxes are the only shared state:
 * stateBox holds the eight-line snapshot from StateLines, and diagBox holds the latest action
 * result or error. Actions that change connection or tunnel state call RefreshState afterward, so
 * the snapshot follows them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using TelriRel.ViewModels;
using System.Linq;
using System.Net.NetworkInformation;

namespace TelriRel.Views.Settings;

/// <summary>
/// Dev console: screen navigator + actions + state dump. Language-locked (RU/EN).
/// Buttons catch all exceptions instead of crashing.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class DevConsoleWindow : HbPage
{
    /// <summary>
    /// Returns the Russian text only when T.Lang is exactly "ru"; any other value gets English.
    /// </summary>
    private static string L(string ru, string en) => T.Lang == "ru" ? ru : en;
    /// <summary>
    /// Read on each use rather than stored, so actions and snapshots always use the view model Nav
    /// currently holds.
    /// </summary>
    private TelriRel.ViewModels.MainViewModel Vm => Nav.Vm;
    private readonly TextBox stateBox;
    /// <summary>
    /// Shared output for action results, ping times, config excerpts and exception text; each write
    /// replaces the previous content.
    /// </summary>
    private readonly TextBox diagBox;

    public DevConsoleWindow()
    {
        Background = SetKit.Surface;
        // Box sets MinHeight to lines times 20, so the state box is at least 180 high and the
        // diagnostics box at least 280. Both must exist before any handler or the final
        // RefreshState uses them.
        stateBox = Box(9);
        diagBox = Box(14);

        var root = new StackPanel { Margin = new Thickness(16, 12, 16, 24), Spacing = 10 };

        // ---- screens ----
        root.Children.Add(Header(L("Экраны", "Screens")));
        var screens = new WrapPanel { Orientation = Orientation.Horizontal };
        // make runs only on click, so each press builds a fresh page and a constructor failure
        // surfaces here rather than while the console is built.
        void sBtn(string label, System.Func<Avalonia.Controls.Control> make)
            => screens.Children.Add(Btn(label, () =>
            {
                // On failure the log gets only the first message line, while diagBox gets the full
                // exception with its stack trace.
                try { Nav.Navigate(make()); }
                catch (System.Exception ex) { TelriRel.Services.HbLog.Add("dev", label + " failed: " + ex.Message.Split('\n')[0]); diagBox.Text = ex.ToString(); }
            }));
        sBtn(L("Подключение", "Connection"), () => new TelriRel.Views.Connection.ConnectionPage(Vm));
        sBtn(L("Настройки", "Settings"), () => new SettingsWindow());
        sBtn(L("Выбор приложений", "Per-app"), () => new PerAppProxyWindow());
        sBtn(L("Маршрутизация", "Routing"), () => new RoutingWindow());
        // Opens the rule editor at index 0 whether or not such a rule exists.
        sBtn(L("Правило 0", "Rule 0"), () => new RoutingEditWindow(0));
        sBtn(L("Подписки", "Subs"), () => new SubWindow(Nav));
        sBtn(L("Файлы ресурсов", "Assets"), () => new AssetWindow());
        sBtn(L("Журнал", "Log"), () => new LogWindow());
        sBtn(L("Резерв", "Backup"), () => new BackupWindow(Nav));
        sBtn(L("Аккаунт", "Account"), () => new TelriRel.Views.Cabinet.CabinetWindow(Nav));
        sBtn(L("Обновление", "Update"), () => new UpdateWindow());
        sBtn(L("О приложении", "About"), () => new AboutWindow());
        sBtn(L("Переводчики", "Translators"), () => new TranslatorsWindow());
        root.Children.Add(screens);

        // Editor needs a server guid; use the currently selected row.
        root.Children.Add(Btn(L("Редактор выбранного сервера", "Edit selected server"), () =>
        {
            // The NaN width passed to Btn lets this button size to its label instead of the fixed
            // 168.
            try
            {
                // Takes the first row flagged IsSelected; with none, diagBox reports it and the
                // editor stays closed.
                var sel = Vm.Servers.FirstOrDefault(r => r.IsSelected);
                if (sel is null) { diagBox.Text = L("Нет выбранного сервера", "No server selected"); return; }
                Nav.DevOpenEditor(sel.Guid);
            }
            catch (System.Exception ex) { diagBox.Text = ex.ToString(); }
        }, double.NaN));

        // ---- actions ----
        root.Children.Add(Header(L("Действия", "Actions")));
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Btn takes a plain Action, so the click returns at once; the task from run is awaited,
        // and the catch logs an exception thrown at any point of it.
        void aBtn(string label, System.Func<System.Threading.Tasks.Task> run)
            => actions.Children.Add(Btn(label, async () =>
            {
                try { await run(); }
                catch (System.Exception ex) { TelriRel.Services.HbLog.Add("dev", ex.Message.Split('\n')[0]); }
            }));

        // RefreshState runs only after the toggle completes, so the snapshot shows the new running
        // state.
        aBtn(L("Подкл/Откл", "Connect"), async () => { await Vm.ToggleAsync(); RefreshState(); });
        aBtn(L("Переподкл", "Reconnect"), async () => { await Vm.RestartAsync(); RefreshState(); });
        aBtn(L("Тест задержки", "Ping test"), async () =>
        {
            var ms = await Vm.TestSelectedAsync();
            diagBox.Text = "ping: " + ms + " ms";
            RefreshState();
        });
        aBtn("TUN on/off", () =>
        {
            // Only the stored preference flips; the running connection is not restarted. While
            // connected, StateLines reports the live TunEffective value, so the snapshot can read
            // "tun pref: True effective: proxy".
            var cur = TelriRel.Services.HbSettings.GetBool("pref_tun_enabled", false);
            TelriRel.Services.HbSettings.SetBool("pref_tun_enabled", !cur);
            TelriRel.Services.HbLog.Add("dev", "tun pref -> " + !cur);
            RefreshState();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Рестарт от админа", "Restart as admin"), () =>
        {
            // Logged before the call, so the request is recorded even if the restart ends this
            // process.
            TelriRel.Services.HbLog.Add("dev", "restart-as-admin requested");
            TelriRel.Services.HbElevate.RestartAsAdmin();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Папка данных", "Data folder"), () =>
        {
            try
            {
                // On other systems the button does nothing and logs nothing.
                if (System.OperatingSystem.IsWindows())
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "explorer.exe", Arguments = TelriRel.Services.ProfileStore.Dir, UseShellExecute = true });
            }
            catch (System.Exception ex) { TelriRel.Services.HbLog.Add("dev", ex.Message.Split('\n')[0]); }
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Состояние в лог", "State to log"), () =>
        {
            // Each snapshot line becomes its own log entry under the dev-state tag.
            foreach (var s in StateLines()) TelriRel.Services.HbLog.Add("dev-state", s);
            diagBox.Text = L("Состояние записано в журнал", "State written to log");
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Убить xray", "Kill xray"), () =>
        {
            TelriRel.Services.XrayRunner.KillStale();
            int n = 0;
            // Counted after KillStale returns. If enumeration fails, n stays 0, so remaining=0
            // does not prove that no process is left.
            try { n = System.Diagnostics.Process.GetProcessesByName("xray").Length; } catch { }
            var msg = "kill stale xray done, remaining=" + n;
            TelriRel.Services.HbLog.Add("dev", msg);
            diagBox.Text = msg;
            RefreshState();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Снять TUN-маршруты", "Revert TUN routes"), () =>
        {
            TelriRel.Services.TunSetup.Revert();
            TelriRel.Services.HbLog.Add("dev", "tun routes reverted");
            diagBox.Text = L("Маршруты сняты", "Routes reverted");
            RefreshState();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Удалить hb-tun*", "Delete hb-tun*"), () =>
        {
            var n = TelriRel.Services.TunSetup.DeleteOrphanAdapters();
            var msg = "orphan adapters deleted=" + n;
            TelriRel.Services.HbLog.Add("dev", msg);
            diagBox.Text = msg;
            RefreshState();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        aBtn(L("Адаптеры в лог", "Adapters to log"), () =>
        {
            try
            {
                // Logs every interface, not only hb-tun ones, one entry each.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    TelriRel.Services.HbLog.Add("dev-nic", nic.Name + " status=" + nic.OperationalStatus + " desc=" + nic.Description);
            }
            catch (System.Exception ex) { TelriRel.Services.HbLog.Add("dev", ex.Message.Split('\n')[0]); }
            diagBox.Text = L("Адаптеры записаны в журнал", "Adapters written to log");
            return System.Threading.Tasks.Task.CompletedTask;
        });
        root.Children.Add(actions);

        // ---- state dump ----
        root.Children.Add(Header(L("Состояние", "State")));
        // RefreshState fits Action, so it serves directly as the handler.
        root.Children.Add(Btn(L("Обновить", "Refresh"), RefreshState));
        root.Children.Add(stateBox);

        // ---- diagnostics ----
        root.Children.Add(Header(L("Диагностика", "Diagnostics")));
        root.Children.Add(Btn("config.json head", () =>
        {
            try
            {
                var p = System.IO.Path.Combine(TelriRel.Services.ProfileStore.Dir, "xray", "config.json");
                var txt = System.IO.File.ReadAllText(p);
                // Shows the path and at most the first 3000 characters. A 5000-character file
                // shows 3000, and a 1200-character file appears whole. A missing file shows only
                // the first line of the exception message.
                diagBox.Text = p + "\n" + txt[..System.Math.Min(3000, txt.Length)];
            }
            catch (System.Exception ex) { diagBox.Text = ex.Message.Split('\n')[0]; }
        }));
        root.Children.Add(diagBox);

        var page = new StackPanel();
        page.Children.Add(SetKit.TopBar(L("Консоль разработки", "Dev console"), GoBack));
        page.Children.Add(new ScrollViewer { Content = root });
        Content = page;

        // Fills the state box once, so it has content before any button is pressed.
        RefreshState();
    }

    private static Avalonia.Controls.Control Header(string text) => new TextBlock
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.Bold,
        Foreground = SetKit.Secondary, Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// Defaults to 168 by 44; pass double.NaN for w to size the button to its label.
    /// </summary>
    private static Button Btn(string label, System.Action onClick, double w = 168)
    {
        var b = new Button
        {
            Content = label, Width = w, Height = 44, CornerRadius = new CornerRadius(10),
            Margin = new Thickness(3), Background = SetKit.SurfaceVariant,
            Foreground = SetKit.OnSurface, FontSize = 14, FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Any exception from onClick is silently dropped here, so handlers wanting feedback must
        // catch and report themselves, as sBtn and aBtn do.
        b.Click += (_, _) => { try { onClick(); } catch { } };
        return b;
    }

    private static TextBox Box(int lines) => new TextBox
    {
        IsReadOnly = true, AcceptsReturn = true, MinHeight = lines * 20,
        Background = SetKit.SurfaceVariant, Foreground = SetKit.OnSurface,
        BorderBrush = SetKit.OutlineVariant, FontSize = 12, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Each probe has its own try, so a failure leaves only that field at its default (0 processes,
    /// empty adapter list, "?" config, no wintun) instead of losing the snapshot.
    /// </summary>
    private string[] StateLines()
    {
        var sel = Vm.Servers.FirstOrDefault(r => r.IsSelected);
        var tun = TelriRel.Services.HbSettings.GetBool("pref_tun_enabled", false);
        // While connected this reports what the live VPN uses; when stopped it falls back to the
        // stored preference.
        bool effective = Vm.IsRunning ? Vm.Vpn.TunEffective : tun;
        int procs = 0;
        try { procs = System.Diagnostics.Process.GetProcessesByName("xray").Length; } catch { }
        string adapters = "";
        try
        {
            // Keeps interface names starting with hb-tun, joined by commas; none gives "adapters:
            // []".
            adapters = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.Name).Where(n => n.StartsWith("hb-tun")));
        }
        catch { }
        var cfgPath = System.IO.Path.Combine(TelriRel.Services.ProfileStore.Dir, "xray", "config.json");
        var cfgDesc = "?";
        try
        {
            var fi = new System.IO.FileInfo(cfgPath);
            // Yields the size and local write time, for example "2048B 14:03:05", or "missing"
            // when the file is absent.
            cfgDesc = fi.Exists ? fi.Length + "B " + fi.LastWriteTime.ToString("HH:mm:ss") : "missing";
        }
        catch { }
        bool wintun = false;
        // Looks for wintun.dll in XrayRunner.BinDir; any error counts as absent.
        try { wintun = System.IO.File.Exists(System.IO.Path.Combine(TelriRel.Services.XrayRunner.BinDir, "wintun.dll")); } catch { }
        return new[]
        {
            "app: " + TelriRel.Services.HbUpdate.CurrentVersion() + " lang=" + T.Lang,
            "admin: " + TelriRel.Services.HbElevate.IsAdmin,
            "tun pref: " + tun + " effective: " + (effective ? "TUN" : "proxy"),
            "running: " + Vm.IsRunning + " xray_procs=" + procs,
            "profiles: " + Vm.Store.Profiles.Count + " selected=" + (sel?.Remarks ?? "-"),
            "wintun.dll: " + wintun + " adapters: [" + adapters + "]",
            "config: " + cfgDesc,
            "dir: " + TelriRel.Services.ProfileStore.Dir,
        };
    }

    private void RefreshState()
    {
        // If building the snapshot throws, the box keeps its previous text.
        try { stateBox.Text = string.Join("\n", StateLines()); }
        catch { }
    }
}
