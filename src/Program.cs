/*
 * Starts the program: a first argument naming a headless mode runs that one command, writes to
 * standard output and returns before any single-instance check, so these modes also work beside a
 * running copy. Otherwise a named mutex admits one GUI process, and a later launch signals the
 * running one over the wake pipe, falls back to a window search, and exits. The first process
 * registers an exit handler that calls XrayRunner.KillStale and disables the system proxy. It may
 * relaunch elevated when TUN is the saved mode, starts the wake-pipe listener, then hands control
 * to Avalonia, whose main window the listener shows on each signal.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel;

/// <summary>Entry point.</summary>
internal class Program
{
    /// <summary>Start hidden in the tray (launched from autostart).</summary>
    public static bool StartMinimized;

    [STAThread]
    public static void Main(string[] args)
    {
        // Matched at any position in args, not only first; the same test is repeated before the
        // wake so an autostart relaunch stays silent.
        if (Array.Exists(args, a => a == "--minimized")) StartMinimized = true;

        // Headless modes: run one command and exit without launching the UI.
        if (args.Length >= 2 && args[0] == "--config-guid")
        {
            // Build the merged config for a profile/script GUID.
            var ps = new ProfileStore();
            ps.Load();
            var (ok, text, err) = XrayConfigBuilder.BuildForGuid(ps, args[1]);
            // On failure the error goes to standard error and the process ends with exit code 1;
            // the text is printed only on success.
            if (!ok) { Console.Error.WriteLine(err); Environment.Exit(1); }
            else Console.WriteLine(text);
            return;
        }
        if (args.Length >= 2 && args[0] == "--qr")
        {
            // Each decoded line is printed on its own line; an empty result prints nothing and
            // still ends normally.
            foreach (var l in HbQrDecode.DecodeFile(args[1])) Console.WriteLine(l);
            return;
        }
        if (args.Length >= 1 && args[0] == "--tabs")
        {
            // The optional second argument is imported before listing, then every group is walked
            // in index order.
            var vm = new ViewModels.MainViewModel();
            if (args.Length >= 2) vm.ImportText(args[1]);
            for (int i = 0; i < vm.Groups.Count; i++)
            {
                // The loop reads SelectedSubId and Servers right after switching, as the state for
                // group i; output looks like "TAB 0 [name] sub=... n=3" followed by one indented
                // line per server, prefixed with [code] when it has a flag.
                vm.SwitchGroup(i);
                Console.WriteLine($"TAB {i} [{vm.Groups[i]}] sub={vm.SelectedSubId} n={vm.Servers.Count}");
                foreach (var s in vm.Servers)
                    Console.WriteLine($"  {(s.HasFlag ? "["+s.FlagCode+"] " : "")}{s.RemarksRest} <{s.TypeDescription}>");
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--upsert")
        {
            // The third argument is optional and defaults to an empty string; the return value is
            // printed as is.
            Console.WriteLine(HbSubs.UpsertByUrl(args[1], args.Length >= 3 ? args[2] : ""));
            return;
        }
        if (args.Length >= 2 && (args[0] == "--parse" || args[0] == "--config"))
        {
            // Both modes parse the same import text; only --parse reports the failure count, and
            // --config uses just the first parsed profile.
            var (flat, fails) = LinkParser.ParseImportText(args[1]);
            if (args[0] == "--parse")
            {
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                    flat, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // JSON goes to standard output and the count to standard error, so redirecting
                // stdout yields only the JSON.
                Console.Error.WriteLine("failed=" + fails);
            }
            else
            {
                // With no parsed profile the command ends with exit code 1 instead of building
                // from an empty list.
                if (flat.Count == 0) { Console.Error.WriteLine("no profile parsed"); Environment.Exit(1); return; }
                Console.WriteLine(XrayConfigBuilder.BuildConfig(flat[0]));
            }
            return;
        }
        if (args.Length >= 1 && args[0] == "--check-update")
        {
            try
            {
                // A missing second argument passes null; the check is awaited synchronously, and
                // any exception prints only the first line of its message and exits with code 1.
                var res = HbUpdate.CheckAsync(args.Length >= 2 ? args[1] : null).GetAwaiter().GetResult();
                Console.WriteLine($"hasUpdate={res.HasUpdate}");
                Console.WriteLine($"current={HbUpdate.CurrentVersion()}");
                // A missing version or download URL prints a dash, so every key always has a
                // value.
                Console.WriteLine($"latest={res.LatestVersion ?? "-"}");
                Console.WriteLine($"url={res.DownloadUrl ?? "-"}");
            }
            catch (Exception ex) { Console.Error.WriteLine("error=" + ex.Message.Split('\n')[0]); Environment.Exit(1); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--backup")
        {
            // A null path means the backup could not be made; otherwise the temp zip overwrites
            // the target and is deleted only after the copy succeeds.
            var zip = HbBackup.BackupToTemp();
            if (zip == null) { Console.Error.WriteLine("backup failed"); Environment.Exit(1); return; }
            File.Copy(zip, args[1], true);
            File.Delete(zip);
            Console.WriteLine("wrote=" + args[1]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--restore")
        {
            // The exit code mirrors the result: 1 when the restore reports false.
            bool ok = HbBackup.RestoreFromZip(args[1]);
            Console.WriteLine("restored=" + ok);
            if (!ok) Environment.Exit(1);
            return;
        }
        if (args.Length >= 1 && args[0] == "--assets-dl")
        {
            HbAssets.EnsureSeeded();
            // Seeding runs before the list is built; the source defaults to the first entry of
            // GeoFilesSources.
            var list = HbAssets.BuildList(HbSettings.GetString("pref_geo_files_sources", HbAssets.GeoFilesSources[0]));
            Console.WriteLine($"assets={list.Count}");
            var rep = HbAssets.DownloadAllAsync(list, 0, null, null).GetAwaiter().GetResult();
            Console.WriteLine($"success={rep.Success}");
            // Each failed entry gets its own failed= line after the success count.
            foreach (var f in rep.Failed) Console.WriteLine($"failed={f}");
            return;
        }
        if (args.Length >= 1 && args[0] == "--subs-update")
        {
            var store = new ProfileStore();
            store.Load();
            var r = HbSubs.UpdateAllAsync(store).GetAwaiter().GetResult();
            // Saved only after every update finishes, so the refreshed subscriptions are written
            // back together.
            store.Save();
            Console.WriteLine($"configs={r.Configs} success={r.Success} failed={r.Failed} skipped={r.Skipped}");
            return;
        }
        // Every GUI launch uses the same name, so a second launch finds the mutex already created.
        const string mutexName = @"TelriRel.SingleInstance.v1";

        // After an update the new process is started while the old one is still
        // shutting down — wait for it to release the instance mutex first.
        HbElevate.WaitForParentExit(args);
        // Held by using for the rest of Main, so the name stays taken until the desktop lifetime
        // returns; firstInstance is false when another process created it first.
        using var mutex = new Mutex(true, mutexName, out bool firstInstance);
        if (!firstInstance)
        {
            // Wake the existing tray instance even on a double-click relaunch.
            // Autostart stays silent; the pipe may be denied on old instances,
            // so keep the window-based wake as a compatible fallback.
            bool minimized = Array.Exists(args, a => a == "--minimized");
            // The window search runs only when no pipe server took the byte within Signal's
            // timeout.
            if (!minimized && !WakePipe.Signal())
                SingleInstanceWake.Wake();
            return;
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Last-resort cleanup in case the app tore down without its handlers
            // (hard kill / lifetime shutdown bypass). Keeps the system proxy from
            // being left enabled with a dead local proxy.
            try { XrayRunner.KillStale(); } catch { }
            // Guarded separately, so the proxy is still disabled even if KillStale threw.
            try { if (OperatingSystem.IsWindows()) SystemProxy.Disable(); } catch { }
        };
        // Any exception from the settings read or the relaunch is swallowed, so the app still
        // starts unelevated.
        try
        {
            // TUN mode needs administrator rights to create the virtual adapter.
            // If TUN is the saved mode, relaunch once as admin; the UAC prompt
            // happens here, before Avalonia starts. Restarts for an update
            // (--wait-exit) skip this.
            if (OperatingSystem.IsWindows()
                && !Array.Exists(args, a => a == "--wait-exit")
                && HbSettings.GetBool("pref_tun_enabled", false)
                && !HbElevate.IsAdmin)
            {
                HbElevate.RestartAsAdmin();
            }
        }
        catch { }
        // Started before Avalonia so an early second launch can connect; signals that arrive
        // before a main window exists are dropped by the handler.
        WakePipe.StartServer();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new Avalonia.Media.FontManagerOptions
            {
                FontFallbacks = new[]
                {
                    new Avalonia.Media.FontFallback
                    {
                        // Characters in these ranges (regional indicator letters used for flag
                        // emoji, the emoji blocks and variation selectors) fall back to whichever
                        // listed emoji font the platform has.
                        FontFamily = new Avalonia.Media.FontFamily("Segoe UI Emoji, Apple Color Emoji, Noto Color Emoji"),
                        UnicodeRange = Avalonia.Media.UnicodeRange.Parse("U+1F1E6-U+1F1FF, U+1F000-U+1FAFF, U+FE00-U+FE0F"),
                    },
                },
            })
            .LogToTrace();
}

/// <summary>
/// Named-pipe wake signal. A new launch connects and the running instance brings
/// its window forward; the pipe's ACL admits only the current user and SYSTEM.
/// </summary>
internal static class WakePipe
{
    /// <summary>
    /// Shared by the server and Signal; on Windows the pipe path is \\.\pipe\ followed by this
    /// name.
    /// </summary>
    private static readonly string Name = "TelriRel.Wake.v1";

    /// <summary>
    /// Mirrors the Win32 SECURITY_ATTRIBUTES layout; Length must hold the struct size, and
    /// InheritHandle is marshalled as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int Length;
        public nint SecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)]
        public bool InheritHandle;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string text, uint revision, out nint descriptor, out uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateNamedPipe(
        string name, uint openMode, uint pipeMode, uint maxInstances,
        uint outSize, uint inSize, uint timeout,
        ref SecurityAttributes attributes);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(
        Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint pid);

    /// <summary>
    /// A background thread serves one connection at a time forever: each pass creates a fresh pipe,
    /// waits, reads the wake byte, disconnects and disposes it before the next pass. Any error in a
    /// pass, including a failed pipe creation, is followed by a one-second pause so the loop does
    /// not spin.
    /// </summary>
    public static void StartServer()
    {
        try
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using var pipe = CreateServer();
                        pipe.WaitForConnection();
                        // The byte's value is ignored, and a client that closed early only throws
                        // here; the connection itself counts as the wake.
                        try { pipe.ReadByte(); } catch { }
                        pipe.Disconnect();
                        // Window calls must run on the UI thread, so the wake is posted there and
                        // the pipe thread goes straight back to waiting.
                        Dispatcher.UIThread.Post(() =>
                        {
                            try
                            {
                                // Only revive a window that already exists.
                                if ((Avalonia.Application.Current?.ApplicationLifetime
                                        as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } w)
                                    return;
                                // Show brings back a window hidden in the tray, a minimized one is
                                // restored, then Activate brings it forward.
                                w.Show();
                                if (w.WindowState == WindowState.Minimized)
                                    w.WindowState = WindowState.Normal;
                                w.Activate();
                            }
                            catch { }
                        });
                    }
                    catch { Thread.Sleep(1000); }
                }
            })
            { IsBackground = true, Name = "WakePipe" }.Start();
        }
        catch { }
    }

    /// <summary>
    /// On Windows the pipe is made with CreateNamedPipe so it can carry a custom security
    /// descriptor; elsewhere a plain single-instance inbound server with the same name is returned.
    /// </summary>
    private static NamedPipeServerStream CreateServer()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(
                Name, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.None);

        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User?.Value ?? throw new InvalidOperationException("No user SID");
        // Built for each pipe from the current user's SID; the S: part labels the pipe low
        // integrity with no-write-up, so the integrity check does not block a writer and the DACL
        // decides access.
        string descriptor = $"D:P(A;;GA;;;{user})(A;;GA;;;SY)S:(ML;;NW;;;LW)";
        // Revision 1 is the only SDDL revision; on failure the exception reaches the server loop,
        // which pauses and retries.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                descriptor, 1, out var raw, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            var attrs = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                SecurityDescriptor = raw,
                InheritHandle = false,
            };
            // One instance at most, with zero buffer sizes and timeout; the descriptor is copied
            // during creation, which is why raw can be freed in finally.
            var handle = CreateNamedPipe(
                $@"\\.\pipe\{Name}", 0x00000001, 0x00000008,
                1, 0, 0, 0, ref attrs);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
            // On success the stream owns the handle; if wrapping fails, the handle is disposed
            // before rethrowing so it does not leak.
            try { return new NamedPipeServerStream(PipeDirection.In, false, false, handle); }
            catch { handle.Dispose(); throw; }
        }
        finally { LocalFree(raw); }
    }

    /// <summary>Poke a running tray instance awake. True if one answered the pipe.</summary>
    public static bool Signal()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            // Waits up to 3000 ms; a timeout or any other error means no instance answered and
            // yields false.
            pipe.Connect(3000);
            // The running instance is granted the right to take the foreground before the byte is
            // sent, because Windows limits which processes may raise a window and this new launch
            // can pass that right on.
            if (OperatingSystem.IsWindows() &&
                GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint pid))
                AllowSetForegroundWindow(pid);
            // True once the byte is written; the window is raised later on the other process's UI
            // thread.
            pipe.WriteByte(1);
            pipe.Flush();
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// Best-effort wake for an already-running instance when a second copy was
/// started. Only used as a fallback when the pipe doesn't answer (an older
/// instance).
/// </summary>
internal static class SingleInstanceWake
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Bring an already-running instance of this app to the front.</summary>
    public static void Wake()
    {
        // Takes the first other process with the same name and a visible main window, restores it
        // and returns; if every copy is hidden in the tray, nothing happens.
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            var self = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(self.ProcessName))
            {
                if (p.Id == self.Id) continue;
                nint hwnd = p.MainWindowHandle;
                if (hwnd == nint.Zero) continue;   // window currently hidden (tray)
                const int SW_RESTORE = 9;          // restore if minimized / tray
                ShowWindow(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
                return;
            }
        }
        catch { }
    }
}
