/*
 * Builds a form window for one routing rule, chosen by a position where a negative value means a
 * new rule. The constructor loads the rule at that position, joins its list properties into
 * comma-separated strings and keeps every field in window state. RenderForm rebuilds the controls
 * from that state, and each control writes edits straight back to it. Saving reads the rule again,
 * splits the strings back into trimmed lists, writes it with HbRouting.SaveAt and closes. Deleting
 * asks first, then removes the rule at the same position.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using TelriRel.Views.Cabinet;

namespace TelriRel.Views.Settings;

/// Add/edit a custom routing rule. Multi-value text fields split on commas on save. Save writes
/// straight to the HbRouting store; Delete asks for confirmation first.
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class RoutingEditWindow : HbChromeWindow
{
    private static string L(string k) => T.S(k);
    private static readonly IBrush ERR = new SolidColorBrush(Color.FromUInt32(0xFFFFB4AB));
    private static readonly IBrush OKB = new SolidColorBrush(Color.FromUInt32(0x73FF2E3F));
    private static readonly IBrush DIM = new SolidColorBrush(Color.FromUInt32(0xFFB9C2D0));
    private static readonly IBrush FG = new SolidColorBrush(Color.FromUInt32(0xFFF2F5FA));
    private static readonly IBrush ACC = new SolidColorBrush(Color.FromUInt32(0xFFFF5040));
    private static readonly string[] NetworkOptions = { "tcp", "udp", "tcp,udp" };

    /// <summary>
    /// Negative for a new rule; zero or more selects the stored rule to edit, and only then is a
    /// delete button shown.
    /// </summary>
    private readonly int position;
    /// <summary>
    /// Remarks as loaded, kept apart from the edited remarks so the delete prompt names the rule as
    /// it is stored.
    /// </summary>
    private readonly string initialRemarks;
    private readonly string[] outboundSuggestions;

    // Form state
    private string remarks;
    private bool locked;
    /// <summary>
    /// Multi-value fields are held as comma-joined text while editing; an empty network stands for
    /// both tcp and udp.
    /// </summary>
    private string domain, ip, processText, protocol, network, port, outboundTag;
    /// <summary>
    /// Set by a save attempt with blank remarks; only the next save attempt clears it.
    /// </summary>
    private bool remarksErr;

    private readonly StackPanel form = new();

    public RoutingEditWindow(int position)
    {
        this.position = position;
        Width = 440; Height = 720;
        MinWidth = 380; MinHeight = 560;
        Title = L("routing_settings_rule_title");
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));

        var ps = new ProfileStore(); ps.Load();
        // Built-in tags come first, then non-blank profile remarks; Distinct drops repeats, so a
        // profile named direct appears only once.
        outboundSuggestions = new[] { "proxy", "direct", "block" }
            .Concat(ps.Profiles.Select(p => p.Remarks).Where(r => r.Length > 0))
            .Distinct()
            .ToArray();

        var existing = HbRouting.Get(position);
        remarks = existing?.Remarks ?? "";
        locked = existing?.Locked ?? false;
        domain = existing?.Domain != null ? string.Join(",", existing.Domain) : "";
        ip = existing?.Ip != null ? string.Join(",", existing.Ip) : "";
        processText = existing?.Process != null ? string.Join(",", existing.Process) : "";
        protocol = existing?.Protocol != null ? string.Join(",", existing.Protocol) : "";
        network = existing?.Network ?? "";
        port = existing?.Port ?? "";
        // An empty or missing tag falls back to proxy, the same default DoSave uses.
        outboundTag = existing?.OutboundTag?.Length > 0 ? existing.OutboundTag! : "proxy";
        initialRemarks = existing?.Remarks;

        RenderForm();

        var root = new DockPanel { LastChildFill = true };
        Control top;
        // Only an existing rule gets a delete button; a new rule can only be saved.
        if (position >= 0)
            top = SetKit.TopBar(L("routing_settings_rule_title"), Close,
                SetKit.IconButton("delete", () => { _ = DoDeleteAsync(); }, L("acc_delete")),
                SetKit.IconButton("fab_check", DoSave, L("acc_save")));
        else
            top = SetKit.TopBar(L("routing_settings_rule_title"), Close,
                SetKit.IconButton("fab_check", DoSave, L("acc_save")));
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = form });
        // The bar docks to the top, and with LastChildFill the scroll viewer takes the remaining
        // space.
        DockPanel.SetDock(top, Dock.Top);
        Content = root;
    }

    private void RenderForm()
    {
        // Clearing and rebuilding keeps edits because every control commits to the state fields on
        // each change, so the new controls start from current values.
        form.Children.Clear();

        form.Children.Add(Field(L("sub_setting_remarks"), null, remarks, v => remarks = v, remarksErr, true));
        // Toggling the switch stores the flag and rebuilds the whole form.
        form.Children.Add(SetKit.SwitchRow(L("routing_settings_locked"), null, locked,
            v => { locked = v; RenderForm(); }, enabled: true));
        form.Children.Add(new TextBlock
        {
            Text = L("routing_settings_tips"), FontSize = 14, Foreground = DIM,
            Margin = new Thickness(16, 8), TextWrapping = TextWrapping.Wrap,
        });
        form.Children.Add(Field(L("routing_settings_domain"), L("routing_settings_comma_tip"), domain, v => domain = v, false, true));
        form.Children.Add(Field(L("routing_settings_ip"), L("routing_settings_comma_tip"), ip, v => ip = v, false, true));
        form.Children.Add(Field(L("routing_settings_process"), L("routing_settings_comma_tip"), processText, v => processText = v, false, true));
        form.Children.Add(Field(L("routing_settings_port"), null, port, v => port = v, false, true));
        form.Children.Add(Field(L("routing_settings_protocol"), L("routing_settings_protocol_tip"), protocol, v => protocol = v, false, true));
        form.Children.Add(NetworkDropdown());
        form.Children.Add(OutboundDropdown());

        form.Children.Add(new Border { Height = 36 });
    }

    private Control Field(string label, string? watermark, string initial, Action<string> commit,
        bool isError, bool enabled)
    {
        var wrap = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        wrap.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = DIM });
        var box = new TextBox
        {
            Text = initial,
            Watermark = watermark,
            Background = Brushes.Transparent,
            Foreground = FG,
            CaretBrush = ACC,
            BorderBrush = isError ? ERR : OKB,
            SelectionBrush = new SolidColorBrush(Color.FromUInt32(0x66FF5040)),
            IsEnabled = enabled,
            Opacity = enabled ? 1.0 : 0.38,
        };
        // Commits on every keystroke, so state never lags the text box and a rebuild loses
        // nothing.
        box.TextChanged += (_, __) => commit(box.Text ?? "");
        wrap.Children.Add(box);
        return wrap;
    }

    private Control NetworkDropdown()
    {
        var wrap = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        wrap.Children.Add(new TextBlock { Text = L("routing_settings_network"), FontSize = 12, Foreground = DIM });
        // An empty network shows as tcp,udp, and any value outside the three options also shows as
        // that last option.
        var cur = network.Length > 0 ? network : "tcp,udp";
        var combo = new ComboBox
        {
            ItemsSource = NetworkOptions,
            SelectedItem = NetworkOptions.Contains(cur) ? cur : NetworkOptions[^1],
            Background = Brushes.Transparent,
            Foreground = FG,
            BorderBrush = OKB,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        combo.SelectionChanged += (_, __) =>
        {
            var sel = combo.SelectedItem as string;
            // Selecting tcp,udp stores an empty string, so on save the rule gets a null network
            // rather than the literal pair.
            if (sel != null) network = sel == "tcp,udp" ? "" : sel;
        };
        wrap.Children.Add(combo);
        return wrap;
    }

    /// Free-form outbound tag with autocomplete (built-ins + profiles by remarks).
    private Control OutboundDropdown()
    {
        var wrap = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        wrap.Children.Add(new TextBlock { Text = L("routing_settings_outbound_tag"), FontSize = 12, Foreground = DIM });
        var box = new AutoCompleteBox
        {
            ItemsSource = outboundSuggestions,
            Text = outboundTag,
            Watermark = T.S("routing_settings_outbound_tag_hint", L("server_lab_remarks")),
            MinimumPrefixLength = 0,
            Background = Brushes.Transparent,
            Foreground = FG,
            BorderBrush = OKB,
        };
        // Any text is kept, not just a suggestion, so the tag can name an outbound that is absent
        // from the list.
        box.TextChanged += (_, __) => outboundTag = box.Text ?? "";
        wrap.Children.Add(box);
        return wrap;
    }

    /// null when the whole text is blank or no non-blank tokens remain; otherwise trimmed non-blank
    /// tokens in order.
    private static List<string>? Csv(string s)
    {
        if (s.Trim().Length == 0) return null;
        // Example: " a, ,b " becomes [a, b]; " , " passes the blank check but yields no tokens, so
        // the result is null.
        var items = s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        return items.Length == 0 ? null : items.ToList();
    }

    private void DoSave()
    {
        remarksErr = remarks.Trim().Length == 0;
        // The rebuild shows the error border on the remarks box, and nothing is written.
        if (remarksErr) { RenderForm(); return; }

        // Editing an existing rule updates that object, so properties this form does not touch
        // keep their values.
        var item = HbRouting.Get(position) ?? new HbRulesetItem();
        item.Remarks = remarks;
        item.Locked = locked;
        item.Domain = Csv(domain);
        item.Ip = Csv(ip);
        item.Process = Csv(processText);
        item.Protocol = Csv(protocol);
        // A blank port or network becomes null rather than an empty string; a blank tag becomes
        // proxy.
        item.Port = string.IsNullOrWhiteSpace(port) ? null : port.Trim();
        item.Network = string.IsNullOrWhiteSpace(network) ? null : network.Trim();
        item.OutboundTag = string.IsNullOrWhiteSpace(outboundTag) ? "proxy" : outboundTag.Trim();
        // Only a new rule without an id gets a fresh Guid; existing ids stay unchanged.
        if (position < 0 && string.IsNullOrEmpty(item.Id)) item.Id = Guid.NewGuid().ToString();

        HbRouting.SaveAt(position, item);
        CabKit.Toast(this, L("toast_success"), true);
        Close();
    }

    private async Task DoDeleteAsync()
    {
        // Started from the delete button without awaiting its task; returns without removing
        // anything if the dialog is declined.
        if (!await SetKit.DeleteConfirmDlg(this, L("confirm_delete_routing_rule"), initialRemarks ?? "")) return;
        HbRouting.RemoveAt(position);
        Close();
    }
}
