/*
 * Builds two account-screen actions on the cabinet window: a handler that starts a password reset
 * and a loader that fills the notifications screen. Each runs its request through Fire, then
 * switches to the UI thread to show an error dialog or update the screen. The notification list is
 * cleared and rebuilt on every load. Each delete or clear-all reloads it with the same screen and
 * tag. A 401 response ends the session instead of showing an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TelriRel.Services;

namespace TelriRel.Views.Cabinet;

internal partial class CabinetWindow : HbPage
{
	Action PwReset(CabKit.ScreenRef s, TextBox email)
	{
		// The busy flag is captured by the returned closure, so clicks are ignored while a request
		// is pending. The finally block resets it even if the request throws.
		bool busy = false;
		return () => Fire(async delegate
		{
			if (busy) return;
			busy = true;
			s.SetBusy(true);
			try {
				string addr = "";
				// The text box is read on the UI thread, because Avalonia controls must be
				// accessed there.
				await Dispatcher.UIThread.InvokeAsync(() => addr = (email.Text ?? "").Trim());
				HbApiResult res = await HbApiClient.Request("POST", "auth/password-reset/start", new Dictionary<string, object?> { ["email"] = addr }, null, default);
				await Dispatcher.UIThread.InvokeAsync(async delegate
				{
					if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
					Push(new CabRoute.ResetFinish(addr));
				});
			} finally { busy = false; s.SetBusy(false); }
		});
	}

	void LoadNotifications(CabKit.ScreenRef s, object? tag)
	{
		// The token is captured when the load starts, but the delete and clear-all handlers read
		// the token field when they are clicked.
		string tok = token;
		Fire(async delegate
		{
			HbApiResult res = await HbApiClient.Request("GET", "notifications", null, tok, default);
			Dispatcher.UIThread.Post(async delegate
			{
				// Drops the response if the screen's tag changed since the load began, so a late
				// result cannot overwrite a newer screen.
				if (liveTag != tag) return;
				s.SetBusy(false);
				try
				{
					if (!res.Success && res.Status == 401) { OnSessionLost(true); return; }
					if (!res.Success) { await CabKit.ErrorDialog(Host, res.ErrorMessage ?? L("hb_cab_request_failed")); return; }
					s.Body.Children.Clear();
					var notices = JArr(res.Data).OfType<System.Text.Json.Nodes.JsonObject>().ToList();
					if (notices.Count == 0) s.Body.Children.Add(CabKit.Line(L("hb_cab_notifs_empty"), 16, false, false));
					foreach (var o in notices)
					{
						string sub = JStr(o, "subject");
						// An empty subject falls back to a generic item title.
						CabKit.CardRef c = CabKit.Card(sub == "" ? L("hb_cab_notif_item") : sub, null);
						c.Inner.Children.Add(CabKit.Line(JStr(o, "body"), 15, false, false));
						if (JStr(o, "sent_at") != "") c.Inner.Children.Add(CabKit.Line(JStr(o, "sent_at"), 13, false, false));
						string nid = JStr(o, "id");
						c.Inner.Children.Add(CabKit.CabButton(L("hb_cab_delete"), false, true, () => { Fire(async delegate
						{
							var r = await HbApiClient.Request("DELETE", "notifications/" + nid, null, token, default);
							Dispatcher.UIThread.Post(async delegate
							{
								try
								{
									if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
									if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
									// Reloads with the same tag, so the stale-result check still
									// passes while this screen stays live.
									LoadNotifications(s, tag);
								}
								catch { }
							});
						}); }));
						s.Body.Children.Add(c.Root);
					}
					if (notices.Count > 0) s.Body.Children.Add(CabKit.CabButton(L("hb_cab_clear_all"), false, true, () => { Fire(async delegate
					{
						// Declining the confirmation returns before any request is sent.
						if (!await Ask(screenToken, L("hb_cab_clear_title"), "", L("hb_cab_clear_btn"))) return;
						var r = await HbApiClient.Request("DELETE", "notifications", null, token, default);
						Dispatcher.UIThread.Post(async delegate
						{
							try
							{
								if (!r.Success && r.Status == 401) { OnSessionLost(true); return; }
								if (!r.Success) { await CabKit.ErrorDialog(Host, r.ErrorMessage ?? L("hb_cab_request_failed")); return; }
								LoadNotifications(s, tag);
							}
							catch { }
						});
					}); }));
					s.Body.Children.Add(CabKit.CabButton(L("hb_cab_back"), true, false, Pop));
				}
				catch { }
			});
		});
	}
}
