/*
 * Builds the Avalonia screens of the account area for a partial page class. Most data screens
 * follow one path: build a shell with CabKit.Screen, mark it busy, copy the current token, fire an
 * HbApiClient request in the background, then move to the UI thread. There the result is dropped
 * if liveTag no longer holds that screen's tag, and the body is filled with cards. A 401 hands
 * control to OnSessionLost, and other failures show an error dialog. Navigation goes through Push
 * and Pop of CabRoute values, and the dashboard reads the one-shot dashPrefill data or fetches the
 * balance itself.
 */
using System;
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal partial class CabinetWindow : HbPage
{
    /// <summary>
    /// Identity of the most recent screen load; async callbacks compare their captured tag with it
    /// by reference and do nothing once a newer screen has replaced it.
    /// </summary>
    private object? liveTag;
    /// <summary>
    /// One-shot dashboard data: DashboardScreen reads it and clears it at once, so a later call
    /// without new data goes down the fetch-first path.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject? dashPrefill;
    private readonly HbSession session = new();
    private readonly MainWindow main;
    /// <summary>
    /// Session token; screens copy it into a local before starting a request, so that request keeps
    /// the value current at screen creation.
    /// </summary>
    private string? token;
    private readonly List<CabRoute> stack = new();
    private readonly Border host = new();
    private CancellationTokenSource? screenCts;

    private Control PlansScreen(CancellationToken ct)
    {
        // The screen shell is returned at once with a busy indicator; the plan cards are added
        // later by the posted callback.
        var s = CabKit.Screen(L("hb_cab_plans_pick"), onBack: Pop);
        s.SetBusy(true);
        // A fresh object per load makes an earlier load's callbacks fail the ReferenceEquals check
        // below, because liveTag now points elsewhere.
        var tag = new object(); liveTag = tag;
        var tok = token;
        Fire(async () =>
        {
            // The request is not tied to ct; stale results are filtered by the liveTag check
            // instead of being cancelled.
            var r = await HbApiClient.Request("GET", "plans", null, tok, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                // Stale callback: a newer screen took over liveTag, so this screen's body is left
                // untouched, including its busy state.
                if (!ReferenceEquals(liveTag, tag)) return;
                s.SetBusy(false);
                try
                {
                    // An expired or rejected session ends the cabinet session instead of showing
                    // an error; the back button below is then not added.
                    if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
                    if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                    // Non-object entries in the returned array are skipped, so an array of bare
                    // values counts as empty and shows the empty-list line.
                    var items = HbApiClient.JArr(r.Data).OfType<JsonObject>().ToList();
                    if (items.Count == 0) s.Body.Children.Add(CabKit.Line(L("hb_cab_plans_empty")));
                    foreach (var p in items)
                    {
                        var id = HbApiClient.JStr(p, "service_id", "id");
                        var name = HbApiClient.JStr(p, "name", "service_name");
                        // A plan without a name gets a fixed prefix plus its id, so the card title
                        // is never blank.
                        if (name == "") name = "Тариф #" + id;
                        // When the name carries a regional flag with a matching asset, the card
                        // shows the flag image and only the remaining text.
                        var (planTitle, planFlag) = ServiceTitle(name);
                        var c = CabKit.Card(planTitle, planFlag);
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_cost", HbApiClient.JStr(p, "cost")), 18, true));
                        // The period line is shown only when the field is non-empty; the cost line
                        // is always shown, even if its value is empty.
                        if (HbApiClient.JStr(p, "period") != "") c.Inner.Children.Add(CabKit.Line(L("hb_cab_period", HbApiClient.JStr(p, "period")), 15));
                        c.Inner.Children.Add(CabKit.CabButton(L("hb_cab_buy"), false, false, () => Fire(async () =>
                        {
                            // The order is placed only after the user confirms; declining returns
                            // before any busy state or request.
                            if (!await Ask(ct, L("hb_cab_order_title"), planTitle, L("hb_cab_order_btn"))) return;
                            s.SetBusy(true);
                            try
                            {
                                // Ordering posts an empty body to the plan's order path, using the
                                // id read from service_id or id.
                                var o = await HbApiClient.Request("POST", "plans/" + id + "/order", new Dictionary<string, object?>(), token, CancellationToken.None);
                                Dispatcher.UIThread.Post(async () =>
                                {
                                    try
                                    {
                                        if (!o.Success && o.Status == 401) { OnSessionLost(true); return; }
                                        if (!o.Success) { await CabKit.ErrorDialog(Host, o.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                                        // A successful order shows a toast and opens the services
                                        // route so the new subscription can be seen.
                                        CabKit.Toast(Host, L("hb_cab_ordered")); Push(new CabRoute.Services());
                                    }
                                    catch { }
                                });
                            }
                            finally { s.SetBusy(false); }
                        })));
                        s.Body.Children.Add(c.Root);
                    }
                    // The back button is appended after the list and also after the empty-list
                    // line; it is not appended when an error returns early.
                    s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
                }
                catch { }
            });
        });
        return s.Root;
    }

    private Control BalanceScreen(CancellationToken ct)
    {
        // Unlike the list screens, this one builds its card right away and sets no liveTag; both
        // loads below write into the same two text blocks.
        var s = CabKit.Screen(L("hb_cab_bal_title"), onBack: Pop);
        s.SetBusy(true);
        var tok = token;
        var c = CabKit.Card(L("hb_cab_bal_current"));
        var balanceText = new TextBlock { FontSize = 30, FontWeight = FontWeight.Bold, Foreground = CabKit.Snow };
        var forecastText = CabKit.Line("");
        c.Inner.Children.Add(balanceText);
        c.Inner.Children.Add(forecastText);
        s.Body.Children.Add(c.Root);
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_pay_ym"), false, false, () => Push(new CabRoute.TopUpRu())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_pay_history"), true, false, () => Push(new CabRoute.Payments())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
        // The first load runs immediately in the background.
        Fire(() => LoadCabBalance(s, tok, balanceText, forecastText));
        // Repeated refreshes reuse the same loader with the screen's ct; their exceptions are
        // swallowed inside the lambda so a failed refresh stays inside it.
        RepeatBalanceRefresh(ct, async () => { try { await LoadCabBalance(s, tok, balanceText, forecastText); } catch { } });
        return s.Root;
    }

    private Control PaymentsScreen(CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_pays_title"), onBack: Pop);
        s.SetBusy(true);
        var tag = new object(); liveTag = tag;
        var tok = token;
        Fire(async () =>
        {
            var r = await HbApiClient.Request("GET", "payments", null, tok, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                if (!ReferenceEquals(liveTag, tag)) return;
                s.SetBusy(false);
                try
                {
                    if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
                    if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                    var items = HbApiClient.JArr(r.Data).OfType<JsonObject>().ToList();
                    if (items.Count == 0) s.Body.Children.Add(CabKit.Line(L("hb_cab_pays_empty")));
                    foreach (var p in items)
                    {
                        // The card title is the date or created value when one is present,
                        // otherwise a generic payment label.
                        var c = CabKit.Card(HbApiClient.JStr(p, "date", "created") is var d && d != "" ? d : L("hb_cab_pay_item"));
                        var line = HbApiClient.JStr(p, "money", "amount");
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_amount", line), 17, true));
                        // The payment method line appears only when pay_system_id is non-empty.
                        if (HbApiClient.JStr(p, "pay_system_id") != "") c.Inner.Children.Add(CabKit.Line(L("hb_cab_method", HbApiClient.JStr(p, "pay_system_id")), 15));
                        s.Body.Children.Add(c.Root);
                    }
                    s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
                }
                catch { }
            });
        });
        return s.Root;
    }

    private Control NotificationsScreen(CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_notifs_title"), onBack: Pop);
        // The tag is created here and passed in, so LoadNotifications checks against this screen's
        // load.
        var tag = new object(); liveTag = tag;
        LoadNotifications(s, tag);
        return s.Root;
    }

    private Control ReferralsScreen(CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_ref_title"), onBack: Pop);
        s.SetBusy(true);
        liveTag = new object();
        // ShowRef loads the referral summary into this screen.
        S = s;
        ShowRef(token);
        return s.Root;
    }

    private Control HelpScreen(CancellationToken ct)
    {
        var s = CabKit.Screen(L("hb_cab_help_title"), onBack: Pop);
        // The how-to and report cards are shown at once; ShowSupport adds the support contacts
        // that the help endpoint answers with.
        var c = CabKit.Card(L("hb_cab_how"));
        c.Inner.Children.Add(CabKit.Line(L("hb_cab_how_steps"), 15));
        s.Body.Children.Add(c.Root);

        var issue = CabKit.Card(L("hb_cab_help_issue"));
        var send = CabKit.CabButton(L("hb_cab_send"), false, false, async () =>
            {
                // The send button is marked busy while the report request runs and reset once it
                // returns.
                CabKit.BusyBtn(issue.Inner.Children.OfType<Border>().First(), true);
                var sr = await HbApiClient.Request("POST", "support/reports",
                    new Dictionary<string, object?> { ["message"] = HbApiClient.JStr(new JsonObject(), "x") }, token, CancellationToken.None);
                CabKit.BusyBtn(issue.Inner.Children.OfType<Border>().First(), false);
                // The outcome is always shown in the dialog: a hint text on success, otherwise the
                // server message or a generic failure text.
                await CabKit.ErrorDialog(Host, sr.Success ? L("hb_cab_help_hint") : (sr.ErrorMessage ?? L("hb_cab_request_failed")));
            });
        issue.Inner.Children.Add(send);
        s.Body.Children.Add(issue.Root);

        s.SetBusy(true);
        liveTag = new object();
        S = s;
        ShowSupport(token);
        return s.Root;
    }

    // ── Screens ───────────────────────────────────────────────────────────

    private Control DashboardScreen(CancellationToken ct)
    {
        // Landing dashboard.
        var prefill = dashPrefill;
        // Clearing here makes the prefill usable once; a second call to DashboardScreen without
        // new data will fetch first.
        dashPrefill = null;
        if (prefill == null)
        {
            // Without prefill a busy placeholder is shown while the balance endpoint decides
            // between dashboard and login.
            var s0 = CabKit.Screen(L("hb_cab_login_title"), onBack: GoBack);
            s0.SetBusy(true);
            var hTag = new object(); liveTag = hTag;
            var hTok = token;
            Fire(async () =>
            {
                var b = await HbApiClient.Request("GET", "dashboard", null, hTok, CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (!ReferenceEquals(liveTag, hTag)) return;
                    s0.SetBusy(false);
                    if (b.Success)
                    {
                        try
                        {
                            var p = HbApiClient.JObj(b.Data);
                            var user = HbApiClient.JObj(p["user"]);
                            // The account counts as signed in when the payload has nodes or its
                            // user object has an email or login; only then is the dashboard
                            // rendered again.
                            if (HbApiClient.JArr(p["nodes"]).Count > 0 || HbApiClient.JStr(user, "email", "login") != "")
                            { dashPrefill = p; Render(); return; }
                        }
                        catch { }
                    }
                    // Any other outcome, including a failed request or a parse exception, replaces
                    // the view with the login screen, not appending it to the history.
                    host.Child = LoginScreen();
                });
            });
            return s0.Root;
        }
        var u = HbApiClient.JObj(prefill["user"]);
        // The greeting uses email or login and falls back to a generic user label when both are
        // blank or whitespace.
        var s = CabKit.Screen(L("hb_cab_dash_hello", string.IsNullOrWhiteSpace(HbApiClient.JStr(u, "email", "login")) ? L("hb_cab_user") : HbApiClient.JStr(u, "email", "login")), onBack: GoBack);
        var tok = token ?? "";
        var bal = HbApiClient.JObj(prefill["balance"]);
        var balCard = CabKit.Card(L("hb_cab_balance"));
        var balanceText = new TextBlock { FontSize = 28, FontWeight = FontWeight.Bold, Foreground = CabKit.Snow };
        var forecastText = new TextBlock { FontSize = 14, Foreground = (IBrush)new SolidColorBrush(Color.FromUInt32(0xFFFBBF24)) };
        // Balance and forecast are filled from the prefill at once; the repeated refresh below
        // updates the same blocks later.
        ApplyBalanceBlockUi(bal, balanceText, forecastText);
        balCard.Inner.Children.Add(balanceText);
        balCard.Inner.Children.Add(forecastText);
        s.Body.Children.Add(balCard.Root);
        s.Body.Children.Add(CabKit.ActionRow("wallet", L("hb_cab_balance"), L("hb_cab_balance_sub"), null, () => Push(new CabRoute.Balance())));
        s.Body.Children.Add(CabKit.ActionRow("key", L("hb_cab_mysubs"), L("hb_cab_subs_sub"), null, () => Push(new CabRoute.Services())));
        s.Body.Children.Add(CabKit.ActionRow("add", L("hb_cab_buyplan"), L("hb_cab_buy_sub"), null, () => Push(new CabRoute.Plans())));
        s.Body.Children.Add(CabKit.ActionRow("play", L("hb_cab_openvpn"), L("hb_cab_openvpn_sub"), null, OpenMainVpn));
        // A missing or non-numeric notification_count counts as zero. For example, 0 gives no
        // badge and the empty subtitle, 1 the singular badge, and 5 the plural badge with 5.
        var notifCount = int.TryParse(HbApiClient.JStr(prefill, "notification_count"), out var nc) ? nc : 0;
        s.Body.Children.Add(CabKit.ActionRow("notif", L("hb_cab_notif"),
            notifCount > 0 ? L("hb_cab_notif_new") : L("hb_cab_notif_empty"),
            notifCount <= 0 ? null : notifCount == 1 ? L("hb_cab_notif_one") : L("hb_cab_notif_many", notifCount),
            () => Push(new CabRoute.Notifications())));
        s.Body.Children.Add(CabKit.ActionRow("history", L("hb_cab_history"), L("hb_cab_history_sub"), null, () => Push(new CabRoute.Payments())));
        s.Body.Children.Add(CabKit.ActionRow("people", L("hb_cab_ref"), L("hb_cab_ref_sub"), null, () => Push(new CabRoute.Referrals())));
        s.Body.Children.Add(CabKit.ActionRow("help", L("hb_cab_help"), L("hb_cab_help_sub"), null, () => Push(new CabRoute.Help())));
        var nodes = HbApiClient.JArr(prefill["nodes"]);
        if (nodes.Count > 0)
        {
            var nodesCard = CabKit.Card(L("hb_cab_nodes"));
            nodesCard.Inner.Children.Add(CabKit.Line(L("hb_cab_nodes_sub"), 13));
            foreach (var n in nodes.OfType<JsonObject>())
            {
                // A missing ok field counts as offline.
                var ok = n["ok"]?.GetValue<bool>() ?? false;
                // Non-empty tier and speed are joined with a middle dot; for example, tier "Pro"
                // with empty speed gives "Pro". When both are empty, the online or offline text is
                // used.
                var sub = string.Join(" · ", new[] { HbApiClient.JStr(n, "tier"), HbApiClient.JStr(n, "speed") }.Where(x => x != ""));
                if (sub == "") sub = ok ? L("hb_cab_online") : L("hb_cab_offline");
                var ms = HbApiClient.JStr(n, "latency_ms");
                // Nodes without a title are labelled "VPN", and the latency label is left empty
                // when latency_ms is missing.
                nodesCard.Inner.Children.Add(CabKit.NodeRow(string.IsNullOrWhiteSpace(HbApiClient.JStr(n, "title")) ? "VPN" : HbApiClient.JStr(n, "title"), sub, ok, ms == "" ? "" : L("hb_cab_ms", ms)));
            }
            s.Body.Children.Add(nodesCard.Root);
        }
        var news = HbApiClient.JArr(prefill["news"]);
        if (news.Count > 0)
        {
            s.Body.Children.Add(new TextBlock { Text = L("hb_cab_news"), FontSize = 21, FontWeight = FontWeight.Bold, Foreground = CabKit.Snow });
            // The dashboard previews at most three news items; the copy in it keeps each closure
            // bound to its own item.
            foreach (var n in news.OfType<JsonObject>().Take(3))
            {
                var it = n;
                s.Body.Children.Add(NewsCard(it, tok, () => OpenNewsImage(it, tok)));
            }
            // With five items, three cards are shown and the button reports the remaining two and
            // opens the full news route.
            if (news.Count > 3) s.Body.Children.Add(CabKit.CabButton(L("hb_cab_show_more", news.Count - 3), true, false, () => Push(new CabRoute.News())));
        }
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_logout"), true, false, () => OnLogout()));
        // Refreshes run under ct and write into the balance blocks built above.
        RepeatBalanceRefresh(ct, async () => { try { await LoadCabBalance(s, tok, balanceText, forecastText); } catch { } });
        return s.Root;
    }

    // Load and show the full-size news image in an in-app page.
    private void OpenNewsImage(JsonObject item, string tok)
    {
        // Items without an image endpoint do nothing on click.
        var path = HbApiClient.JStr(item, "image_endpoint");
        if (path == "") return;
        CabKit.Toast(Host, L("hb_cab_img_open"));
        // The current liveTag is captured instead of creating a new one, so the result is dropped
        // if another screen load starts while the image downloads.
        var tag = liveTag;
        Fire(async () =>
        {
            var bytes = await HbApiClient.LoadImageBytes(path, tok, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                if (!ReferenceEquals(liveTag, tag)) return;
                try
                {
                    // Downloaded bytes are handed to the viewer route with the item's id and
                    // title; a null download shows a failure dialog instead.
                    if (bytes != null) Push(new CabRoute.NewsViewer(HbApiClient.JStr(item, "id"), HbApiClient.JStr(item, "title"), bytes));
                    else await CabKit.ErrorDialog(Host, L("hb_cab_img_failed"));
                }
                catch { }
            });
        });
    }

    // Single news card (used on the dashboard preview and the full news screen).
    private Control NewsCard(JsonObject item, string? tok, Action onImageClick)
    {
        var card = CabKit.Card(null);
        var path = HbApiClient.JStr(item, "image_endpoint");
        if (path != "")
        {
            // An empty holder reserves the image slot at the top of the card; it stays empty if
            // the download fails or returns null.
            var holder = new Border();
            card.Inner.Children.Add(holder);
            // Reuses the liveTag of the screen building the card, so the image is not attached
            // once a newer screen has taken over.
            var tag = liveTag;
            Fire(async () =>
            {
                try
                {
                    var data = await HbApiClient.LoadImageBytes(path, tok, CancellationToken.None);
                    if (data == null) return;
                    // The bitmap is decoded in the background task, before switching to the UI
                    // thread; decode errors fall into the catch and leave the slot empty.
                    var bmp = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(data));
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (!ReferenceEquals(liveTag, tag)) return;
                        var btn = new Button { Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
                        // A fixed height of 160 with UniformToFill crops wide or tall images to
                        // fill the slot.
                        btn.Content = new Avalonia.Controls.Image { Source = bmp, Stretch = Avalonia.Media.Stretch.UniformToFill, Height = 160 };
                        btn.Click += (_, _) => onImageClick();
                        holder.Child = btn;
                    }, DispatcherPriority.Background);
                }
                catch { }
            });
        }
        var title = HbApiClient.JStr(item, "title");
        card.Inner.Children.Add(CabKit.Line(title == "" ? L("hb_cab_news_item") : title, 17, true));
        var content = HbApiClient.JStr(item, "content");
        if (content != "") card.Inner.Children.Add(CabKit.Line(content, 14));
        var created = HbApiClient.JStr(item, "created_at");
        if (created != "")
            card.Inner.Children.Add(new TextBlock { Text = created.Substring(0, Math.Min(16, created.Length)).Replace('T', ' '), FontSize = 12, Foreground = (IBrush)new SolidColorBrush(Color.FromUInt32(0xFFB8828D)) });
        return card.Root;
    }

    private Control NewsScreen(CancellationToken ct)
    {
        // Unlike the dashboard preview, this screen shows every news item with no limit.
        var s = CabKit.Screen(L("hb_cab_news_all"), L("hb_cab_news_sub"), onBack: Pop);
        s.SetBusy(true);
        var tag = new object(); liveTag = tag;
        var tok = token;
        Fire(async () =>
        {
            var r = await HbApiClient.Request("GET", "news", null, tok, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                if (!ReferenceEquals(liveTag, tag)) return;
                s.SetBusy(false);
                try
                {
                    if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
                    if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                    var items = HbApiClient.JArr(r.Data).OfType<JsonObject>().ToList();
                    if (items.Count == 0) s.Body.Children.Add(CabKit.Line(L("hb_cab_news_empty")));
                    foreach (var n in items)
                    {
                        var it = n;
                        // A null token is passed as an empty string to both the card and the image
                        // opener.
                        s.Body.Children.Add(NewsCard(it, tok ?? "", () => OpenNewsImage(it, tok ?? "")));
                    }
                    s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_home"), true, false, Pop));
                }
                catch { }
            });
        });
        return s.Root;
    }

    /// <summary>
    /// Thin forwarding wrappers to the HbApiClient JSON helpers.
    /// </summary>
    private static JsonObject JObj(JsonNode? n) => HbApiClient.JObj(n);
    private static JsonArray JArr(JsonNode? n) => HbApiClient.JArr(n);
    private static string JStr(JsonObject o, params string[] names) => HbApiClient.JStr(o, names);
    private static bool JBool(JsonObject? o, string name) => o != null && HbApiClient.JStr(o, name).Equals("true", StringComparison.OrdinalIgnoreCase);
    private static int JInt(JsonObject? o, string name) => o != null && int.TryParse(HbApiClient.JStr(o, name), out var v) ? v : 0;

    /// <summary>Fills the balance and forecast blocks from a billing snapshot.</summary>
    private static void ApplyBalanceBlockUi(JsonObject bal, TextBlock balanceText, TextBlock forecastText)
    {
        balanceText.Text = L("hb_cab_rub", JStr(bal, "balance"));
        forecastText.Text = L("hb_cab_bal_forecast", JStr(bal, "forecast"));
    }

    /// <summary>Fetches the billing summary and writes it into the balance blocks of screen s.</summary>
    private async System.Threading.Tasks.Task LoadCabBalance(CabKit.ScreenRef s, string? tok, TextBlock balanceText, TextBlock forecastText)
    {
        var r = await HbApiClient.Request("GET", "billing/summary", null, tok, CancellationToken.None);
        Dispatcher.UIThread.Post(() =>
        {
            s.SetBusy(false);
            if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
            if (!r.Success) return;
            billingSnapshot = JObj(r.Data);
            ApplyBalanceBlockUi(billingSnapshot, balanceText, forecastText);
        });
    }

    /// <summary>The top-up route shows the payment page built by RenderPayments.</summary>
    private Control TopUpScreen()
    {
        RenderPayments();
        return S!.Root;
    }

    /// <summary>
    /// Returns the name with its regional flag split off plus the flag bitmap when both the split
    /// and the asset lookup succeed; otherwise the name unchanged and no image.
    /// </summary>
    private static (string, Bitmap?) ServiceTitle(string name)
    {
        if (HbServerUtil.TrySplitRegionalFlag(name, out var emoji, out var rest))
        {
            var bmp = HbFlagAssets.For(emoji);
            if (bmp != null) return (rest, bmp);
        }
        return (name, null);
    }
}
