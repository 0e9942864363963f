/*
 * Handlers for the cabinet pages of this partial window class. Rename, Copy, Delete and both
 * registration steps wrap their work in Fire. Rename, Delete and the registration steps await a
 * prompt or an API request, then handle the result on Dispatcher.UIThread: a 401 ends the session,
 * other failures show an error dialog, and success re-renders, toasts and pops, pushes a route or
 * logs in. Registration runs in two steps, and the verify step receives the address that the start
 * step put in its route.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet;

internal partial class CabinetWindow : HbPage
{
    /// <summary>Timer tick of the scripted auto-open sequence: each tick pushes the next route, and the
    /// timer stops once every route has been shown.</summary>
    EventHandler AutoOpenTick(CabRoute[] seq, DispatcherTimer t)
    {
        // i lives in the closure, so it persists across ticks and each AutoOpenTick call gets its
        // own counter. With three routes, ticks one to three push seq[0] to seq[2], and the fourth
        // tick sees i == 3 and stops t.
        int i = 0;
        return (_, _) =>
        {
            if (i >= seq.Length) { t.Stop(); return; }
            Push(seq[i++]);
        };
    }

    void Rename(CancellationToken ct, JsonObject item, string? usi)
    {
        Fire(async () =>
        {
            string? label = await AskText(ct, L("hb_cab_myname"), JStr(item, "custom_label"), L("hb_cab_name_hint"), L("hb_cab_save"));
            // Only null counts as cancelling; an empty string is still sent as the new label.
            if (label == null)
            {
                return;
            }
            // ct covers only the prompt. The request itself runs with CancellationToken.None and
            // the window's token.
            HbApiResult res = await HbApiClient.Request("PUT", "services/" + usi + "/label", new Dictionary<string, object?>
            {
                ["label"] = label,
            }, token, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // The 401 check comes first, so a lost session never shows the generic error
                    // dialog. The empty catch swallows any exception from the dialog or Render.
                    if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                    if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                    Render();
                }
                catch
                {
                }
            });
        });
    }

    void Import(string? subUrl, string? subRemarks)
    {
        ImportSubscription(subUrl, subRemarks);
    }

    void Copy(string? subUrl)
    {
        Fire(async () =>
        {
            try
            {
                // The clipboard copy is marshalled onto the UI thread, and any failure is
                // swallowed.
                await Dispatcher.UIThread.InvokeAsync(() => CabKit.CopyText(Host, "Subscription URL", subUrl));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Queues the QR dialog onto the UI thread, so callers on any thread can use it.
    /// </summary>
    void PostQr(string? subUrl)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await CabKit.QrDialog(Host, subUrl, L("hb_cab_qr_title"));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Unlike PostQr, this awaits the dialog directly, so it assumes the caller is already on the
    /// UI thread.
    /// </summary>
    async void Qr(string? subUrl)
    {
        try
        {
            await CabKit.QrDialog(Host, subUrl, L("hb_cab_qr_title"));
        }
        catch
        {
        }
    }

    void Delete(CancellationToken ct, string? usi)
    {
        Fire(async () =>
        {
            bool ok = await Ask(
                ct,
                L("hb_cab_delete_title"),
                L("hb_cab_delete_msg"),
                L("hb_cab_delete"));
            // A declined confirmation returns before any request is sent.
            if (!ok)
            {
                return;
            }
            HbApiResult res = await HbApiClient.Request("DELETE", "services/" + usi, null, token, CancellationToken.None);
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
                    if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
                    // After a successful delete, it shows a toast and then pops back off the
                    // deleted service's screen.
                    CabKit.Toast(Host, L("hb_cab_deleted"), false);
                    Pop();
                }
                catch
                {
                }
            });
        });
    }

    /// <summary>Register step 1.</summary>
    Action DoStart(CabKit.ScreenRef s, TextBox email, TextBox pw, TextBox pw2, CheckBox consent)
    {
        // busy is shared by every invocation of the returned action. A second click during a
        // request returns at once, and the finally block clears both the flag and the screen's
        // busy state even if the request throws.
        bool busy = false;
        async Task go()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            s.SetBusy(true);
            try
            {
                string addr = "";
                // The e-mail is read and trimmed on the UI thread. The passwords are sent
                // untrimmed.
                await Dispatcher.UIThread.InvokeAsync(() => addr = (email.Text ?? "").Trim());
                // null is passed where the other requests pass the session token.
                HbApiResult res = await HbApiClient.Request("POST", "auth/register/start", new Dictionary<string, object?>
                {
                    ["email"] = addr, ["password"] = pw.Text ?? "", ["password_confirmation"] = pw2.Text ?? "",
                    ["consent"] = consent.IsChecked ?? false,
                }, null, CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (res.Success)
                    {
                        // The trimmed address travels in the route and later reaches DoVerify as
                        // addr.
                        Push(new CabRoute.RegisterVerify(addr));
                    }
                    else
                    {
                        await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed"));
                    }
                });
            }
            finally
            {
                busy = false;
                s.SetBusy(false);
            }
        }
        return () => Fire(go);
    }

    /// <summary>Register step 2.</summary>
    Action DoVerify(CabKit.ScreenRef s, TextBox code, string addr)
    {
        bool busy = false;
        async Task go()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            s.SetBusy(true);
            try
            {
                string c = "";
                await Dispatcher.UIThread.InvokeAsync(() => c = (code.Text ?? "").Trim());
                // Sends the address from step one together with the trimmed code. On success,
                // Login is awaited on the UI thread.
                HbApiResult res = await HbApiClient.Request("POST", "auth/register/verify", new Dictionary<string, object?>
                {
                    ["email"] = addr, ["code"] = c,
                }, null, CancellationToken.None);
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (res.Success)
                    {
                        OnLoggedIn();
                    }
                    else
                    {
                        await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed"));
                    }
                });
            }
            finally
            {
                busy = false;
                s.SetBusy(false);
            }
        }
        return () => Fire(go);
    }
}
