/*
 * Edits a policy-group profile. The constructor fills the subscription and fallback lists, copies
 * the edited profile's values (or defaults) into private fields, then sets ready and draws the
 * form. RenderForm rebuilds every control from those fields, and each control's callback writes
 * its change back, so toggling the test-outbounds switch redraws the form to show or hide the
 * fallback picker. DoSaveAsync checks the remarks, maps the chosen type and subscription labels
 * back to indices and ids, writes them onto a clone of the initial config, saves it and closes the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Models;
using TelriRel.Services;

namespace TelriRel.Views.Servers
{
    /// <summary>Policy-group editor with subscription list and filter.</summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal class ServerGroupWindow : ServerEditorBase
    {
        /// <summary>
        /// Type labels. A group's stored type is the index of its label in this array, not the
        /// label text.
        /// </summary>
        private readonly string[] typeEntries;
        /// <summary>
        /// subIds and subDisplay run in parallel: index 0 is the all-subscriptions entry with an
        /// empty id, followed by one entry per loaded subscription in load order.
        /// </summary>
        private readonly List<string> subIds = new List<string>();
        private readonly List<string> subDisplay = new List<string>();
        private readonly List<string> fallbackSuggestions = new List<string>();
        private string remarks;
        private string filter;
        private string typeValue;
        private string subValue;
        private bool testOutbounds;
        private string fallbackTag;
        /// <summary>
        /// Set by a failed save so the remarks field is drawn in its error state on the next
        /// render.
        /// </summary>
        private bool remarksErr;
        /// <summary>
        /// Stays false until the constructor has set every field, and RenderForm returns without
        /// drawing while it is false.
        /// </summary>
        private bool ready;

        public ServerGroupWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
            typeEntries = Opt("policy_group_type");
            subDisplay.Add(L("filter_config_all"));
            subIds.Add("");
            foreach (var s in HbSubs.Load())
            {
                // A subscription without remarks, or with remarks an earlier entry already shows, is
                // shown by its guid, so no entry is blank and each label maps back to one id.
                subDisplay.Add(s.Remarks.Length > 0 && !subDisplay.Contains(s.Remarks) ? s.Remarks : s.Guid);
                subIds.Add(s.Guid);
            }
            fallbackSuggestions.Add("direct");
            fallbackSuggestions.Add("block");
            fallbackSuggestions.AddRange(store.GetProfileRemarks(new HashSet<string> { "CUSTOM", "POLICYGROUP" }));

            var p = editGuid.Length > 0 ? store.Profiles.FirstOrDefault(x => x.Guid == editGuid) : null;
            remarks = p?.Remarks ?? "";
            filter = p?.PolicyGroupFilter ?? "";
            var type = p != null && int.TryParse(p.PolicyGroupType, out var ti) ? ti : 0;
            // Defaults to true for a new group, when the stored flag is unset, or when the type
            // has no observatory. For example, stored type 1 with the flag false loads as true,
            // while type 2 with false loads as false.
            testOutbounds = p?.PolicyGroupTestOutbounds != false || !SupportsObservatory(type.ToString());
            fallbackTag = p?.PolicyGroupFallbackTag ?? "";
            // A stored type beyond the label list falls back to the first label, and an empty list
            // gives an empty value. For example, stored type 5 with three labels selects label 0.
            typeValue = typeEntries.Length > type ? typeEntries[type] : typeEntries.Length > 0 ? typeEntries[0] : "";
            var si = 0;
            // An edited profile's own subscription takes priority, and the subId passed in only
            // preselects for a new group. An id not found in either case leaves the all entry
            // selected.
            if (p != null)
            {
                var idx = subIds.IndexOf(p.PolicyGroupSubscriptionId ?? "");
                if (idx >= 0) si = idx;
            }
            else if (subId != null && subId.Length > 0)
            {
                var idx = subIds.IndexOf(subId);
                if (idx >= 0) si = idx;
            }
            subValue = subDisplay[si];

            ready = true;
            RenderForm();
        }

        protected override string TypeName => nameof(EConfigType.POLICYGROUP);
        protected override bool ShowNetwork => false;
        protected override bool ShowSecurity => false;
        protected override string DeleteConfirmKey => "confirm_delete_policy_group";

        protected override void ProtocolFields() { }

        private static bool SupportsObservatory(string typeValue) =>
            typeValue == "2" || typeValue == "3";

        private string SelectedType()
        {
            // Returns the label's index as a string, which is the form SupportsObservatory
            // compares.
            var i = Array.IndexOf(typeEntries, typeValue);
            return (i < 0 ? 0 : i).ToString();
        }

        protected override void RenderForm()
        {
            if (!ready) return;
            form.Children.Clear();
            form.Children.Add(Field(L("server_lab_remarks"), remarks, v => { remarks = v; }, remarksErr));
            form.Children.Add(Combo(L("title_policy_group_type"), typeEntries, typeValue, v => { typeValue = v; }, true));
            form.Children.Add(Combo(L("title_policy_group_subscription_id"), subDisplay.ToArray(), subValue, v => { subValue = v; }));
            form.Children.Add(Field(L("title_policy_group_subscription_filter"), filter, v => { filter = v; }));

            // Test-outbounds and fallback appear only for types 2 and 3. The switch's callback
            // redraws so the fallback picker appears or disappears at once.
            var showTestOutbounds = SupportsObservatory(SelectedType());
            if (showTestOutbounds)
            {
                form.Children.Add(TelriRel.Views.Settings.SetKit.SwitchRow(
                    L("title_policy_group_test_outbounds"), null, testOutbounds,
                    v => { testOutbounds = v; RenderForm(); }, indented: true));
                if (testOutbounds)
                    form.Children.Add(Combo(L("title_policy_group_fallback"), fallbackSuggestions.ToArray(), fallbackTag,
                        v => { fallbackTag = v; }));
            }

            form.Children.Add(new Border { Height = 36 });
        }

        protected override async Task DoSaveAsync()
        {
            CommitCombos();
            // Blank or whitespace-only remarks stop the save and redraw the form with the error
            // shown, and the window stays open.
            remarksErr = remarks.Trim().Length == 0;
            if (remarksErr) { RenderForm(); return; }

            // Labels not found in their lists fall back to index 0, which is the first type and
            // the all-subscriptions entry.
            var ti = Array.IndexOf(typeEntries, typeValue);
            if (ti < 0) ti = 0;
            var si = subDisplay.IndexOf(subValue);
            if (si < 0) si = 0;

            var c = initialConfig.Clone();
            c.ConfigType = nameof(EConfigType.POLICYGROUP);
            c.Remarks = remarks.Trim();
            c.PolicyGroupFilter = filter.Trim();
            c.PolicyGroupType = ti.ToString();
            // The all-subscriptions entry is stored as null rather than as an empty id, and a
            // blank fallback tag is likewise stored as null.
            c.PolicyGroupSubscriptionId = subIds[si].Length > 0 ? subIds[si] : null;
            // Saved as held, even for types where the switch is hidden.
            c.PolicyGroupTestOutbounds = testOutbounds;
            c.PolicyGroupFallbackTag = fallbackTag.Trim().Length > 0 ? fallbackTag.Trim() : null;
            // The profile's own SubId is kept if it is set; only a blank one takes the
            // subscription this window was opened with.
            if ((c.SubId ?? "").Length == 0 && subscriptionId is { Length: > 0 }) c.SubId = subscriptionId;
            // For example, type label X, subscription Home and filter us give "X - Home - us", and
            // an empty filter leaves a trailing " - ".
            c.Description = $"{typeEntries[ti]} - {subDisplay[si]} - {c.PolicyGroupFilter}";

            SavedGuid = store.SaveServer(editGuid, c);
            RestartService = isRunning;
            RequestClose();
            // Nothing is awaited; this line only satisfies the async override.
            await Task.CompletedTask;
        }
    }
}
