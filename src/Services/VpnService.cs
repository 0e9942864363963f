/*
 * Runs one VPN session by writing an xray config for a chosen profile, starting xray through a
 * runner and waiting for its local port to accept connections, then switching the system proxy on.
 * When the TUN preference is set, it first checks whether TUN can work and, if it can, picks an
 * adapter name and applies routes after start. If the TUN start fails at runtime, it retries once
 * in proxy-only mode. Every outcome goes through Set, which updates State and raises StateChanged.
 * StopAsync, Fail and Dispose share the same teardown order: revert routes, stop xray, delete
 * orphan adapters, disable the proxy.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using TelriRel.Models;

namespace TelriRel.Services
{
    // VPN service: interface for UI/diagnostics, implementation starts/stops xray-core.
    // TUN mode requires wintun.dll and elevation; otherwise the service falls back to proxy mode.
    internal class VpnService : IDisposable
    {
        /// <summary>
        /// Set only from the result of TunSetup.ApplyAsync; it tells the teardown paths whether
        /// routes must be reverted before xray stops.
        /// </summary>
        bool tunRoutesAdded;

        public VpnState State { get; private set; } = VpnState.Idle;
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// True only after a TUN start whose routes were applied; proxy-only and fallback
        /// connections leave it false.
        /// </summary>
        public bool TunEffective { get; private set; }

        /// <summary>
        /// Raised by the service itself (e.g. when xray dies unexpectedly) so the UI
        /// can update regardless of which object triggered the change.
        /// </summary>
        public event Action StateChanged;

        /// <summary>
        /// One runner per service, reused across connects and disposed only in Dispose.
        /// </summary>
        readonly XrayRunner runner = new XrayRunner();

        /// <summary>
        /// Counts starts and stops; a StartAsync that finds it changed after an await has been
        /// stopped (or replaced) meanwhile and returns without touching xray, routes or State.
        /// </summary>
        int session;

        public VpnService()
        {
            runner.Exited += () =>
            {
                // StopAsync moves to Stopping before stopping the runner, so an exit it causes is
                // ignored here; only an unexpected exit of a connected core becomes an Error. An
                // exit during Starting is left to StartAsync, which checks runner.IsRunning.
                if (State == VpnState.Connected)
                {
                    // A bind failure gets the port-specific text; any other exit shows the last
                    // 500 characters of xray's log.
                    ErrorMessage = runner.BindFailed
                        ? BindErrorText()
                        : "xray " + (T.Lang == "ru" ? "завершил работу" : "has exited") + "\n" + runner.LogTail(500);
                    // Routes into the dead adapter are reverted, as the other teardown paths do.
                    TunEffective = false;
                    if (tunRoutesAdded)
                    {
                        tunRoutesAdded = false;
                        try { TunSetup.Revert(); } catch { }
                    }
                    try { SystemProxy.Disable(); } catch { }
                    Set(VpnState.Error);
                }
            };
        }

        /// <summary>
        /// Does not throw: every failure path ends in Fail, which records ErrorMessage and sets
        /// State to Error.
        /// </summary>
        public async Task StartAsync(Profile p)
        {
            // A second call while a start is in progress or connected is ignored, so only one xray
            // process is launched per session.
            if (State is VpnState.Starting or VpnState.Connected) return;

            int mine = ++session;
            ErrorMessage = null;
            TunEffective = false;
            Set(VpnState.Starting);

            HbLog.Add("app", "connect " + p.Remarks);

            // TUN only applies on elevated Windows; otherwise quietly fall back to proxy mode.
            bool wantTun = HbSettings.GetBool(HbSettings.TunEnabled, false);
            string tunWhy;
            // Reset on every start so that a fallback from a previous session does not force proxy
            // mode now.
            XrayConfigBuilder.TunSuppressed = false;
            // When TunReady fails, the flag is set, and every later TUN-specific step is skipped
            // because it checks wantTun && !TunSuppressed.
            if (wantTun && !TunReady(out tunWhy))
            {
                XrayConfigBuilder.TunSuppressed = true;
                HbLog.Add("app", "tun unavailable (" + tunWhy + "), proxy mode");
            }

            try
            {
                // UI demo path only when explicitly requested (never the user's default).
                if (Environment.GetEnvironmentVariable("HB_DEMO_NET") == "1")
                {
                    // Simulates a connect without starting any process or touching the system
                    // proxy.
                    await Task.Delay(800);
                    if (mine != session) return;
                    Set(VpnState.Connected);
                    return;
                }

                if (!OperatingSystem.IsWindows())
                {
                    Fail(T.Lang == "ru"
                        ? "Запуск VPN доступен только в Windows"
                        : "VPN can only start on Windows");
                    return;
                }

                if (!File.Exists(XrayRunner.ExePath))
                {
                    Fail((T.Lang == "ru" ? "Не найден " : "Missing ") + "xray.exe");
                    return;
                }

                // Clears leftovers from an earlier run before a new process and new routes are set
                // up, whichever mode is wanted.
                XrayRunner.KillStale();
                TunSetup.Revert();
                if (wantTun && !XrayConfigBuilder.TunSuppressed)
                    await CleanOrphansAsync();

                // Build the config from a freshly loaded profile store, off the UI thread.
                string json;
                string configDir;
                try
                {
                    // The adapter name is chosen before the config is built, so the build runs
                    // with the new name already in place.
                    if (wantTun && !XrayConfigBuilder.TunSuppressed)
                        TunSetup.ActiveName = TunSetup.PickFreeName();

                    // Reloads profiles from storage on a worker thread and looks the profile up by
                    // Guid, so the caller's Profile object only supplies the key.
                    var (ok, jsonText, why) = await Task.Run(() =>
                    {
                        var ps = new ProfileStore();
                        ps.Load();
                        return XrayConfigBuilder.BuildForGuid(ps, p.Guid);
                    });
                    if (mine != session) return;
                    if (!ok) { Fail(why); return; }
                    json = jsonText;
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is kept as the error.
                    Fail(ex.Message.Split('\n')[0]);
                    return;
                }
                // config.json is overwritten on every start, and the runner is always started from
                // that path.
                configDir = Path.Combine(ProfileStore.Dir, "xray");
                Directory.CreateDirectory(configDir);
                string configPath = Path.Combine(configDir, "config.json");
                File.WriteAllText(configPath, json);

                runner.Start(configPath);

                // Give xray a moment; if socks inbound never comes up the start failed.
                bool up = await WaitForPortAsync("127.0.0.1", 10809, 6000);
                if (mine != session) return;
                // Success needs both the local port to answer and the process to still be alive; a
                // port that answers while xray has already exited still counts as a failure.
                if (!up || !runner.IsRunning)
                {
                    // A port conflict is not retried, because the proxy-only config would hit the
                    // same bind error.
                    if (runner.BindFailed)
                    {
                        runner.Stop();
                        Fail(BindErrorText());
                        return;
                    }

                    // TUN branch failed at runtime -> retry once as plain proxy so the app still connects.
                    if (wantTun && !XrayConfigBuilder.TunSuppressed)
                    {
                        // The flag is flipped before the config is rebuilt, so the retry is built
                        // in proxy-only mode and later TUN steps are skipped.
                        XrayConfigBuilder.TunSuppressed = true;
                        string xerr = runner.LogTail(300).Replace("\n", " | ");
                        HbLog.Add("app", "tun failed at runtime, retrying proxy-only"
                            + (xerr.Length > 0 ? "; xray: " + xerr : ""));
                        try { runner.Stop(); } catch { }
                        // Old adapters from the failed TUN attempt are removed before the retry
                        // starts.
                        try { await CleanOrphansAsync(); } catch { }
                        try
                        {
                            var (ok2, json2, why2) = await Task.Run(() =>
                            {
                                var ps = new ProfileStore();
                                ps.Load();
                                return XrayConfigBuilder.BuildForGuid(ps, p.Guid);
                            });
                            if (ok2 && mine == session)
                            {
                                File.WriteAllText(configPath, json2);
                                runner.Start(configPath);
                                up = await WaitForPortAsync("127.0.0.1", 10809, 6000);
                            }
                        }
                        catch { }
                        if (mine != session) return;

                        // If the rebuild fails or throws, the retry is never started and up keeps
                        // its first result; the code then falls through to the generic failure
                        // below.
                        if (up && runner.IsRunning)
                        {
                            SystemProxy.Enable("127.0.0.1:" + 10809);
                            TunEffective = false;
                            Set(VpnState.Connected);
                            HbLog.Add("app", "connected " + p.Remarks + " (proxy mode, no TUN)");
                            return;
                        }
                    }

                    // The last 800 characters of the log are taken before Stop so that they go
                    // into the error text.
                    string tail = runner.LogTail(800);
                    runner.Stop();
                    Fail((T.Lang == "ru" ? "xray не запустился" : "xray failed to start")
                         + (tail.Length > 0 ? "\n" + tail : ""));
                    return;
                }

                // TUN must be a real adapter, not a dead tag slot.
                if (wantTun && !XrayConfigBuilder.TunSuppressed)
                {
                    // Route setup runs only after xray is confirmed up; a false result leaves the
                    // connection in proxy mode rather than failing it.
                    tunRoutesAdded = await TunSetup.ApplyAsync(p.Server);
                    if (mine != session)
                    {
                        // Stopped while the routes were applied: StopAsync saw none to revert.
                        if (tunRoutesAdded) { tunRoutesAdded = false; try { TunSetup.Revert(); } catch { } }
                        return;
                    }
                    TunEffective = tunRoutesAdded;
                    if (!tunRoutesAdded)
                    {
                        TunSetup.Revert();
                        HbLog.Add("app", "tun setup failed, proxy mode");
                    }
                }

                // The system proxy is enabled in both TUN and proxy modes.
                SystemProxy.Enable("127.0.0.1:" + 10809);

                Set(VpnState.Connected);
                HbLog.Add("app", "connected " + p.Remarks);
            }
            catch (Exception ex)
            {
                // Covers unexpected exceptions such as file write errors; the process is stopped
                // before Fail runs its own teardown.
                try { runner.Stop(); } catch { }
                Fail(ex.Message);
            }
        }

        /// <summary>
        /// All work runs synchronously; the returned task is already complete.
        /// </summary>
        public Task StopAsync()
        {
            // Idle and Stopping return at once, so repeated calls are harmless.
            if (State != VpnState.Connected && State != VpnState.Error && State != VpnState.Starting)
                return Task.CompletedTask;
                
            Set(VpnState.Stopping);
            session++;

            TunEffective = false;
            // The old value is captured before the field is cleared, because the orphan cleanup
            // below still needs it.
            bool carriedRoutes = tunRoutesAdded;
            if (tunRoutesAdded)
            {
                tunRoutesAdded = false;
                try { TunSetup.Revert(); } catch { /* best effort */ }
            }
            try { runner.Stop(); } catch { }
            // Adapters are deleted after xray stops. This also happens when TUN was only wanted,
            // since a failed start may have left one behind.
            if (carriedRoutes || TunPrefOn())
            {
                try { TunSetup.DeleteOrphanAdapters(); } catch { }
            }
            try { SystemProxy.Disable(); } catch { }
            ErrorMessage = null;
            HbLog.Add("app", "disconnected");
            Set(VpnState.Idle);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the first failing check in why; for example, a DisabledComponents value of 0xFF
        /// fails the check, while 0x20 passes.
        /// </summary>
        static bool TunReady(out string why)
        {
            why = "";
            if (!OperatingSystem.IsWindows()) { why = "windows only"; return false; }
            if (!File.Exists(Path.Combine(XrayRunner.BinDir, "wintun.dll"))) { why = "wintun.dll missing"; return false; }
            if (!HbElevate.IsAdmin) { why = "needs administrator"; return false; }
            try
            {
                // A missing value returns the default 0, which passes the check; a read error is
                // swallowed and also passes.
                object v = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters",
                    "DisabledComponents", 0);
                if (v is int dis && (dis & 0xFF) == 0xFF)
                {
                    why = "IPv6 disabled system-wide (breaks xray TUN)";
                    return false;
                }
            }
            catch { /* can't read -> assume fine */ }
            return true;
        }

        static bool TunPrefOn()
        {
            // Any error reading the setting counts as off, because this is called from teardown
            // paths that must not throw.
            try { return HbSettings.GetBool(HbSettings.TunEnabled, false); }
            catch { return false; }
        }

        /// <summary>
        /// Runs the adapter deletion on a worker thread so the awaiting start path does not block
        /// its caller.
        /// </summary>
        static Task CleanOrphansAsync() => Task.Run(() => TunSetup.DeleteOrphanAdapters());

        string BindErrorText()
        {
            // Uses the port the runner detected in the bind failure, or the default socks port when
            // it reported none.
            int port = runner.BindPort ?? HbSettings.DefaultSocksPort;
            return T.Lang == "ru"
                ? $"Порт {port} уже занят — xray не запустился.\nЗакройте другое VPN-приложение (v2RayTun, v2rayNG, Nekoray)\nили смените порт в настройках ядра."
                : $"Port {port} is already in use — xray failed to start.\nClose the other VPN app (v2RayTun, v2rayNG, Nekoray)\nor change the port in core settings.";
        }

        void Fail(string message)
        {
            // Same teardown order as StopAsync, but it ends in Error and keeps the message for the
            // UI.
            bool carriedRoutes = tunRoutesAdded;
            if (tunRoutesAdded)
            {
                tunRoutesAdded = false;
                try { TunSetup.Revert(); } catch { }
            }
            try { runner.Stop(); } catch { }
            if (carriedRoutes || TunPrefOn())
            {
                try { TunSetup.DeleteOrphanAdapters(); } catch { }
            }
            try { SystemProxy.Disable(); } catch { }
            ErrorMessage = message;
            TunEffective = false;
            // Only the first trimmed line of the message goes to the log; ErrorMessage keeps the
            // full text.
            HbLog.Add("app", "error: " + message.Split('\n')[0].Trim());
            Set(VpnState.Error);
        }

        void Set(VpnState state)
        {
            State = state;
            // Subscribers run synchronously before Set returns, on whatever thread called it,
            // including the runner's Exited callback.
            StateChanged?.Invoke();
        }

        static async Task<bool> WaitForPortAsync(string host, int port, int timeoutMs)
        {
            int start = Environment.TickCount;
            // Each failed attempt costs up to 400 ms plus a 250 ms pause, so a 6000 ms limit
            // starts about ten attempts.
            while (Environment.TickCount - start < timeoutMs)
            {
                try
                {
                    using var c = new TcpClient();
                    // An attempt that hangs is abandoned after 400 ms so the loop keeps checking
                    // the overall deadline.
                    await c.ConnectAsync(host, port).WaitAsync(TimeSpan.FromMilliseconds(400));
                    return true;
                }
                catch
                {
                    await Task.Delay(250);
                }
            }
            return false;
        }

        bool disposed;
        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            TunEffective = false;
            bool carriedRoutes = tunRoutesAdded;
            if (tunRoutesAdded)
            {
                tunRoutesAdded = false;
                try { TunSetup.Revert(); } catch { }
            }
            try { runner.Stop(); } catch { }
            if (carriedRoutes || TunPrefOn())
            {
                try { TunSetup.DeleteOrphanAdapters(); } catch { }
            }
            try { SystemProxy.Disable(); } catch { }
            // Teardown happens without Set, so Dispose neither changes State nor raises
            // StateChanged.
            runner.Dispose();
        }
    }
}
