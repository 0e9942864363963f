/*
 * Builds a form for adding or editing one subscription and writes the result back into the saved
 * subscription list. The constructor loads the record whose Guid matches the given id, copies its
 * values into private fields, or uses defaults if no record matches, and then renders the form.
 * Each text control writes its value into those fields as it changes. DoSave validates the fields
 * and, on failure, sets error flags and rebuilds the form so the flags show; otherwise it updates
 * or adds the record and saves. DoDeleteAsync can ask for confirmation, then removes the record
 * and reloads the main list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// <summary>Add / edit a subscription.</summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class SubEditWindow : HbChromeWindow
{
    private static readonly IBrush ERR = new SolidColorBrush(Color.FromUInt32(0xFFFFB4AB), 1);
    private static readonly IBrush OKB = new SolidColorBrush(Color.FromUInt32(0x73FF2E3F), 1);
    private static readonly IBrush DIM = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0), 1);
    private static string L(string k) => T.S(k);

    private readonly SubWindow owner;
    private readonly MainWindow main;
    private readonly string editSubId;
    private readonly string initialRemarks;
    private readonly string[] suggestions;

    private readonly StackPanel form = new StackPanel();
    /// <summary>
    /// These fields hold what the form currently shows. RenderForm reads them, so text typed so far
    /// survives a rebuild. Only DoSave sets the three error flags.
    /// </summary>
    private string remarks, url, userAgent, requestHeaders, filter, updateInterval, prevProfile, nextProfile;
    private bool enabled, autoUpdate, allowInsecureUrl, remarksErr, urlErr, intervalErr;

    public SubEditWindow(SubWindow owner, string editSubId)
    {
        // A null id becomes an empty string, and an empty id also gives a top bar without a delete
        // button.
        this.owner = owner; main = owner.Main; this.editSubId = editSubId ?? ""; Width = 440; Height = 720; MinWidth = 380; MinHeight = 560;
        Title = L("title_sub_setting"); Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11), 1);
        // These are the distinct non-empty remarks of all profiles, and both proxy dropdowns share
        // this array as their suggestions.
        suggestions = main.VM.Store.Profiles.Select(p => p.Remarks).Where(r => r.Length > 0).Distinct().ToArray();
        var cur = HbSubs.Load().FirstOrDefault(x => x.Guid == this.editSubId);
        remarks = cur?.Remarks ?? ""; url = cur?.Url ?? ""; userAgent = cur?.UserAgent ?? ""; requestHeaders = cur?.RequestHeaders ?? "";
        // The interval is kept as text so the field can hold any input until save; a new
        // subscription starts at 1440.
        filter = cur?.Filter ?? ""; updateInterval = cur != null ? cur.UpdateInterval.ToString() : "1440";
        prevProfile = cur?.PrevProfile ?? ""; nextProfile = cur?.NextProfile ?? "";
        enabled = cur?.Enabled ?? true; autoUpdate = cur?.AutoUpdate ?? true; allowInsecureUrl = cur?.AllowInsecureUrl ?? false;
        // This is captured before any editing, so the delete confirmation names the saved remarks
        // rather than the typed text.
        initialRemarks = remarks;
        RenderForm();

        var dock = new DockPanel { LastChildFill = true };
        Control top = this.editSubId.Length > 0
            ? SetKit.TopBar(L("title_sub_setting"), Close,
                SetKit.IconButton("delete", () => _ = DoDeleteAsync(), L("acc_delete")),
                SetKit.IconButton("fab_check", DoSave, L("acc_save")))
            : SetKit.TopBar(L("title_sub_setting"), Close,
                SetKit.IconButton("fab_check", DoSave, L("acc_save")));
        dock.Children.Add(top);
        dock.Children.Add(new ScrollViewer { Content = form });
        DockPanel.SetDock(top, global::Avalonia.Controls.Dock.Top);
        Content = dock;
    }

    private void RenderForm()
    {
        // The whole form is rebuilt from the fields, which is how error flags and switch states
        // reach the controls.
        form.Children.Clear();
        form.Children.Add(Field(L("sub_setting_remarks"), remarks, v => remarks = v, remarksErr));
        // Passing errorTip as true makes the tip, present only while urlErr is set, use the error
        // brush.
        form.Children.Add(Field(L("sub_setting_url"), url, v => url = v, urlErr, urlErr ? L("toast_invalid_url") : null, true));
        // The false binds to isError, so these fields never show an error border or a tip.
        form.Children.Add(Field(L("sub_setting_user_agent"), userAgent, v => userAgent = v, false));
        form.Children.Add(Field(L("sub_setting_request_headers"), requestHeaders, v => requestHeaders = v, false));
        form.Children.Add(Field(L("sub_setting_filter"), filter, v => filter = v, false));
        form.Children.Add(SetKit.SwitchRow(L("sub_setting_enable"), null, enabled, v => { enabled = v; RenderForm(); }));
        form.Children.Add(SetKit.SwitchRow(L("sub_auto_update"), null, autoUpdate, v => { autoUpdate = v; RenderForm(); }));
        form.Children.Add(Field(L("title_pref_auto_update_interval"), updateInterval, v => updateInterval = v, intervalErr, intervalErr ? L("toast_invalid_update_interval") : null, true));
        form.Children.Add(SetKit.SwitchRow(L("sub_allow_insecure_url"), null, allowInsecureUrl, v => { allowInsecureUrl = v; RenderForm(); }));
        form.Children.Add(Dropdown(L("sub_setting_pre_profile"), L("sub_setting_pre_profile_tip"), prevProfile, v => prevProfile = v, L("sub_setting_entry_proxy_tip")));
        // Both dropdowns use the entry-proxy placeholder key; only their tips differ.
        form.Children.Add(Dropdown(L("sub_setting_next_profile"), L("sub_setting_pre_profile_tip"), nextProfile, v => nextProfile = v, L("sub_setting_exit_proxy_tip")));
        form.Children.Add(new Border { Height = 36 });
    }

    private Control Field(string label, string initial, Action<string> commit, bool isError, string? tip = null, bool errorTip = false)
    {
        var c = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        c.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = DIM });
        var box = new TextBox { Text = initial, Background = Brushes.Transparent, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA), 1),
            CaretBrush = new SolidColorBrush(Color.FromUInt32(0xFFFF5040), 1), BorderBrush = isError ? ERR : OKB, SelectionBrush = new SolidColorBrush(Color.FromUInt32(0x66FF5040), 1) };
        // Every change is stored at once without validation; checks wait for DoSave.
        box.TextChanged += (_, _) => commit(box.Text ?? "");
        c.Children.Add(box);
        if (tip != null) c.Children.Add(new TextBlock { Text = tip, FontSize = 12, Foreground = errorTip ? ERR : DIM, TextWrapping = TextWrapping.Wrap });
        return c;
    }

    private Control Dropdown(string label, string placeholder, string initial, Action<string> commit, string tip)
    {
        var c = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        c.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = DIM });
        var ac = new AutoCompleteBox { ItemsSource = suggestions, Text = initial, Watermark = placeholder,
            Background = Brushes.Transparent, Foreground = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA), 1), BorderBrush = OKB,
            MinimumPrefixLength = 0 };
        ac.TextChanged += (_, _) => commit(ac.Text ?? "");
        c.Children.Add(ac);
        c.Children.Add(new TextBlock { Text = tip, FontSize = 12, Foreground = DIM, TextWrapping = TextWrapping.Wrap });
        return c;
    }

    private void DoSave()
    {
        // Remarks made only of whitespace are rejected, but an empty URL is accepted.
        remarksErr = remarks.Trim().Length == 0;
        // A URL that passes IsValidUrl but fails IsValidSubUrl is an error unless allowInsecureUrl
        // is on.
        urlErr = url.Length > 0 && (!HbSubs.IsValidUrl(url) || (!HbSubs.IsValidSubUrl(url) && !allowInsecureUrl));
        bool interParsed = long.TryParse(updateInterval.Trim(), out var inter);
        // The interval is checked only when auto update is on. For example, "10" and "abc" fail,
        // while "15" passes. With auto update off, "abc" is accepted.
        intervalErr = autoUpdate && (!interParsed || inter < 15);
        // Nothing is saved; the rebuild only displays the errors.
        if (remarksErr || urlErr || intervalErr) { RenderForm(); return; }

        var all = HbSubs.Load();
        var item = all.FirstOrDefault(x => x.Guid == editSubId);
        // If no record matches the id, a new record with a fresh Guid and the current added time
        // is appended.
        if (item == null) { item = new HbSubItem { Guid = Guid.NewGuid().ToString(), AddedTime = HbSubs.Now() }; all.Add(item); }
        item.Remarks = remarks; item.Url = url; item.UserAgent = userAgent; item.RequestHeaders = requestHeaders; item.Filter = filter;
        item.Enabled = enabled; item.AutoUpdate = autoUpdate;
        // An interval that does not parse, which can get past validation only with auto update
        // off, leaves the stored value unchanged.
        item.UpdateInterval = interParsed ? inter : item.UpdateInterval;
        item.PrevProfile = prevProfile; item.NextProfile = nextProfile; item.AllowInsecureUrl = allowInsecureUrl;
        HbSubs.Save(all);
        // This starts an update for an auto-updating record that has never been updated, such as a
        // new one. The call is not awaited, so the window closes at once.
        if (item.AutoUpdate && item.LastUpdated <= 0) _ = main.RunSubUpdateAsync(true, false);
        CabKit.Toast(this, L("toast_success"), true);
        Close();
    }

    private async Task DoDeleteAsync()
    {
        // Confirmation is asked for only when pref_confirm_remove is set; if the user declines,
        // the method returns without deleting.
        if (HbSettings.GetBool("pref_confirm_remove", false) && !await SetKit.DeleteConfirmDlg(this, L("confirm_delete_subscription_group"), initialRemarks)) return;
        TelriRel.Services.HbSubs.RemoveWithDefault(editSubId, main.VM.Store);
        // The main list is reloaded before closing so it no longer shows the removed subscription.
        await main.ReloadListAsync();
        Close();
    }
}
