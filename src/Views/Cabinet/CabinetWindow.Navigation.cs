/*
 * Builds the account area's screens on a route stack and runs their network loads off the UI
 * thread without letting stale results reach the window. Push, Pop and Reset change the stack and
 * call Render, which cancels the previous screen's token source, makes a new one and builds the
 * top route's screen. Loaders run through Fire on the thread pool and send results back with
 * Dispatcher posts: Ui checks the screen's token, while the service screens compare liveTag
 * against the tag they set. The constructor picks the first routes from the stored token and
 * environment switches, and can start a timed tour.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet;

internal partial class CabinetWindow : HbPage
{
    /// <summary>Full-screen image with zoom and save.</summary>
    private Control NewsViewerScreen(byte[] bytes, string title, string newsId)
    {
        // An empty title falls back to a localized label; the screen's back action pops the stack.
        var s = CabKit.Screen(title == "" ? L("hb_cab_news_item") : title, null, Pop);
        // The bitmap stays null if decoding throws, so bad or empty bytes show a notice instead of
        // the viewer.
        Bitmap? bmp = null;
        try
        {
            using var ms = new System.IO.MemoryStream(bytes);
            bmp = new Bitmap(ms);
            // Render builds a new screen for every route change, so a detached viewer is done.
            s.Root.DetachedFromVisualTree += (_, _) => bmp?.Dispose();
        }
        catch { }

        if (bmp == null)
        {
            s.Body.Children.Add(CabKit.Line(L("hb_cab_img_broken"), 15, false, false));
        }
        else
        {
            // Zoom state is held in this local, which the button handlers capture.
            double scale = 1.0;
            Image img = new()
            {
                Source = bmp, Stretch = Stretch.Uniform, Height = 420,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
            };
            // Each step multiplies the scale and clamps it to 1–5. For example, three presses of +
            // from 1 give 1.25, 1.5625 and then 1.953125, while − at 1 stays at 1.
            void Zoom(double f)
            {
                scale = System.Math.Clamp(scale * f, 1.0, 5.0);
                img.RenderTransform = new ScaleTransform(scale, scale);
            }
            // The clipping frame keeps the enlarged image inside the rounded border rather than
            // over the buttons.
            var frame = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true,
                                     Background = new SolidColorBrush(Color.FromUInt32(0xFF000000), 1), Child = img,
                                     HorizontalAlignment = HorizontalAlignment.Stretch };
            s.Body.Children.Add(frame);

            // Three columns hold −, reset and +, with the wider middle column for the reset label.
            Grid row = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,1.5*,*"), ColumnSpacing = 8,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var zOut = CabKit.CabButton("−", false, false, () => Zoom(1 / 1.25));
            var zReset = CabKit.CabButton(L("hb_cab_zoom_reset"), false, false, () =>
            {
                // Reset clears the transform outright rather than applying a 1× scale.
                scale = 1; img.RenderTransform = null;
            });
            var zIn = CabKit.CabButton("+", false, false, () => Zoom(1.25));
            Grid.SetColumn(zReset, 1); Grid.SetColumn(zIn, 2);
            row.Children.Add(zOut); row.Children.Add(zReset); row.Children.Add(zIn);
            s.Body.Children.Add(row);

            // Saving writes the original bytes as received, without re-encoding the bitmap.
            var save = CabKit.CabButton(L("hb_cab_download"), false, false, () =>
            {
                // The picker must be opened on the UI thread.
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        var p = StorageProvider;
                        var fn = p.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                        {
                            Title = L("hb_cab_download"),
                            SuggestedFileName = "telrirel-news-" + (newsId != "" ? newsId
                                                : DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()) + ".jpg"
                        });
                        var f = await fn;
                        // A cancelled picker returns null and ends quietly with no toast.
                        if (f == null) return;
                        await using var st = await f.OpenWriteAsync();
                        await st.WriteAsync(bytes);
                        Dispatcher.UIThread.Post(() => CabKit.Toast(Host, L("hb_cab_saved"), false));
                    }
                    catch
                    {
                        Dispatcher.UIThread.Post(() => CabKit.Toast(Host, L("hb_cab_save_failed"), false));
                    }
                });
            });
            s.Body.Children.Add(save);
        }
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_close"), true, false, Pop));
        return s.Root;
    }

    private Control ServicesScreen(CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_services_title"), L("hb_cab_services_sub"), Pop);
        s.SetBusy(true);
        object tag = new();
        // A new tag marks this load as current; the result is dropped if a later load has replaced
        // liveTag.
        liveTag = tag;
        var tok = token;
        // The session token is captured now, so the request uses the value that was current when
        // the screen was built.
        Fire(() => LoadServices(s, tag, tok));
        return s.Root;
    }

    private Control ServiceDetailScreen(string usi, CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_service_title"), null, Pop);
        s.SetBusy(true);
        object tag = new();
        liveTag = tag;
        var tok = token;
        Fire(async () =>
        {
            HbApiResult res = await HbApiClient.Request("GET", "services/" + usi, null, tok);
            // The response is handled on the UI thread, as an async lambda whose exceptions are
            // caught below so none escapes.
            Dispatcher.UIThread.Post(async () =>
            {
                // A later screen load has replaced the tag, or Render has left this screen, so this
                // response is stale and ignored.
                if (liveTag != tag || ct.IsCancellationRequested) return;
                s.SetBusy(false);
                try
                {
                    // A 401 ends the session with the "expired" toast and returns to login.
                    if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                    if (!res.Success)
                    {
                        await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed"));
                        return;
                    }
                    // The detail builder replaces this loading screen in the host.
                    BuildServiceDetail(s, JObj(res.Data), usi, ct);
                }
                catch { await CabKit.ErrorDialog(Host, L("hb_cab_request_failed")); }
            });
        });
        return s.Root;
    }

    /// <summary>Replaces the loading screen with the service card, its subscription link and actions.</summary>
    private void BuildServiceDetail(CabKit.ScreenRef s, JsonObject item, string usi, CancellationToken ct)
    {
        string label = JStr(item, "custom_label");
        if (label == "")
        {
            // Falls back to the name fields, then to "US #" plus the id, so usi "101" gives "US
            // #101".
            label = JStr(item, "name", "service_name");
            if (label == "") label = "US #" + usi;
        }
        // The title and its icon come from the label.
        var (title, icon) = ServiceTitle(label);
        var screen = CabKit.Screen(title, null, Pop, icon);
        // The list is copied first because removing children while enumerating the live collection
        // would throw.
        foreach (Control child in s.Body.Children.ToList())
        {
            s.Body.Children.Remove(child);
            screen.Body.Children.Add(child);
        }
        // The new screen replaces the loading screen directly; the route stack is left unchanged.
        host.Child = screen.Root;
        StackPanel body = screen.Body;

        var info = CabKit.Card(L("hb_cab_info"), null);
        info.Inner.Children.Add(CabKit.Line(L("hb_cab_service_id", JStr(item, "usi")), 15, false, false));
        info.Inner.Children.Add(CabKit.Line(JStr(item, "icon") + " " + JStr(item, "status_label"), 16, true, false));
        if (JStr(item, "expire") != "")
            info.Inner.Children.Add(CabKit.Line(L("hb_cab_paid_till", JStr(item, "expire")), 15, false, false));
        body.Children.Add(info.Root);
        body.Children.Add(CabKit.CabButton(L("hb_cab_rename"), true, false, () => Rename(ct, item, usi)));

        string subUrl = JStr(item, "subscription_url");
        // The subscription's display name uses the custom label, otherwise the "title" field,
        // which differs from the name fields used for the header.
        string subRemarks = JStr(item, "custom_label");
        if (subRemarks == "") subRemarks = JStr(item, "title");
        // The add, copy and QR actions appear only when the service has a subscription URL.
        if (subUrl != "")
        {
            var sub = CabKit.Card(L("hb_cab_suburl"), null);
            sub.Inner.Children.Add(new TextBlock { Text = subUrl, FontSize = 13, Foreground = CabKit.Snow, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(sub.Root);
            body.Children.Add(CabKit.CabButton(L("hb_cab_add_vpn"), false, false, () => ImportSubscription(subUrl, subRemarks)));
            body.Children.Add(CabKit.CabButton(L("hb_cab_copy_link"), true, false, () => Copy(subUrl)));
            body.Children.Add(CabKit.CabButton(L("hb_cab_show_qr"), true, false, () => PostQr(subUrl)));
        }
        else
        {
            var sub = CabKit.Card(L("hb_cab_suburl"), null);
            sub.Inner.Children.Add(CabKit.Line(L("hb_cab_no_url"), 15, false, false));
            body.Children.Add(sub.Root);
        }

        var how = CabKit.Card(L("hb_cab_how"), null);
        how.Inner.Children.Add(CabKit.Line(L("hb_cab_how_steps"), 15, false, false));
        body.Children.Add(how.Root);
        body.Children.Add(CabKit.CabButton(L("hb_cab_delete_service"), false, true, () => Delete(ct, usi)));
        body.Children.Add(CabKit.CabButton(L("hb_cab_to_services"), true, false, Pop));

        // With HB_CAB_QR=1 the QR opens automatically; it is posted so that it runs after this
        // method has finished building the screen.
        if (Environment.GetEnvironmentVariable("HB_CAB_QR") == "1" && subUrl != "")
            Dispatcher.UIThread.Post(() => PostQr(subUrl));
    }

    private static string L(string key, params object[] args) => T.S(key, args);

    public CabinetWindow(MainWindow main)
    {
        this.main = main;
        // The window background and the gradient use the same top colour, so the page reads as one
        // dark surface.
        Background = new SolidColorBrush(Color.FromUInt32(0xFF05070B), 1);
        Border outer = new()
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromUInt32(0xFF05070B), 0), new GradientStop(Color.FromUInt32(0xFF0A0C11), 0.45), new GradientStop(Color.FromUInt32(0xFF150809), 1.0) }
            },
            Child = host
        };
        Content = outer;
        // The token is read once here; later sign-in and sign-out overwrite this field.
        token = session.Token;
        // Abort in-flight screen loads when the page is left — a cancelled load must not paint onto a newer screen.
        DetachedFromVisualTree += (_, _) => screenCts?.Cancel();
        // The route name is trimmed and lower-cased before matching, so " Services " selects the
        // services screen.
        string route = System.Environment.GetEnvironmentVariable("HB_CAB_ROUTE")?.Trim().ToLowerInvariant() ?? "";
        bool tour = System.Environment.GetEnvironmentVariable("HB_CAB_TOUR") == "1";
        // Demo API with a tour or a deep link: use a placeholder session token when none is stored.
        if (HbApiClient.Demo && (tour || !string.IsNullOrWhiteSpace(route)))
        {
            // A stored token is kept; the "demo" value is used only when there is none.
            if (string.IsNullOrWhiteSpace(token)) token = "demo";
        }
        if (!string.IsNullOrWhiteSpace(route))
        {
            // Deep-link into a screen: HB_CAB_ROUTE=register|services|detail|…
            stack.Add(new CabRoute.Dashboard());
            CabRoute? deep = DeepRoute(route);
            if (deep != null) stack.Add(deep);
        }
        else
        {
            // A blank or whitespace token opens login; any other token opens the dashboard.
            stack.Add(string.IsNullOrWhiteSpace(token) ? new CabRoute.Login() : new CabRoute.Dashboard());
        }
        Render();

        if (tour) // visit each screen in turn
        {
            // Nine routes are pushed one per 7-second tick, so the last push comes at about 63 s
            // and the tenth tick stops the timer. Each push stacks on the previous one, so Pop
            // walks back through the whole tour.
            CabRoute[] seq =
            {
                new CabRoute.Services(), new CabRoute.ServiceDetail("101"),
                new CabRoute.Plans(),
                new CabRoute.Balance(), new CabRoute.Payments(), new CabRoute.Notifications(),
                new CabRoute.Referrals(), new CabRoute.Help(),
                new CabRoute.News()
            };
            int i = 0;
            var tick = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(7) };
            tick.Tick += (_, _) => { if (i < seq.Length) Push(seq[i++]); else tick.Stop(); };
            tick.Start();
        }
    }

    /// <summary>
    /// Returns null for any name not listed. "detail" always opens service "101".
    /// </summary>
    private static CabRoute? DeepRoute(string name) => name switch
    {
        "login" => new CabRoute.Login(),
        "register" => new CabRoute.Register(),
        "reset" => new CabRoute.ResetStart(),
        "telegram" => new CabRoute.Telegram(),
        "legacy" => new CabRoute.Legacy(),
        "dashboard" => new CabRoute.Dashboard(),
        "services" => new CabRoute.Services(),
        "detail" => new CabRoute.ServiceDetail("101"),
        "plans" => new CabRoute.Plans(),
        "balance" => new CabRoute.Balance(),
        "payments" => new CabRoute.Payments(),
        "notifications" => new CabRoute.Notifications(),
        "referrals" => new CabRoute.Referrals(),
        "help" => new CabRoute.Help(),
        "news" => new CabRoute.News(),
        _ => null
    };

    private void Push(CabRoute r)
    {
        stack.Add(r);
        Render();
    }

    /// <summary>The screen last shown through the ScreenRef overload of Push.</summary>
    private CabKit.ScreenRef? S;

    /// <summary>Shows a screen built outside the route switch; the route stack is left unchanged.</summary>
    private void Push(CabKit.ScreenRef s)
    {
        S = s;
        host.Child = s.Root;
    }

    private void Pop()
    {
        // The bottom route is never removed, so Render's stack[^1] always has a route to show.
        if (stack.Count > 1)
        {
            stack.RemoveAt(stack.Count - 1);
            Render();
        }
    }

    private void Reset(CabRoute r)
    {
        // Clearing discards all history, so Pop cannot return to pre-login or pre-logout screens.
        stack.Clear();
        stack.Add(r);
        Render();
    }

    private void Render()
    {
        // Cancel loading the screen being left — its callbacks must not populate this new screen.
        screenCts?.Cancel();
        // Every render gets a new source; the screen builders and their loaders receive this token
        // and lose it on the next render.
        screenCts = new CancellationTokenSource();
        CancellationToken ct = screenCts.Token;
        CabRoute route = stack[^1];
        Control page;
        try
        {
            // Any route without its own case falls back to the login screen.
            page = route switch
            {
                CabRoute.Login => LoginScreen(),
                CabRoute.Register => RegisterScreen(),
                CabRoute.RegisterVerify v => RegisterVerifyScreen(v.Email),
                CabRoute.ResetStart => ResetStartScreen(),
                CabRoute.ResetFinish r => ResetFinishScreen(r.Email),
                CabRoute.Telegram => TelegramScreen(ct),
                CabRoute.Legacy => LegacyScreen(),
                CabRoute.BindEmailFresh => BindEmailScreen(),
                CabRoute.BindVerify b => BindVerifyScreen(b.Email),
                CabRoute.Dashboard => DashboardScreen(ct),
                CabRoute.Services => ServicesScreen(ct),
                CabRoute.ServiceDetail d => ServiceDetailScreen(d.Usi, ct),
                CabRoute.Plans => PlansScreen(ct),
                CabRoute.Balance => BalanceScreen(ct),
                CabRoute.Payments => PaymentsScreen(ct),
                CabRoute.TopUpRu => TopUpScreen(),
                CabRoute.Notifications => NotificationsScreen(ct),
                CabRoute.Referrals => ReferralsScreen(ct),
                CabRoute.Help => HelpScreen(ct),
                CabRoute.News => NewsScreen(ct),
                CabRoute.NewsViewer n => NewsViewerScreen(n.Bytes, n.Title, n.NewsId),
                _ => LoginScreen()
            };
        }
        catch
        {
            // A malformed response must end in a screen, never a silent blank or exit.
            CabKit.ScreenRef fb = CabKit.Screen("TelriRel", null, Pop);
            fb.Body.Children.Add(CabKit.Line(L("hb_cab_request_failed"), 15, false, false));
            page = fb.Root;
        }
        host.Child = page;
    }

    private void OnLoggedIn()
    {
        // The token is re-read from the session, because the sign-in flow stores it there.
        token = session.Token;
        // A sign-in that left no token goes back to login rather than to the dashboard.
        if (string.IsNullOrWhiteSpace(token)) { Reset(new CabRoute.Login()); return; }
        session.LoginDone = true;
        Reset(new CabRoute.Dashboard());
    }

    private void OnSessionLost(bool expired)
    {
        // Both the field and the stored session are cleared before the reset, so the login screen
        // starts without a token.
        token = null;
        session.Clear();
        if (expired) CabKit.Toast(Host, L("hb_cab_session_expired"), false);
        Reset(new CabRoute.Login());
    }

    private void OnLogout()
    {
        // The old token is captured before clearing, because the server logout call needs it.
        string? old = token;
        token = null;
        session.Clear();
        if (!string.IsNullOrWhiteSpace(old))
            Fire(async () => { try { await HbApiClient.Request("POST", "auth/logout", null, old); } catch { } });
        Reset(new CabRoute.Login());
    }

    // ---------- Helpers ----------

    /// <summary>Adds a subscription into the desktop client and reports the outcome on the panel.</summary>
    private void ImportSubscription(string url, string remarks)
    {
        CabKit.Toast(Host, L("hb_cab_importing"), false);
        Fire(async () =>
        {
            int imported = 0;
            // A thrown import counts as zero imported items, so any exception reports failure.
            try { imported = await main.ImportSubscriptionAsync(url, remarks); } catch { }
            string msg = imported > 0 ? L("hb_cab_added_vpn") : L("hb_cab_add_vpn_failed");
            Dispatcher.UIThread.Post(() => CabKit.Toast(Host, msg, false));
        });
    }

    /// <summary>Returns to the main desktop client window (servers are managed there).</summary>
    private void OpenMainVpn() => GoBack();

    private static void Fire(System.Func<Task> f)
    {
        // Exceptions are written to stderr as "cab: " plus the type name and message; a failure
        // while logging is also swallowed. The work runs on the thread pool, so callers must post
        // any UI changes.
        Task.Run(async () => { try { await f(); } catch (System.Exception ex) { try { System.Console.Error.WriteLine("cab: " + ex.GetType().Name + ": " + ex.Message); } catch { } } });
    }

    /// <summary>Silent refresh every <see cref="BalanceRefreshInterval"/> while the money screen is open.</summary>
    private static void RepeatBalanceRefresh(CancellationToken ct, System.Func<Task> refresh)
    {
        Fire(async () =>
        {
            // The first refresh happens only after one full interval, not immediately.
            while (!ct.IsCancellationRequested)
            {
                // Cancelling during the wait ends the loop without an exception.
                try { await Task.Delay(BalanceRefreshInterval, ct); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;
                // An exception from refresh leaves the loop, and Fire logs it, so refreshing
                // stops.
                await refresh();
            }
        });
    }

    /// <summary>The single UI mutator for an async screen load. A superseded load is ignored, so a slow
    /// response can never overwrite a newer screen.</summary>
    private void Ui(CancellationToken ct, Action a)
    {
        // The token is checked before posting and again on the UI thread, because the screen can
        // be left between the two checks.
        if (ct.IsCancellationRequested) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (!ct.IsCancellationRequested) a();
        });
    }

    // Dialog wrappers that are cancellation- and safety-aware: they must never throw into an async void
    // handler (that would hard-crash the process), and they drop after the screen was left.
    private Task Say(CancellationToken ct, string msg)
    {
        // When the screen is already left, no dialog appears and an already completed task is
        // returned.
        if (ct.IsCancellationRequested) return Task.CompletedTask;
        return Dispatcher.UIThread.InvokeAsync(() => CabKit.ErrorDialog(Host, msg));
    }

    private Task<bool> Ask(CancellationToken ct, string title, string message, string confirmLabel)
    {
        // The source lets the caller await the answer while the dialog itself is started on the UI
        // thread.
        var tcs = new TaskCompletionSource<bool>();
        if (ct.IsCancellationRequested) { tcs.SetResult(false); return tcs.Task; }
        Dispatcher.UIThread.Post(async () =>
        {
            // The dialog counts as declined (false) if the screen was left before it opened or if
            // it throws; TrySetResult makes sure only one outcome is ever set.
            try { if (ct.IsCancellationRequested) tcs.TrySetResult(false); else tcs.TrySetResult(await CabKit.ConfirmDialog(Host, title, message, confirmLabel)); }
            catch { tcs.TrySetResult(false); }
        });
        return tcs.Task;
    }

    private Task<string?> AskText(CancellationToken ct, string title, string? initial, string? hint, string confirmLabel)
    {
        var tcs = new TaskCompletionSource<string?>();
        // A left screen or a failing dialog yields null, which callers receive the same way as a
        // cancelled prompt.
        if (ct.IsCancellationRequested) { tcs.SetResult(null); return tcs.Task; }
        Dispatcher.UIThread.Post(async () =>
        {
            try { if (ct.IsCancellationRequested) tcs.TrySetResult(null); else tcs.TrySetResult(await CabKit.TextDialog(Host, title, initial, hint, confirmLabel)); }
            catch { tcs.TrySetResult(null); }
        });
        return tcs.Task;
    }
}
