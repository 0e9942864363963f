/*
 * Builds three account screens from server JSON: the dashboard, the subscription list and the
 * balance page. Each screen is pushed first and then filled once its request returns. Every async
 * path captures liveTag (or liveCts.Token) and the token before awaiting, and it drops or
 * redirects the reply if liveTag no longer matches the captured value. A 401 status always goes to
 * OnSessionLost(true). The dashboard also loads news images in the background, and a separate
 * viewer lets the user zoom a bitmap between 1× and 5×.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet;

internal partial class CabinetWindow : HbPage
{
    /// <summary>Collapse flags of the dashboard's service groups: [0] blocked, [1] active.</summary>
    private readonly bool[] serviceGroupCollapsed = new bool[2];

    private sealed record CabAccount(string FullLogin);

    /// <summary>The signed-in account as the dashboard data names it, or null before it is loaded.</summary>
    private CabAccount? Account => JStr(JObj(dashPrefill?["user"]), "email", "login") is var l && l != "" ? new CabAccount(l) : null;

    private static uint GroupColorArgb(string group) => group switch
    {
        "active" => 0xFF00E676,
        "partner" => 0xFFFBBF24,
        "blocked" => 0xFFFF2E3F,
        _ => 0xFFF2F5FA
    };

    /// <summary>Shows the QR of the subscription link that the dashboard data carries.</summary>
    private void ShowCurrentQr() => PostQr(JStr(JObj(dashPrefill), "subscription_url"));

    // ----- dashboard -----
    private async Task RenderDashboard()
    {
        // Both values are captured before the await, so the reply is checked against the state
        // that existed when the request started, not the state when it returns.
        object? tag = liveTag; string? tok = token;
        var s = CabKit.Screen(L("hb_cab_dashboard"), onBack: Pop);
        Push(s);
        s.SetBusy(true);
        HbApiResult res = await HbApiClient.Request("GET", "dashboard", token: tok);
        Dispatcher.UIThread.Post(() =>
        {
            // A reply for a screen whose liveTag has since changed is dropped without touching the
            // UI.
            if (liveTag != tag) return;
            // On a 401 the busy state is left as it is, because OnSessionLost takes over.
            if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
            if (!res.Success)
            {
                s.SetBusy(false);
                s.Body.Children.Add(CabKit.Line(L("hb_cab_request_failed"), 15));
                return;
            }
            // The reply is kept in dashPrefill, which RenderDashboardData reads, and then Render
            // is called instead of filling this screen directly.
            dashPrefill = JObj(res.Data);
            Render();
        });
    }

    /// <summary>
    /// Builds the dashboard only from dashPrefill, with no request of its own. Optional blocks
    /// (news, next payment, maintenance, referral, service statuses) appear only when their keys
    /// are present, and some buttons appear only when a boolean flag is set.
    /// </summary>
    private void RenderDashboardData()
    {
        var s = CabKit.Screen(L("hb_cab_dashboard"), onBack: Pop);
        Push(s);
        var summary = dashPrefill;
        var news = JArr(summary?["news_items"]);
        var mInfo = JObj(summary?["maintenance_info"]);
        // The tag and token are captured here so that image loads started below can discard
        // results that arrive after liveTag changes.
        object? tag = liveTag; string? tok = token;

        // news
        for (int i = 0; i < news.Count; i++)
        {
            // Entries in news_items that are not JSON objects are skipped.
            if (news[i] is not JsonObject it) continue;
            AvaloniaList<Control> body = new();
            string title = JStr(it, "caption", "title");
            if (title.Length > 0) body.Add(CabKit.Line(title, 15, bold: true));
            string text = JStr(it, "text");
            if (text.Length > 0) body.Add(CabKit.Line(text, 15));
            string img = JStr(it, "image_url");
            // BuildImage adds its placeholder to body at once, so an item with both a title and an
            // image counts as two controls in the check below.
            if (img.Length > 0) BuildImage(body, img, tag, tok, () => OpenNewsImage(it, tok));
            // A single control is added directly; otherwise the item's controls are grouped in one
            // StackPanel with 8 spacing so they stay together.
            if (body.Count == 1) s.Body.Children.Add(body[0]);
            else { var group = new StackPanel { Spacing = 8 }; group.Children.AddRange(body); s.Body.Children.Add(group); }
        }

        var nextPayment = JObj(summary?["next_payment"]);
        if (nextPayment != null)
        {
            AvaloniaList<Control> body = new();
            string date = JStr(nextPayment, "date");
            if (date.Length > 0) body.Add(CabKit.Line(L("hb_cab_paid_till_date", HbSupport.StripHtml(date)), 16, bold: true));
            string text = JStr(nextPayment, "text");
            if (text.Length > 0) body.Add(CabKit.Line(text, 15));
            if (body.Count == 1) s.Body.Children.Add(body[0]);
            else { var group = new StackPanel { Spacing = 8 }; group.Children.AddRange(body); s.Body.Children.Add(group); }
        }
        if (mInfo != null)
        {
            string text = JStr(mInfo, "text");
            // When maintenance_info exists but has no text, a localized fallback line is shown
            // instead.
            s.Body.Children.Add(CabKit.Line(text.Length > 0 ? text : L("hb_cab_technical_break_fallback"), 16, bold: true));
        }
        // The headline count comes from service_count, which is separate from the length of
        // service_list used further down.
        int serviceCount = JInt(summary, "service_count");
        s.Body.Children.Add(CabKit.Line(L("hb_cab_active_subscriptions", serviceCount), 17, bold: true));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_my_subscriptions"), full: true, primary: true, action: () => Push(new CabRoute.Services())));

        s.Body.Children.Add(CabKit.Line(L("hb_cab_extend_header"), 13, muted: true));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_buy_keys_modems"), full: true, primary: true, action: () => Push(new CabRoute.Plans())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_add_funds"), full: true, primary: false, action: () => Push(new CabRoute.Payments())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_promo_code_title"), full: true, primary: false, action: () => Push(new CabRoute.Promo())));

        s.Body.Children.Add(CabKit.Line(L("hb_cab_other_services"), 13, muted: true));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_active_manage"), full: true, primary: false, action: () => Push(new CabRoute.ActiveServices())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_auto_pay_title"), full: true, primary: false, action: () => Push(new CabRoute.AutoPay())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_active_port_balances"), full: true, primary: false, action: () => Push(new CabRoute.ActivePortBalances())));

        s.Body.Children.Add(CabKit.Line(L("hb_cab_my_services_header"), 13, muted: true));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_configuring_vpn_page"), full: true, primary: false, action: () => Push(new CabRoute.Configure())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_ready_configs"), full: true, primary: false, action: () => Push(new CabRoute.ReadyConfiguration())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_transfer_keys"), full: true, primary: false, action: () => Push(new CabRoute.TransferKeys())));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_vpn_devices"), full: true, primary: false, action: () => Push(new CabRoute.VpnDevices())));
        // These three buttons are added only when the matching flag in the summary is true.
        if (JBool(summary, "show_disable_classic_vpn_button"))
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_open_personal_page"), full: false, primary: false, action: () => Push(new CabRoute.PersonalPage())));
        if (JBool(summary, "show_password_manager"))
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_password_manager"), full: true, primary: false, action: () => Push(new CabRoute.PasswordManager())));
        if (JBool(summary, "show_manage_page"))
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_access_management"), full: true, primary: false, action: () => Push(new CabRoute.ManagementApp())));

        s.Body.Children.Add(CabKit.Line(L("hb_cab_statistics_header"), 13, muted: true));
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_my_statistics"), full: true, primary: false, action: () => Push(new CabRoute.Stats())));

        var referral = JObj(summary?["referral_info"]);
        if (referral != null)
        {
            s.Body.Children.Add(CabKit.Line(L("hb_cab_referral_header"), 13, muted: true));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_referral_title"), full: true, primary: false, action: () => Push(new CabRoute.Referral())));
        }

        // Non-object entries are dropped, so services.Count counts only usable service records.
        var services = JArr(summary?["service_list"]).OfType<JsonObject>().ToList();
        if (services.Count > 0)
        {
            s.Body.Children.Add(CabKit.Line(L("hb_cab_statuses_header"), 13, muted: true));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_all_subscriptions_count", services.Count), full: true, primary: false, action: () => Push(new CabRoute.Services())));
            var blockedPanel = new StackPanel { Spacing = 8 };
            var activePanel = new StackPanel { Spacing = 8 };
            // serviceGroupCollapsed[0] holds the blocked group and [1] the active group. The label
            // reads "show" while the group is collapsed and "hide" while it is expanded.
            var blockedButton = CabKit.CabButton(serviceGroupCollapsed[0] ? L("hb_cab_show_blocked") : L("hb_cab_hide_blocked"));
            blockedButton.Click += (_, _) =>
            {
                // The handler flips the flag, refills only this panel, and then calls Render.
                serviceGroupCollapsed[0] = !serviceGroupCollapsed[0];
                RenderServicePanel(blockedPanel, services, false, 0, blockedButton);
                Render();
            };
            s.Body.Children.Add(blockedButton);
            s.Body.Children.Add(blockedPanel);
            var activeButton = CabKit.CabButton(serviceGroupCollapsed[1] ? L("hb_cab_show_active_subs") : L("hb_cab_hide_active_subs"));
            activeButton.Click += (_, _) =>
            {
                serviceGroupCollapsed[1] = !serviceGroupCollapsed[1];
                RenderServicePanel(activePanel, services, true, 1, activeButton);
                Render();
            };
            s.Body.Children.Add(activeButton);
            s.Body.Children.Add(activePanel);
            // Both panels are filled once at build time so that they reflect the current collapse
            // flags.
            RenderServicePanel(blockedPanel, services, false, 0, blockedButton);
            RenderServicePanel(activePanel, services, true, 1, activeButton);
        }
        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_show_qr_code"), full: false, primary: false, action: ShowCurrentQr));
    }

    /// <summary>
    /// Refills panel with services whose group is listed. Blocked mode uses "blocked", and active
    /// mode uses "active" and "partner". Example: groups [active, blocked, partner] with activeOnly
    /// true give a count of 2. The toggle is hidden when the count is 0. When the group is
    /// collapsed, only a count line is shown, and it appears only if the count is above zero.
    /// </summary>
    private void RenderServicePanel(Panel panel, List<JsonObject> services, bool activeOnly, int collapseIndex, Button toggle)
    {
        panel.Children.Clear();
        string[] groups = activeOnly ? ["active", "partner"] : ["blocked"];
        int count = services.Count(service => groups.Contains(JStr(service, "group")));
        toggle.IsVisible = count > 0;
        if (serviceGroupCollapsed[collapseIndex])
        {
            if (count > 0) panel.Children.Add(CabKit.Line(L("hb_cab_subscription_count", count), 14, muted: true));
            return;
        }
        foreach (var service in services)
        {
            string group = JStr(service, "group");
            if (!groups.Contains(group)) continue;
            var pill = CabKit.StatusPill(JStr(service, "type"), JStr(service, "status_label"), GroupColorArgb(group));
            // StatusPill may return null, and such services are left out.
            if (pill != null) panel.Children.Add(pill);
        }
    }

    /// <summary>
    /// Adds an empty Border to body right away so the image keeps its position in the layout. The
    /// bytes are then fetched on the thread pool. If no bytes arrive, liveTag has changed, or
    /// decoding throws, the holder stays empty.
    /// </summary>
    private void BuildImage(AvaloniaList<Control> body, string path, object? tag, string? tok, Action onImageClick)
    {
        var holder = new Border { Background = new SolidColorBrush(Color.FromUInt32(0x0), 1) };
        body.Add(holder);
        _ = Task.Run(async () =>
        {
            var bytes = await HbApiClient.LoadImageBytes(path, tok);
            if (bytes == null) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Checked on the UI thread so that an image for a screen whose liveTag has changed
                // is never attached.
                if (liveTag != tag) return;
                try
                {
                    using var ms = new System.IO.MemoryStream(bytes);
                    var bmp = new Bitmap(ms);
                    // UniformToFill fills the width and may crop the image, and the Border rounds
                    // and clips its corners.
                    var img = new Image { Source = bmp, Stretch = Avalonia.Media.Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch };
                    var z = new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Background = new SolidColorBrush(Color.FromUInt32(0xFF000000), 1), Child = img, HorizontalAlignment = HorizontalAlignment.Stretch };
                    // Pressing anywhere on the framed image runs the caller's click action.
                    z.PointerPressed += (_, _) => onImageClick();
                    holder.Child = z;
                }
                catch { }
            });
        });
    }

    /// <summary>
    /// Opens a resizable modal that shows bmp at native pixel size (Stretch.None), scaled from the
    /// top-left corner. scale is shared by the three buttons and stays within 1 to 5.
    /// </summary>
    private void ShowImageViewer(Bitmap bmp)
    {
        double scale = 1;
        var img = new Image { Source = bmp, Stretch = Avalonia.Media.Stretch.None,
            RenderTransformOrigin = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative) };
        void apply() => img.RenderTransform = new ScaleTransform(scale, scale);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(img);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center };
        var minus = CabKit.CabButton("−");
        // Each press multiplies by 0.75, and the result is clamped at 1 so the image never shrinks
        // below native size.
        minus.Click += (_, _) => { scale = Math.Clamp(scale * 0.75, 1, 5); apply(); };
        var one = CabKit.CabButton("1:1");
        one.Click += (_, _) => { scale = 1; apply(); };
        var plus = CabKit.CabButton("+");
        // Each press multiplies by 1.35: 1 → 1.35 → 1.82 → 2.46 → 3.32 → 4.49, and the next step
        // (6.06) clamps to 5.
        plus.Click += (_, _) => { scale = Math.Clamp(scale * 1.35, 1, 5); apply(); };
        row.Children.Add(minus);
        row.Children.Add(one);
        row.Children.Add(plus);
        stack.Children.Add(row);

        // The dialog title is the account's FullLogin, or a fixed fallback string when there is no
        // account.
        var dlg = CabKit.ModalDialog(Host, Account?.FullLogin ?? "Просмотр изображения",
            resizable: true, fixedContentHeight: true);
        CabKit.BlockScroll(dlg.Scroll, true);
        dlg.Body.Children.Add(stack);
    }

    // ----- services -----
    private async Task RenderServices()
    {
        object? tag = liveTag; string? tok = token;
        var s = CabKit.Screen(L("hb_cab_subscriptions_title"), onBack: Pop);
        Push(s);
        s.SetBusy(true);
        await LoadServices(s, tag, tok);
    }

    private async Task LoadServices(CabKit.ScreenRef s, object? tag, string? tok)
    {
        HbApiResult res = await HbApiClient.Request("GET", "services", token: tok);
        // The lambda is async so that it can await the error dialog, and exceptions inside it are
        // swallowed by the catch below.
        Dispatcher.UIThread.Post(async () =>
        {
            if (liveTag != tag) return;
            // Busy is cleared before the status checks, so it also ends on errors and on a 401.
            s.SetBusy(false);
            try
            {
                if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                if (!res.Success)
                {
                    await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed"));
                    return;
                }
                var items = JArr(res.Data).OfType<JsonObject>().ToList();
                // An empty list shows a message and a buy button; the foreach then adds nothing.
                if (items.Count == 0)
                {
                    s.Body.Children.Add(CabKit.Line(L("hb_cab_services_empty"), 16));
                    s.Body.Children.Add(CabKit.CabButton(L("hb_cab_buy_key"), full: false, primary: false,
                        action: () => Push(new CabRoute.Plans())));
                }
                foreach (var it in items)
                {
                    string usi = JStr(it, "usi");
                    string customLabel = JStr(it, "custom_label");
                    string fallbackName = JStr(it, "name", "service_name");
                    // The title is chosen in order: custom_label, then name, then the id. Example:
                    // with empty labels and usi "42", the title is "US #42".
                    string title = customLabel.Length > 0 ? customLabel : (fallbackName.Length > 0 ? fallbackName : $"US #{usi}");
                    var (titleText, titleLogo) = ServiceTitle(title);
                    var card = CabKit.Card(titleText, titleLogo);
                    card.Inner.Children.Add(CabKit.Line(JStr(it, "icon") + " " + JStr(it, "status_label"), 15, bold: true));
                    card.Inner.Children.Add(CabKit.Line(L("hb_cab_service_id", usi), 13));
                    if (JStr(it, "expire").Length > 0) card.Inner.Children.Add(CabKit.Line(L("hb_cab_paid_till", JStr(it, "expire")), 15));
                    // Each card captures its own usi, so each Open button pushes the detail screen
                    // for its own service.
                    card.Inner.Children.Add(CabKit.CabButton(L("hb_cab_open"), full: false, primary: false,
                        action: () => Push(new CabRoute.ServiceDetail(usi))));
                    s.Body.Children.Add(card.Root);
                }
                s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_home"), full: true, primary: false, action: Pop));
            }
            catch { }
        });
    }

    // ----- balance/payments -----
    private void RenderPayments()
    {
        // The cancellation token is captured here, and every UI update below goes through Ui(ct,
        // …) with it.
        string? tok = token; var ct = screenCts!.Token;
        var s = CabKit.Screen(L("hb_cab_add_funds_page"), onBack: Pop);
        Push(s);
        // These header texts stay visible until applySnapshot replaces them with the balance and
        // forecast values.
        var balanceText = CabKit.Line(L("hb_cab_balance_header"), 16, bold: true);
        var forecastText = CabKit.Line(L("hb_cab_balance_forecast_header"), 14, muted: true);
        s.Body.Children.Add(balanceText);
        s.Body.Children.Add(forecastText);

        void applySnapshot(JsonObject snap)
        {
            balanceText.Text = L("hb_cab_rub", JStr(snap, "balance"));
            forecastText.Text = L("hb_cab_bal_forecast", JStr(snap, "forecast"));
        }

        // Requests the billing summary. When showError is true, this call also clears busy and
        // shows an error dialog on failure; when it is false, failures are silent.
        async Task loadBalance(bool showError)
        {
            HbApiResult res = await HbApiClient.Request("GET", "billing/summary", token: tok);
            Ui(ct, () =>
            {
                if (showError) s.SetBusy(false);
                if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                if (!res.Success)
                {
                    if (showError) _ = CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed"));
                    return;
                }
                applySnapshot(JObj(res.Data));
            });
        }

        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_open_payment_page"), full: true, primary: true,
            action: () =>
            {
                // Busy is set before the request, and the finally block below clears it whether
                // the request succeeds, fails or throws.
                s.SetBusy(true);
                Fire(async () =>
                {
                    try
                    {
                        // Sends an empty body and reads the token field at click time, not the tok
                        // captured when the screen was built.
                        HbApiResult r = await HbApiClient.Request("POST", "billing/payment-session", new Dictionary<string, object?>(), token);
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            try
                            {
                                // A reply for a screen that Render has left is dropped.
                                if (ct.IsCancellationRequested) return;
                                if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
                                if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                                string payUrl = JStr(JObj(r.Data), "url");
                                // An error dialog appears when the reply has no url or when
                                // CabKit.OpenHttps returns false.
                                if (payUrl.Length == 0 || !CabKit.OpenHttps(payUrl))
                                    await CabKit.ErrorDialog(Host, L("hb_cab_pay_failed"));
                            }
                            catch { }
                        });
                    }
                    finally
                    {
                        Ui(ct, () => s.SetBusy(false));
                    }
                });
            }));
        // Busy is set before the first balance load, and loadBalance(true) clears it when the
        // reply arrives.
        s.SetBusy(true);
        Fire(() => loadBalance(true));
    }
}
