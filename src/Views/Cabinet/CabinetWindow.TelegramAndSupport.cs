/*
 * Builds four account screens of a partial window class and the Telegram sign-in completion that
 * follows one of them. LinkTg draws a screen whose button asks the server to start a Telegram
 * login, opens the returned link and hands the returned state to PollTelegramAsync, which stores
 * any new token and either routes to email binding or finishes login. BindEmail sends the typed
 * code with the address and, on success, updates session.Token and completes login. ShowRef and
 * ShowSupport fetch data away from the UI and post the rendering back only while liveTag still
 * matches the value captured when the screen was built.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet
{
    internal partial class CabinetWindow : HbPage
    {
        /// <summary>
        /// Draws the screen on the UI thread, so openBtn and waitBox are set before the button that
        /// triggers Go can be clicked.
        /// </summary>
        async System.Threading.Tasks.Task LinkTg(CancellationToken ct)
        {
            // busy blocks overlapping requests. Once waiting is set, it also makes the cancel
            // bar's two actions do nothing.
            bool busy = false;
            bool waiting = false;
            // Captures the current screen so later async callbacks act on this screen even if S
            // changes.
            CabKit.ScreenRef s = S;
            Control openBtn = null;
            StackPanel waitBox = null;
            async System.Threading.Tasks.Task Go()
            {
                if (busy || waiting) return;
                busy = true; s.SetBusy(true);
                try
                {
                    // The request gets CancellationToken.None, so it is not aborted by ct; ct is
                    // checked afterwards and a late result is dropped.
                    HbApiResult sr = await HbApiClient.Request("POST", "auth/telegram/start", null, null, CancellationToken.None);
                    if (ct.IsCancellationRequested) return;
                    if (!sr.Success)
                    {
                        await Say(ct, sr.ErrorMessage ?? L("hb_cab_request_failed"));
                        return;
                    }
                    JsonObject so = HbApiClient.JObj(sr.Data);
                    string url = HbApiClient.JStr(so, "url");
                    string state = HbApiClient.JStr(so, "state");
                    // Both values are required: url is opened in the browser and state is what
                    // PollTelegramAsync sends back.
                    if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(state))
                    {
                        await Say(ct, L("hb_cab_tg_nostate"));
                        return;
                    }
                    bool opened = false;
                    // The link is opened on the UI thread. A false result shows an error and
                    // leaves the screen usable.
                    await Dispatcher.UIThread.InvokeAsync(() => opened = CabKit.OpenHttps(url));
                    if (!opened)
                    {
                        await Say(ct, L("hb_cab_open_link_failed"));
                        return;
                    }
                    // Set before the UI update so repeat clicks and the bar actions are ignored
                    // from this point on.
                    waiting = true;
                    Ui(ct, delegate
                    {
                        openBtn!.IsEnabled = false;
                        waitBox!.Children.Add(CabKit.Line(L("hb_cab_tg_wait"), 15, true, true));
                        waitBox.Children.Add(CabKit.Spinner());
                    });
                    // Not awaited, so the finally block clears busy right away while waiting stays
                    // set.
                    _ = PollTelegramAsync(state, ct);
                }
                finally { busy = false; s.SetBusy(false); }
            }
            await Dispatcher.UIThread.InvokeAsync(delegate
            {
                // The bar actions are the Legacy route and going back. Both are ignored while a
                // Telegram login is pending.
                CancelBar(L("hb_cab_unlink"), delegate
                {
                    if (!waiting) Push(new CabRoute.Legacy());
                }, () => { if (!waiting) Pop(); });
                s.Section(L("hb_cab_tg_title"));
                s.Body.Children.Add(CabKit.Line(L("hb_cab_tg_desc"), 16, false, false));
                openBtn = CabKit.CabButton(L("hb_cab_tg_open"), false, false, () => _ = Go());
                s.Body.Children.Add(openBtn);
                // Stays empty until the link opens, then receives the wait text and spinner.
                waitBox = new StackPanel { Spacing = 4 };
                s.Body.Children.Add(waitBox);
            });
        }

        /// <summary>Adds a row with a back button and one labelled action to the current screen.</summary>
        void CancelBar(string label, Action onAction, Action onBack)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
            var back = CabKit.CabButton(L("hb_cab_back"), true, false, onBack);
            var act = CabKit.CabButton(label, true, false, onAction);
            Grid.SetColumn(act, 1);
            row.Children.Add(back); row.Children.Add(act);
            S.Body.Children.Add(row);
        }

        /// <summary>
        /// Confirms an email binding. addr comes from the caller and is sent along with the typed
        /// code.
        /// </summary>
        void BindEmail(string addr)
        {
            bool busy = false;
            CabKit.ScreenRef s = S;
            // Logging out and restarting the binding are both ignored while the verify request is
            // in flight.
            CancelBar(L("hb_cab_logout"), delegate { if (!busy) OnLogout(); }, delegate { if (!busy) Push(new CabRoute.BindEmailFresh()); });
            s.Section(L("hb_cab_bind_title"));
            s.Body.Children.Add(CabKit.Line(L("hb_cab_bind_desc"), 16, false, true));
            Avalonia.Controls.TextBox code = CabKit.Input(L("hb_cab_code_ph"));
            s.Body.Children.Add(code);
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_continue"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string c = "";
                    // The text box is read on the UI thread. Null becomes empty and the result is
                    // trimmed, and an empty code is still sent.
                    await Dispatcher.UIThread.InvokeAsync(() => c = (code.Text ?? "").Trim());
                    HbApiResult res = await HbApiClient.Request("POST", "auth/bind-email/verify", new Dictionary<string, object> { ["email"] = addr, ["code"] = c }, token, CancellationToken.None);
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        string tok = HbApiClient.JStr(HbApiClient.JObj(res.Data), "token");
                        // Only a non-blank token replaces the session token. Otherwise the
                        // existing one is kept.
                        if (!string.IsNullOrWhiteSpace(tok)) session.Token = tok;
                        CabKit.Toast(Host, L("hb_cab_bound"), false);
                        OnLoggedIn();
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
        }

        /// <summary>
        /// Shows referral data. tag records liveTag at entry so a reply that arrives after
        /// navigation can be recognised and dropped.
        /// </summary>
        void ShowRef(string tok)
        {
            object tag = liveTag;
            CabKit.ScreenRef s = S;
            async System.Threading.Tasks.Task Load()
            {
                // Not cancellable, so the liveTag check below is what discards stale replies.
                HbApiResult res = await HbApiClient.Request("GET", "referrals", null, tok, CancellationToken.None);
                Dispatcher.UIThread.Post(async delegate
                {
                    // If the screen was replaced, the reply is ignored without touching the old
                    // screen, including its busy state.
                    if (liveTag != tag) return;
                    s.SetBusy(false);
                    try
                    {
                        // A 401 ends the session instead of showing an error dialog. Other
                        // failures show the server message or a generic one.
                        if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        JsonObject snap = JObj(res.Data);
                        CabKit.CardRef c = CabKit.Card(L("hb_cab_ref_invite"), null);
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_ref_income", JStr(snap, "income_percent")), 15));
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_ref_count", JStr(snap, "friends_count")), 15));
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_ref_bonus", JStr(snap, "bonus")), 15));
                        c.Inner.Children.Add(CabKit.Line(L("hb_cab_ref_link"), 15, true));
                        c.Inner.Children.Add(new TextBlock { Text = JStr(snap, "ref_link"), FontSize= 13, Foreground = CabKit.Snow, TextWrapping = TextWrapping.Wrap });
                        s.Body.Children.Add(c.Root);
                        // Copies the ref_link from the snapshot rendered above. Any exception from
                        // copying is swallowed.
                        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_copy_ref"), false, false, () => Fire(async () =>
                        {
                            try { await Dispatcher.UIThread.InvokeAsync(() => CabKit.CopyText(Host, "ref", JStr(snap, "ref_link"))); }
                            catch { }
                        })));
                        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
                    }
                    catch { }
                });
            }
            // Started without awaiting. Rendering happens later through the posted UI callback.
            Load();
        }

        /// <summary>
        /// Follows the same fetch, liveTag check and 401 handling as ShowRef, using the help
        /// endpoint.
        /// </summary>
        void ShowSupport(string tok)
        {
            object tag = liveTag;
            CabKit.ScreenRef s = S;
            async System.Threading.Tasks.Task Load()
            {
                HbApiResult res = await HbApiClient.Request("GET", "help", null, tok, CancellationToken.None);
                Dispatcher.UIThread.Post(async delegate
                {
                    if (liveTag != tag) return;
                    s.SetBusy(false);
                    try
                    {
                        if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        JsonObject snap = JObj(res.Data);
                        CabKit.CardRef c = CabKit.Card(L("hb_cab_support"), null);
                        // The email line and its copy button are always added. The chat and bot
                        // buttons are added only when their URL fields are non-empty.
                        c.Inner.Children.Add(CabKit.Line("Email: " + JStr(snap, "support_email"), 16, true));
                        s.Body.Children.Add(c.Root);
                        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_copy_email"), true, false, () => Fire(async () =>
                        {
                            try { await Dispatcher.UIThread.InvokeAsync(() => CabKit.CopyText(Host, "support", JStr(snap, "support_email"))); }
                            catch { }
                        })));
                        if (JStr(snap, "support_chat_url") != "")
                        {
                            // The result of OpenHttps is ignored here, so a link that fails to
                            // open gives no message.
                            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_chat"), true, false, () => { CabKit.OpenHttps(JStr(snap, "support_chat_url")); }));
                        }
                        if (JStr(snap, "support_bot_url") != "")
                        {
                            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_bot"), true, false, () => { CabKit.OpenHttps(JStr(snap, "support_bot_url")); }));
                        }
                        s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
                    }
                    catch { }
                });
            }
            Load();
        }
    }
}
