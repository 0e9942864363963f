/*
 * Builds a settings page of four collapsible sections whose rows read their values from HbSettings
 * and write changes back as soon as a row's callback fires. Each section's open state lives in a
 * bool field that BuildGroup reads and flips through get/set delegates, while a Render method per
 * section clears its panel and rebuilds every row from the stored settings. Callbacks whose change
 * affects other rows call their Render method again so those rows pick up the new stored state.
 * Enabling TUN without admin rights goes through a confirm dialog and an elevated restart, and an
 * environment variable can open a test dialog after construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Services;
using System;

namespace TelriRel.Views.Settings;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class SettingsWindow : HbPage
{
    static string L(string key) => T.S(key);

    /// <summary>
    /// These four panels keep their identity for the page's lifetime: BuildGroup places them once,
    /// and each Render method only replaces their children.
    /// </summary>
    private readonly StackPanel uiGroup = new();
    private readonly StackPanel coreGroup = new();
    private readonly StackPanel muxGroup = new();
    private readonly StackPanel fragGroup = new();
    /// <summary>
    /// The interface and core sections start expanded; mux and fragment start collapsed.
    /// </summary>
    private bool uiOpen = true;
    private bool coreOpen = true;
    private bool muxOpen;
    private bool fragOpen;

    public SettingsWindow()
    {
        Background = new SolidColorBrush(Color.FromUInt32(0xFF0A0C11));
        var root = new StackPanel();
        BuildGroup(root, "title_ui_settings", uiGroup, () => uiOpen, v => uiOpen = v);
        BuildGroup(root, "title_core_settings", coreGroup, () => coreOpen, v => coreOpen = v);
        BuildGroup(root, "title_mux_settings", muxGroup, () => muxOpen, v => muxOpen = v);
        BuildGroup(root, "title_fragment_settings", fragGroup, () => fragOpen, v => fragOpen = v);
        // Empty spacer so the last section does not end flush against the bottom of the scroll
        // area.
        root.Children.Add(new Border { Height = 24 });
        // Filling the panels after BuildGroup works because the holders already contain these same
        // panel instances.
        RenderUi(); RenderCore(); RenderMux(); RenderFrag();
        var dock = new DockPanel { LastChildFill = true };
        var top = SetKit.TopBar(L("title_settings"), GoBack);
        dock.Children.Add(top);
        dock.Children.Add(new ScrollViewer { Content = root });
        // With LastChildFill, the ScrollViewer, added last, takes all the space below the docked
        // top bar.
        DockPanel.SetDock(top, Dock.Top);
        Content = dock;
        // Open a dialog on load (HB_SETDLG=list|input|delete)
        var auto = Environment.GetEnvironmentVariable("HB_SETDLG");
        // Post queues the dialog to run after the constructor returns; any other or missing value
        // opens nothing, and the dialogs' results are discarded.
        if (auto == "list") Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            SetKit.ListDlg(this, L("title_language"), T.Arr("language_select"), T.Arr("language_select_value"), "auto", _ => { }));
        else if (auto == "input") Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            SetKit.InputDlg(this, L("title_pref_socks_port"), "", _ => { }));
        else if (auto == "delete") Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            SetKit.DeleteConfirmDlg(this, L("confirm_delete_profile"), "Test Server"));
    }

    /// <summary>
    /// The holder is rebuilt in place: clicking the header flips the state through set(!get()) and
    /// calls build again, so the header is recreated with the new state and items visibility
    /// follows it.
    /// </summary>
    void BuildGroup(StackPanel root, string titleKey, StackPanel items, Func<bool> get, Action<bool> set)
    {
        var holder = new StackPanel();
        void build()
        {
            // Clearing first detaches the items panel from the holder, so it can be added again
            // instead of appearing twice.
            holder.Children.Clear();
            holder.Children.Add(SetKit.GroupHeader(L(titleKey), get(), () => { set(!get()); build(); }));
            items.IsVisible = get();
            holder.Children.Add(items);
        }
        build();
        root.Children.Add(holder);
    }

    void RenderUi()
    {
        uiGroup.Children.Clear();
        uiGroup.Children.Add(SetKit.SwitchRow(L("title_pref_confirm_remove"), L("summary_pref_confirm_remove"), HbSettings.GetBool("pref_confirm_remove", false), v => HbSettings.SetBool("pref_confirm_remove", v), true));
        uiGroup.Children.Add(SetKit.ListRow(this, L("title_language"), T.Arr("language_select"), T.Arr("language_select_value"), HbSettings.GetString("pref_language", "auto"), v => HbSettings.SetString("pref_language", v), true));
        // Errors from enabling or disabling are swallowed, and RenderUi then rereads IsEnabled, so
        // the switch shows the real autostart state even if the call failed.
        uiGroup.Children.Add(SetKit.SwitchRow(L("hb_autostart_app"), L("hb_autostart_app_sum"), HbAutostart.IsEnabled(),
            v => { try { if (v) HbAutostart.Enable(); else HbAutostart.Disable(); } catch { } RenderUi(); }, HbAutostart.Supported));
        // Because the value passed after the callback depends on IsEnabled, this row is
        // re-rendered whenever the autostart switch above changes; while autostart is on, Enable
        // is run again after the flag is saved.
        uiGroup.Children.Add(SetKit.SwitchRow(L("hb_autostart_minimized"), L("hb_autostart_minimized_sum"), HbSettings.GetBool("pref_autostart_minimized", false),
            v => { HbSettings.SetBool("pref_autostart_minimized", v); try { if (HbAutostart.IsEnabled()) HbAutostart.Enable(); } catch { } RenderUi(); },
            HbAutostart.Supported && HbAutostart.IsEnabled()));
        uiGroup.Children.Add(SetKit.SwitchRow(L("hb_autoconnect"), L("hb_autoconnect_sum"), HbSettings.GetBool("pref_autoconnect", false),
            v => { HbSettings.SetBool("pref_autoconnect", v); RenderUi(); }));
        uiGroup.Children.Add(SetKit.SwitchRow(L("hb_tray_on_close"), L("hb_tray_on_close_sum"), HbSettings.GetBool("pref_tray_on_close", true),
            v => { HbSettings.SetBool("pref_tray_on_close", v); RenderUi(); }));
    }

    async System.Threading.Tasks.Task TunElevateAsync()
    {
        // Every path except a successful restart ends in RenderCore, which redraws the TUN switch
        // from the stored value, off unless it was saved.
        try
        {
            bool ok = await SetKit.ConfirmDlg(this, L("hb_admin_title"), L("hb_admin_body"), L("hb_admin_restart"));
            if (ok)
            {
                // Save the setting before relaunch so the new process reads it.
                HbSettings.SetBool("pref_tun_enabled", true);
                // If the restart call reports failure, the value saved just before is rolled back
                // so the setting does not claim TUN is on.
                if (!HbElevate.RestartAsAdmin()) { HbSettings.SetBool("pref_tun_enabled", false); RenderCore(); }
            }
            else RenderCore();
        }
        catch { RenderCore(); }
    }

    void RenderCore()
    {
        coreGroup.Children.Clear();
        coreGroup.Children.Add(SetKit.SwitchRow(L("hb_tun"), L("hb_tun_sum"), HbSettings.GetBool("pref_tun_enabled", false), v =>
        {
            // Only turning TUN on without admin rights needs elevation; the task is not awaited,
            // and the switch is redrawn by TunElevateAsync instead of here. Turning it off, or
            // turning it on as admin, saves directly.
            if (v && !HbElevate.IsAdmin) _ = TunElevateAsync();
            else { HbSettings.SetBool("pref_tun_enabled", v); RenderCore(); }
        }));
        coreGroup.Children.Add(SetKit.SwitchRow(L("title_pref_sniffing_enabled"), L("summary_pref_sniffing_enabled"), HbSettings.GetBool("pref_sniffing_enabled", true), v => HbSettings.SetBool("pref_sniffing_enabled", v)));
        coreGroup.Children.Add(SetKit.SwitchRow(L("title_pref_route_only_enabled"), L("summary_pref_route_only_enabled"), HbSettings.GetBool("pref_route_only_enabled", false), v => HbSettings.SetBool("pref_route_only_enabled", v)));
        // This row is fixed at true and its callback ignores the value, so nothing about it is
        // ever stored.
        coreGroup.Children.Add(SetKit.SwitchRow(L("title_pref_enable_local_proxy"), L("summary_pref_enable_local_proxy"), true, _ => { }, false));
        coreGroup.Children.Add(SetKit.SwitchRow(L("title_pref_proxy_sharing_enabled"), L("summary_pref_proxy_sharing_enabled"), HbSettings.GetBool("pref_proxy_sharing_enabled", false), v => HbSettings.SetBool("pref_proxy_sharing_enabled", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_socks_port"), HbSettings.GetString("pref_socks_port", ""), v => HbSettings.SetString("pref_socks_port", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_socks_username"), HbSettings.GetString("pref_socks_username", ""), v => HbSettings.SetString("pref_socks_username", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_socks_password"), HbSettings.GetString("pref_socks_password", ""), v => HbSettings.SetString("pref_socks_password", v), password: true));
        coreGroup.Children.Add(SetKit.SwitchRow(L("title_pref_socks_enable_udp"), L("summary_pref_socks_enable_udp"), HbSettings.GetBool("pref_socks_enable_udp", true), v => HbSettings.SetBool("pref_socks_enable_udp", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_remote_dns"), HbSettings.GetString("pref_remote_dns", ""), v => HbSettings.SetString("pref_remote_dns", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_domestic_dns"), HbSettings.GetString("pref_domestic_dns", ""), v => HbSettings.SetString("pref_domestic_dns", v)));
        coreGroup.Children.Add(SetKit.EditRow(this, L("title_pref_dns_hosts"), HbSettings.GetString("pref_dns_hosts", ""), v => HbSettings.SetString("pref_dns_hosts", v)));
        // The same array serves as labels and values, so the stored log level is the displayed
        // text itself.
        var ll = T.Arr("core_loglevel");
        coreGroup.Children.Add(SetKit.ListRow(this, L("title_core_loglevel"), ll, ll, HbSettings.GetString("pref_core_loglevel", "warning"), v => HbSettings.SetString("pref_core_loglevel", v)));
        coreGroup.Children.Add(SetKit.ListRow(this, L("title_outbound_domain_resolve_method"), T.Arr("outbound_domain_resolve_method"), T.Arr("outbound_domain_resolve_method_value"),
            HbSettings.GetString("pref_outbound_domain_resolve_method", "1"), v => HbSettings.SetString("pref_outbound_domain_resolve_method", v)));
    }

    void RenderMux()
    {
        muxGroup.Children.Clear();
        // muxOn is read once per render; the mux switch re-renders so the rows below receive the
        // new value.
        var muxOn = HbSettings.GetBool("pref_mux_enabled", false);
        muxGroup.Children.Add(SetKit.SwitchRow(L("title_pref_mux_enabled"), L("summary_pref_mux_enabled"), muxOn, v => { HbSettings.SetBool("pref_mux_enabled", v); RenderMux(); }));
        // No re-render here, because no other row depends on the concurrency value.
        muxGroup.Children.Add(SetKit.EditRow(this, L("title_pref_mux_concurrency"), HbSettings.GetString("pref_mux_concurrency", "8"), v => HbSettings.SetString("pref_mux_concurrency", v), muxOn, false));
        var xStr = HbSettings.GetString("pref_mux_xudp_concurrency", "8");
        // Editing this value re-renders so the QUIC row below recomputes xVal.
        muxGroup.Children.Add(SetKit.EditRow(this, L("title_pref_mux_xudp_concurrency"), xStr, v => { HbSettings.SetString("pref_mux_xudp_concurrency", v); RenderMux(); }, muxOn, false));
        // Unparsable text falls back to 8; for example "-1" gives -1, which disables the QUIC row
        // even with mux on, while "abc" gives 8 and leaves that row following muxOn.
        int xVal = int.TryParse(xStr, out var t) ? t : 8;
        muxGroup.Children.Add(SetKit.ListRow(this, L("title_pref_mux_xudp_quic"), T.Arr("mux_xudp_quic_entries"), T.Arr("mux_xudp_quic_value"), HbSettings.GetString("pref_mux_xudp_quic", "reject"), v => HbSettings.SetString("pref_mux_xudp_quic", v), muxOn && xVal >= 0));
    }

    void RenderFrag()
    {
        fragGroup.Children.Clear();
        // As in the mux section, the switch re-renders so every dependent row receives the new
        // fOn.
        var fOn = HbSettings.GetBool("pref_fragment_enabled", false);
        fragGroup.Children.Add(SetKit.SwitchRow(L("title_pref_fragment_enabled"), null, fOn, v => { HbSettings.SetBool("pref_fragment_enabled", v); RenderFrag(); }));
        var fp = T.Arr("fragment_packets");
        fragGroup.Children.Add(SetKit.ListRow(this, L("title_pref_fragment_packets"), fp, fp, HbSettings.GetString("pref_fragment_packets", "tlshello"), v => HbSettings.SetString("pref_fragment_packets", v), fOn));
        // Length, interval and max split are stored as raw strings with no parsing or range check
        // in this class.
        fragGroup.Children.Add(SetKit.EditRow(this, L("title_pref_fragment_length"), HbSettings.GetString("pref_fragment_length", "50-100"), v => HbSettings.SetString("pref_fragment_length", v), fOn, false));
        fragGroup.Children.Add(SetKit.EditRow(this, L("title_pref_fragment_interval"), HbSettings.GetString("pref_fragment_interval", "10-20"), v => HbSettings.SetString("pref_fragment_interval", v), fOn, false));
        fragGroup.Children.Add(SetKit.EditRow(this, L("title_pref_fragment_maxsplit"), HbSettings.GetString("pref_fragment_maxsplit", "10"), v => HbSettings.SetString("pref_fragment_maxsplit", v), fOn, false));
    }
}
