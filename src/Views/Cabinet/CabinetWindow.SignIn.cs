/*
 * Builds the sign-in screens of the cabinet window and the flows that chain them: email and
 * password login, registration and password reset confirmed with an emailed code, Telegram sign-in
 * confirmed by polling, sign-in with an identifier and key, and email binding. Each screen is
 * assembled from CabKit parts and returns its root control. Its button runs an async handler
 * through Fire that reads the inputs on the UI thread, posts them to an HbApiClient endpoint, and
 * handles the result back on the UI thread. Screens pass data forward in CabRoute values, so a
 * verify or finish screen receives the email entered before it. A successful sign-in stores the
 * returned token in session.Token before OnLoggedIn or the email-binding route runs, and the
 * binding requests send token with their calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet
{
    internal partial class CabinetWindow : HbPage
    {
        private static readonly TimeSpan BalanceRefreshInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Cancels screenCts when the window leaves the visual tree, so work started with its token
        /// stops. The null-conditional call does nothing when no source exists.
        /// </summary>
        private void OnDetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            screenCts?.Cancel();
        }

        // ---------------- auth -----------------

        private Control LoginScreen()
        {
            // The back action leaves the cabinet, as the loading screen and the dashboard do; the
            // screens below pass Pop.
            var s = CabKit.Screen(L("hb_cab_login_title"), L("hb_cab_login_sub"), GoBack);
            var email = CabKit.Input(L("hb_cab_email"), false);
            var pass = CabKit.Input(L("hb_cab_password"), true);
            s.Body.Children.Add(email); s.Body.Children.Add(pass);
            // The handler captures the busy flag and uses it to drop repeated presses while a
            // request is in flight. Every form in this class uses the same guard.
            bool busy = false;
            // doLogin is held in a variable so the button and the environment prefill below can
            // both start the same login.
            Action doLogin = () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string em = "", pw = "";
                    // The email is trimmed, but the password is sent exactly as typed, spaces
                    // included. Both values are read inside the UI-thread invoke, so the controls
                    // are only touched on that thread.
                    await Dispatcher.UIThread.InvokeAsync(() => { em = email.Text?.Trim() ?? ""; pw = pass.Text ?? ""; });
                    var res = await HbApiClient.Request("POST", "auth/login",
                        new Dictionary<string, object?> { ["email"] = em, ["password"] = pw });
                    // The result is handled back on the UI thread because this step shows dialogs
                    // and changes routes.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        // The "token" string is taken from res.Data read as an object. A missing
                        // or blank token counts as a failure even when the request itself
                        // succeeded.
                        var t = HbApiClient.JStr(HbApiClient.JObj(res.Data), "token");
                        if (string.IsNullOrWhiteSpace(t)) { await CabKit.ErrorDialog(Host, L("hb_cab_no_token")); return; }
                        // The token is stored before OnLoggedIn runs, so whatever follows already
                        // has it.
                        session.Token = t; OnLoggedIn();
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            });
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_login_btn"), false, false, doLogin));
            // auto-login via env (email:password)
            var prefill = Environment.GetEnvironmentVariable("HB_CAB_LOGIN");
            if (!string.IsNullOrWhiteSpace(prefill))
            {
                var parts = prefill.Split(':', 2);
                email.Text = parts[0];
                if (parts.Length > 1) pass.Text = parts[1];
                // The login is posted rather than called, so it starts on a later UI-thread turn,
                // after this method has returned the screen.
                Dispatcher.UIThread.Post(() => doLogin());
            }
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_register_btn"), true, false, () => Push(new CabRoute.Register())));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_reset_btn"), true, false, () => Push(new CabRoute.ResetStart())));
            s.Body.Children.Add(CabKit.Line(L("hb_cab_legacy_hint"), 14));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_telegram_btn"), true, false, () => Push(new CabRoute.Telegram())));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_legacy_btn"), true, false, () => Push(new CabRoute.Legacy())));
            return s.Root;
        }

        private Control RegisterScreen()
        {
            var s = CabKit.Screen(L("hb_cab_reg_title"), L("hb_cab_reg_sub"), Pop);
            var email = CabKit.Input(L("hb_cab_email"), false);
            var pw = CabKit.Input(L("hb_cab_password10"), true);
            var pw2 = CabKit.Input(L("hb_cab_password2"), true);
            var consent = CabKit.Consent(L("hb_cab_consent"));
            s.Body.Children.Add(email); s.Body.Children.Add(pw); s.Body.Children.Add(pw2); s.Body.Children.Add(consent);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_get_code"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string addr = "", password = "", confirmation = ""; bool consented = false;
                    // consent.IsChecked == true turns an unset (null) state into false. Both
                    // password copies are sent untrimmed for the server to compare.
                    await Dispatcher.UIThread.InvokeAsync(() => { addr = email.Text?.Trim() ?? ""; password = pw.Text ?? ""; confirmation = pw2.Text ?? ""; consented = consent.IsChecked == true; });
                    var res = await HbApiClient.Request("POST", "auth/register/start",
                        new Dictionary<string, object?> { ["email"] = addr, ["password"] = password, ["password_confirmation"] = confirmation, ["consent"] = consented });
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        // The route carries the entered address, so the verify screen can send it
                        // together with the code.
                        Push(new CabRoute.RegisterVerify(addr));
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_login"), true, false, Pop));
            return s.Root;
        }

        private Control RegisterVerifyScreen(string addr)
        {
            var s = CabKit.Screen(L("hb_cab_verify_title"), L("hb_cab_verify_sub", addr), Pop);
            var code = CabKit.Input(L("hb_cab_code"), false);
            s.Body.Children.Add(code);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_verify_btn"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string v = "";
                    // The code is trimmed, so a pasted code with spaces around it is sent clean.
                    await Dispatcher.UIThread.InvokeAsync(() => v = code.Text?.Trim() ?? "");
                    var res = await HbApiClient.Request("POST", "auth/register/verify",
                        new Dictionary<string, object?> { ["email"] = addr, ["code"] = v });
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        CabKit.Toast(Host, L("hb_cab_reg_done"), false);
                        // No token is read from this response. After the toast, Reset moves to the
                        // Login route, where the new account signs in.
                        Reset(new CabRoute.Login());
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_change_data"), true, false, Pop));
            return s.Root;
        }

        private Control ResetStartScreen()
        {
            var s = CabKit.Screen(L("hb_cab_reset_title"), L("hb_cab_reset_sub"), Pop);
            var email = CabKit.Input(L("hb_cab_email"), false);
            s.Body.Children.Add(email);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_send_code"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string addr = "";
                    await Dispatcher.UIThread.InvokeAsync(() => addr = email.Text?.Trim() ?? "");
                    // Only the email goes to the start endpoint. On success, the address is
                    // carried into ResetFinish, which sends it with the code and the new password.
                    var res = await HbApiClient.Request("POST", "auth/password-reset/start",
                        new Dictionary<string, object?> { ["email"] = addr });
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        CabKit.Toast(Host, L("hb_cab_reset_sent"));
                        Push(new CabRoute.ResetFinish(addr));
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_login"), true, false, Pop));
            return s.Root;
        }

        private Control ResetFinishScreen(string addr)
        {
            // This form adds no back button of its own; the Pop passed to Screen is its only way
            // back.
            var s = CabKit.Screen(L("hb_cab_newpw_title"), L("hb_cab_newpw_sub"), Pop);
            var code = CabKit.Input(L("hb_cab_code"), false);
            var pw = CabKit.Input(L("hb_cab_newpw"), true);
            var pw2 = CabKit.Input(L("hb_cab_password2"), true);
            s.Body.Children.Add(code); s.Body.Children.Add(pw); s.Body.Children.Add(pw2);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_save_pw"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string c = "", password = "", confirmation = "";
                    // The code is trimmed, while both new passwords are sent exactly as typed.
                    await Dispatcher.UIThread.InvokeAsync(() => { c = code.Text?.Trim() ?? ""; password = pw.Text ?? ""; confirmation = pw2.Text ?? ""; });
                    var res = await HbApiClient.Request("POST", "auth/password-reset/finish",
                        new Dictionary<string, object?> { ["email"] = addr, ["code"] = c, ["password"] = password, ["password_confirmation"] = confirmation });
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        CabKit.Toast(Host, L("hb_cab_pw_changed"), false);
                        // As with registration, no token is taken here, and the flow returns to
                        // Login so the user signs in with the new password.
                        Reset(new CabRoute.Login());
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            return s.Root;
        }

        /// <summary>
        /// Works in two phases: a start request returns a Telegram URL and a state value, then a
        /// background loop polls with that state until the bot reports the sign-in.
        /// </summary>
        private Control TelegramScreen(CancellationToken ct)
        {
            var s = CabKit.Screen(L("hb_cab_tg_title"), L("hb_cab_tg_sub"), Pop);
            var how = CabKit.Card(L("hb_cab_tg_how"));
            how.Inner.Children.Add(CabKit.Line(L("hb_cab_tg_steps"), 15));
            s.Body.Children.Add(how.Root);
            var waitBox = new StackPanel { Spacing = 10 };
            s.Body.Children.Add(waitBox);
            // busy guards the start request. waiting is set only once, so each instance of this
            // screen runs at most one poll loop.
            bool busy = false, waiting = false;
            // openBtn is declared before it is assigned so that its own handler can refer to it.
            Control? openBtn = null;
            // Runs on the UI thread: it enables and disables openBtn and opens the link.
            openBtn = CabKit.CabButton(L("hb_cab_tg_open"), false, false, () => Dispatcher.UIThread.Post(async () =>
            {
                if (busy) return;
                // Instead of SetBusy, only this button is disabled, which leaves the legacy and
                // back buttons usable during the request.
                busy = true; openBtn!.IsEnabled = false;
                try
                {
                    var res = await HbApiClient.Request("POST", "auth/telegram/start", new Dictionary<string, object?>());
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        var d = HbApiClient.JObj(res.Data);
                        var url = HbApiClient.JStr(d, "telegram_url");
                        // state identifies this attempt in the poll requests that follow.
                        var state = HbApiClient.JStr(d, "state");
                        if (string.IsNullOrWhiteSpace(url)) { await CabKit.ErrorDialog(Host, L("hb_cab_tg_start_failed")); return; }
                        // waitBox is cleared before the waiting line and the retry button are
                        // added, so it holds only one set.
                        waitBox.Children.Clear();
                        waitBox.Children.Add(CabKit.Line(L("hb_cab_tg_waiting"), 15));
                        waitBox.Children.Add(CabKit.CabButton(L("hb_cab_tg_retry"), true, false,
                            () => { try { CabKit.OpenHttps(url); } catch { } }));
                        try { CabKit.OpenHttps(url); } catch { }
                        // The loop gets the ct passed to this screen, so cancelling that token
                        // stops the polling. Once waiting is true, the finally block no longer
                        // re-enables openBtn, and it stays disabled.
                        if (!waiting) { waiting = true; Fire(() => PollTelegramAsync(state, ct)); }
                    });
                }
                finally { busy = false; if (!waiting) openBtn!.IsEnabled = true; }
            }));
            s.Body.Children.Add(openBtn);
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_legacy_btn"), true, false, () => Push(new CabRoute.Legacy())));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_login"), true, false, () => Reset(new CabRoute.Login())));
            return s.Root;
        }

        private async Task PollTelegramAsync(string state, CancellationToken ct)
        {
            // The deadline is five minutes after the loop starts. With 1800 ms between polls, the
            // wake at 1.8 × 167 = 300.6 s passes it, so at most 166 poll requests are sent, and
            // fewer when requests take time.
            var deadline = DateTime.UtcNow.AddMinutes(5);
            // Cancellation ends the loop quietly through the OperationCanceledException catch. Any
            // other exception also ends it, with no message shown.
            try
            {
                while (true)
                {
                    await Task.Delay(1800, ct);
                    if (DateTime.UtcNow >= deadline)
                    {
                        // Every exit except success shows a message through Say and then calls
                        // Render.
                        await Say(ct, L("hb_cab_tg_expired")); Render(); return;
                    }
                    // ct is passed to the request as well, so a poll in flight can be cancelled
                    // too.
                    var res = await HbApiClient.Request("GET", $"auth/telegram/poll?state={state}", null, null, ct);
                    // If the token was cancelled while the request ran, the result is dropped
                    // without any message.
                    if (ct.IsCancellationRequested) return;
                    if (!res.Success) { await Say(ct, res.ErrorMessage ?? L("hb_cab_tg_poll_failed")); Render(); return; }
                    var d = HbApiClient.JObj(res.Data);
                    // Any status other than "authorized" simply waits for the next round.
                    if (HbApiClient.JStr(d, "status") != "authorized") continue;
                    var t = HbApiClient.JStr(d, "token");
                    if (string.IsNullOrWhiteSpace(t)) { await Say(ct, L("hb_cab_no_token")); Render(); return; }
                    // The token is stored before the routing step, just as in the other sign-in
                    // paths.
                    session.Token = t;
                    // needs_email_binding is compared as text with "true", and any other value
                    // leads to OnLoggedIn.
                    bool needsBind = HbApiClient.JStr(d, "needs_email_binding") == "true";
                    Ui(ct, () => { if (needsBind) Push(new CabRoute.BindEmailFresh()); else OnLoggedIn(); });
                    return;
                }
            }
            catch (OperationCanceledException) { }
            catch { /* ignore */ }
        }

        // ---------------- legacy --------------

        private Control LegacyScreen()
        {
            // The sign-in form is shown below two explanatory cards.
            var s = CabKit.Screen(L("hb_cab_leg_title"), L("hb_cab_leg_sub"), Pop);
            var guide = CabKit.Card(L("hb_cab_leg_guide"));
            guide.Inner.Children.Add(CabKit.Line(L("hb_cab_leg_guide_text"), 15));
            s.Body.Children.Add(guide.Root);
            var what = CabKit.Card(L("hb_cab_leg_what"));
            what.Inner.Children.Add(CabKit.Line(L("hb_cab_leg_what_text"), 15));
            s.Body.Children.Add(what.Root);
            var ident = CabKit.Input(L("hb_cab_leg_id"), false);
            var usi = CabKit.Input(L("hb_cab_leg_usi"), false);
            s.Body.Children.Add(ident); s.Body.Children.Add(usi);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_login_btn"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string id = "", u = "";
                    // Both the identifier and the key are trimmed, unlike the passwords on the
                    // other forms.
                    await Dispatcher.UIThread.InvokeAsync(() => { id = ident.Text?.Trim() ?? ""; u = usi.Text?.Trim() ?? ""; });
                    var res = await HbApiClient.Request("POST", "auth/legacy-login",
                        new Dictionary<string, object?> { ["identifier"] = id, ["usi"] = u });
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        var d = HbApiClient.JObj(res.Data);
                        var t = HbApiClient.JStr(d, "token");
                        // A missing token gets this screen's own error text instead of the generic
                        // no-token message.
                        if (string.IsNullOrWhiteSpace(t)) { await CabKit.ErrorDialog(Host, L("hb_cab_leg_failed")); return; }
                        session.Token = t;
                        // The branch matches the Telegram path: an account without an email is
                        // sent to binding first.
                        if (HbApiClient.JStr(d, "needs_email_binding") == "true") Push(new CabRoute.BindEmailFresh());
                        else OnLoggedIn();
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back_login"), true, false, Pop));
            return s.Root;
        }

        // ---------------- bind email -----------

        private Control BindEmailScreen()
        {
            // No back action is given here; the way to leave without binding is the later button
            // below.
            var s = CabKit.Screen(L("hb_cab_bind_title"), L("hb_cab_bind_sub"));
            var email = CabKit.Input(L("hb_cab_email"), false);
            var pw = CabKit.Input(L("hb_cab_password10"), true);
            var pw2 = CabKit.Input(L("hb_cab_password2"), true);
            var consent = CabKit.Consent(L("hb_cab_consent"));
            s.Body.Children.Add(email); s.Body.Children.Add(pw); s.Body.Children.Add(pw2); s.Body.Children.Add(consent);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_get_code"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string addr = "", password = "", confirmation = ""; bool consented = false;
                    // The inputs are read as in registration, with null consent treated as false
                    // and untrimmed passwords.
                    await Dispatcher.UIThread.InvokeAsync(() => { addr = email.Text?.Trim() ?? ""; password = pw.Text ?? ""; confirmation = pw2.Text ?? ""; consented = consent.IsChecked == true; });
                    // Unlike the sign-in requests, the binding requests pass token as an extra
                    // argument.
                    var res = await HbApiClient.Request("POST", "auth/bind-email/start",
                        new Dictionary<string, object?> { ["email"] = addr, ["password"] = password, ["password_confirmation"] = confirmation, ["consent"] = consented }, token);
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        // The address is forwarded, so the verify screen sends the same email with
                        // the code.
                        Push(new CabRoute.BindVerify(addr));
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            // Skips binding and goes straight to OnLoggedIn.
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_later"), true, false, () => OnLoggedIn()));
            return s.Root;
        }

        private Control BindVerifyScreen(string addr)
        {
            var s = CabKit.Screen(L("hb_cab_verify_title"), L("hb_cab_bind_verify_sub", addr), Pop);
            var code = CabKit.Input(L("hb_cab_code"), false);
            s.Body.Children.Add(code);
            bool busy = false;
            s.Body.Children.Add(CabKit.CabButton(L("hb_cab_bind_confirm"), false, false, () => Fire(async () =>
            {
                if (busy) return;
                busy = true; s.SetBusy(true);
                try
                {
                    string v = "";
                    await Dispatcher.UIThread.InvokeAsync(() => v = code.Text?.Trim() ?? "");
                    // The same token argument is sent as in the start request.
                    var res = await HbApiClient.Request("POST", "auth/bind-email/verify",
                        new Dictionary<string, object?> { ["email"] = addr, ["code"] = v }, token);
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                        CabKit.Toast(Host, L("hb_cab_bind_done"), false);
                        // No new token is read here; the stored session stays in place, and
                        // OnLoggedIn runs after the toast.
                        OnLoggedIn();
                    });
                }
                finally { busy = false; s.SetBusy(false); }
            })));
            return s.Root;
        }
    }
}
