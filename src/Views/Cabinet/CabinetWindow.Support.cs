/*
 * The two support handlers read the trimmed billing snapshot, take a link by key and pass it to
 * CabKit.OpenHttps, showing a localized message through _host only when that call returns false;
 * the UI helper marshals work onto the Avalonia UI thread.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TelriRel.Services;
using TelriRel.Views;


namespace TelriRel.Views.Cabinet
{
    internal partial class CabinetWindow : HbPage
    {
        private CabinetWindow _host => this;
        private CabinetWindow _kit => this;
        private System.Threading.CancellationToken ct => screenCts?.Token ?? System.Threading.CancellationToken.None;

        /// <summary>The last billing summary that LoadCabBalance received.</summary>
        private System.Text.Json.Nodes.JsonObject? billingSnapshot;

        private System.Text.Json.Nodes.JsonObject BillingSnapshotTrimmedOrNull() => billingSnapshot ?? new System.Text.Json.Nodes.JsonObject();
        private async Task Hb_OpenSupportBot_Internal()
        {
            var snap = _kit.BillingSnapshotTrimmedOrNull();
            // The link is looked up by key on every call, so a refreshed snapshot is picked up
            // without extra state.
            if (!CabKit.OpenHttps(CabinetWindow.JStr(snap, "support_bot_url")))
            {
                await _host.Say(ct, CabinetWindow.L("hb_cab_open_link_failed"));
            }
        }

        private async Task Hb_OpenSupportChat_Internal()
        {
            var snap = _kit.BillingSnapshotTrimmedOrNull();
            // Same flow as the bot handler, differing only in the key read.
            if (!CabKit.OpenHttps(CabinetWindow.JStr(snap, "support_chat_url")))
            {
                await _host.Say(ct, CabinetWindow.L("hb_cab_open_link_failed"));
            }
        }

        private async Task Hb_UiInvoke_Internal(Func<Task> work)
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
