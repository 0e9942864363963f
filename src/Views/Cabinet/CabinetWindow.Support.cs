/*
 * The two support handlers read the billing snapshot, take a link by key and pass it to
 * CabKit.OpenHttps, showing a localized message only when that call returns false; the UI helper
 * marshals work onto the Avalonia UI thread.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TelriRel.Services;


namespace TelriRel.Views.Cabinet
{
    internal partial class CabinetWindow : HbPage
    {
        private CancellationToken screenToken => screenCts?.Token ?? CancellationToken.None;

        /// <summary>The last billing summary that LoadCabBalance received.</summary>
        private JsonObject? billingSnapshot;

        private JsonObject BillingSnapshotOrEmpty() => billingSnapshot ?? new JsonObject();
        private async Task OpenSupportBotAsync()
        {
            var snap = BillingSnapshotOrEmpty();
            // The link is looked up by key on every call, so a refreshed snapshot is picked up
            // without extra state.
            if (!CabKit.OpenHttps(JStr(snap, "support_bot_url")))
            {
                await Say(screenToken, L("hb_cab_open_link_failed"));
            }
        }

        private async Task OpenSupportChatAsync()
        {
            var snap = BillingSnapshotOrEmpty();
            // Same flow as the bot handler, differing only in the key read.
            if (!CabKit.OpenHttps(JStr(snap, "support_chat_url")))
            {
                await Say(screenToken, L("hb_cab_open_link_failed"));
            }
        }

        private async Task UiInvokeAsync(Func<Task> work)
        {
            try
            {
                // InvokeAsync with a Func<Task> also awaits the returned task, so errors thrown
                // inside work reach this try and end here; the caller always sees normal
                // completion.
                await Dispatcher.UIThread.InvokeAsync(work);
            }
            catch
            {
            }
        }

    }
}
