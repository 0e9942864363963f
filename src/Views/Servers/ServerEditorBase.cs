/*
 * Builds a scrollable profile editor whose form is rebuilt from one shared ServerUiState whenever
 * a choice changes which fields appear. The constructor loads the stored profile, or a blank one
 * of the subclass's type, into that state, builds the form, and adds a top bar with save and,
 * where allowed, delete. Text fields write to state on every change, while combo boxes commit when
 * an item is selected and have their typed text gathered by CommitCombos before a save or
 * certificate fetch. Saving validates, applies the state onto a clone of the loaded profile,
 * stores it, and reports the outcome through SavedGuid, RestartService and DeletedGuid.
 * DetachContent lets an overlay host the form, which then sends closing and dialog ownership to
 * the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.Views.Settings;
using SkiaSharp;

namespace TelriRel.Views.Servers;

/// 与 v2box ServerEditorView 对齐的协议编辑器基类：顶部 Save/Delete 栏 + 表单。
/// 多协议编辑器（VMess/Vless/Trojan/Shadowsocks/Hysteria2/Socks/WireGuard/Custom/ProxyConfig）继承此类，
/// 实现 ProtocolFields；基类按 BasicFields / ProtocolFields / NetworkFields / SecurityFields 顺序构建表单。
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]  // 抗混淆：与 SetKit 同因
internal abstract class ServerEditorBase : HbChromeWindow
{
    protected readonly MainWindow main;
    protected readonly ProfileStore store;
    /// <summary>
    /// The constructor turns a null guid into "", and the delete and save paths treat the empty
    /// value as a new entry.
    /// </summary>
    protected readonly string editGuid;     // "" 表示新建
    protected readonly bool isRunning;
    protected readonly string subscriptionId;
    /// <summary>
    /// Baseline profile as loaded; save and certificate fetch apply the edited state onto a Clone
    /// of it rather than onto this field.
    /// </summary>
    protected readonly Profile initialConfig;

    /// <summary>
    /// Holds every field value between rebuilds, so RenderForm can discard and recreate all
    /// controls without losing input.
    /// </summary>
    protected readonly ServerUiState state;
    protected readonly StackPanel form = new();
    /// <summary>
    /// Combos from the current form build, each paired with the setter that writes its value into
    /// state; RenderForm clears it, so only live combos are committed.
    /// </summary>
    private readonly List<(ComboBox cb, Action<string> commit)> pendingCombos = new();

    protected abstract string TypeName { get; }

    protected ServerEditorBase(MainWindow main, string? editGuid, bool isRunning, string subscriptionId)
    {
        this.main = main;
        this.store = main.VM.Store;
        this.editGuid = editGuid ?? "";
        this.isRunning = isRunning;
        this.subscriptionId = subscriptionId;

        Width = 440; Height = 720; MinWidth = 380; MinHeight = 560;
        Icon = main.Icon;
        Background = SetKit.Surface;

        // If no stored profile has this guid, as for a new entry, a blank Profile of this editor's
        // type is used instead.
        var profile = store.Profiles.FirstOrDefault(p => p.Guid == this.editGuid);
        initialConfig = profile?.Clone() ?? new Profile { ConfigType = TypeName };
        state = ServerUiState.FromProfile(initialConfig);
        // Forces the editor's type onto the loaded state, so ValidateBasic's HYSTERIA2 check and
        // the saved profile follow this editor, not the stored type.
        state.ConfigType = TypeName;

        Title = TypeName;

        // The subclass ProtocolFields override runs here, before the subclass constructor body, so
        // it can rely only on base fields and state.
        RenderForm();

        // 顶部栏：返回 + Save/Delete
        var root = new DockPanel { LastChildFill = true };
        var acts = new List<Control>();
        // Delete is offered only for an existing profile that is not being edited while running.
        if (this.editGuid.Length > 0 && !isRunning) acts.Add(SetKit.IconButton("delete", () => _ = DoDeleteAsync(), L("acc_delete"), null));
        acts.Add(SetKit.IconButton("fab_check", () => _ = DoSaveAsync(), L("acc_save"), SetKit.Primary));
        // The back action goes through RequestClose, so it also works when the content has been
        // moved into an overlay.
        var top = SetKit.TopBar(TypeName, RequestClose, acts.ToArray());
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = form });
        // With LastChildFill the ScrollViewer, added last, fills the space below the docked top
        // bar.
        DockPanel.SetDock(top, Dock.Top);
        Content = root;
    }

    /// 统一收集 ComboBox 可编辑文本：在保存前对齐
    protected void CommitCombos()
    {
        // Typed text wins over the selected item, then "" is used; without this pass a custom
        // value not in the option list would never reach state.
        foreach (var p in pendingCombos)
            p.commit(p.cb.Text ?? p.cb.SelectedItem as string ?? "");
    }

    /// 基础字段校验（submitAction 前 title/add_servers）
    protected bool ValidateBasic()
    {
        // These flags are read by the next RenderForm to draw red borders on the failing fields.
        state.IsRemarksError = state.Remarks.Length == 0;
        state.IsAddressError = state.Address.Length == 0;
        // HYSTERIA2 skips the port check; any other type needs a positive integer, so "443" passes
        // while "0", "" or "abc" set the error.
        state.IsPortError = state.ConfigType != "HYSTERIA2" &&
                             !(int.TryParse(state.Port, out var p) && p > 0);
        return !state.IsRemarksError && !state.IsAddressError && !state.IsPortError;
    }

    /// 基础校验：关联 `BaseServerDetailsController.submitAction` 中的校验子集
    protected bool ValidateCommon(Profile config)
    {
        // A blank password always sets the error flag but stops the save only for the five listed
        // types; other types continue with the flag set.
        if (string.IsNullOrWhiteSpace(config.Password))
        {
            state.IsPasswordError = true;
            if (new[] { "VMESS", "VLESS", "TROJAN", "SHADOWSOCKS", "HYSTERIA2" }.Contains(config.ConfigType))
                return false;
        }
        // TROJAN cannot be saved without a stream security value; the dialog names the field by
        // its label.
        if (config.ConfigType == "TROJAN" && string.IsNullOrWhiteSpace(config.Security))
        { _ = SetKit.InfoDlg(DlgOwner, "", L("server_lab_stream_security")); return false; }
        // Empty or whitespace-only extras are allowed; anything else must parse as JSON.
        if (!string.IsNullOrWhiteSpace(config.XhttpExtra) && !IsJson(config.XhttpExtra))
        { _ = SetKit.InfoDlg(DlgOwner, "", L("server_lab_xhttp_extra")); return false; }
        if (!string.IsNullOrWhiteSpace(config.FinalMask) && !IsJson(config.FinalMask))
        { _ = SetKit.InfoDlg(DlgOwner, "", L("server_lab_final_mask")); return false; }
        return true;
    }

    protected static bool IsJson(string s)
    {
        // Any JSON value counts, so "42" or "[]" passes while "{a}" throws and returns false; the
        // parsed document is disposed at once.
        try { using var doc = JsonDocument.Parse(s); return true; } catch { return false; }
    }

    // MARK: - 协议特定字段（子类覆写；会话内字段集在构造时确定）

    protected abstract void ProtocolFields();

    /// Socks / ProxyConfig / WireGuard / Custom 隐藏此分区
    protected virtual bool ShowNetwork => true;
    /// 无 TLS/REALITY 的协议隐藏
    protected virtual bool ShowSecurity => true;
    /// 删除确认键：自定义配置为 confirm_delete_config
    protected virtual string DeleteConfirmKey => "confirm_delete_profile";
    /// 协议级保存校验（config_add_detail 对齐）；返回 false 中止保存
    protected virtual bool ValidateProtocol(Profile config) => true;

    /// 构建表单
    protected virtual void RenderForm()
    {
        // Clearing the combo list first keeps controls from the previous build from being
        // committed by CommitCombos.
        pendingCombos.Clear();
        form.Children.Clear();
        BasicFields();
        ProtocolFields();
        if (ShowNetwork) NetworkFields();
        if (ShowSecurity) SecurityFields();
        // Empty spacer so the last field is not flush with the bottom of the scroll area.
        form.Children.Add(new Border { Height = 36 });
    }

    // MARK: - 备注（带旗子前缀，对齐 remarksTextField 特殊逻辑）

    protected void BasicFields()
    {
        form.Children.Add(RemarksField());
        form.Children.Add(Field(L("server_lab_address"), state.Address, v => state.Address = v, isError: state.IsAddressError));
        form.Children.Add(Field(L("server_lab_port"), state.Port, v => state.Port = v, isError: state.IsPortError));
    }

    /// 传输层分区（Common.swift getTransportTextFields），按 network 切换
    protected void NetworkFields()
    {
        // Captured once per build; the setters below route values by this copy, and changing
        // network triggers a rebuild that captures the new value.
        var network = state.Network;
        form.Children.Add(Combo(L("server_lab_network"), Opt("networks"), state.Network,
            v => state.Network = v, rebuild: true));

        string[] headOptions;
        string headLabel, headValue;
        Action<string> headCommit;
        // tcp and kcp edit HeaderType, grpc edits Mode and xhttp edits XhttpMode; every other
        // network gets a single "---" option.
        switch (network)
        {
            case "tcp": headOptions = Opt("header_type_tcp"); headLabel = L("server_lab_head_type"); headValue = state.HeaderType; headCommit = v => state.HeaderType = v; break;
            case "kcp": headOptions = Opt("header_type_kcp_and_quic"); headLabel = L("server_lab_head_type"); headValue = state.HeaderType; headCommit = v => state.HeaderType = v; break;
            case "grpc": headOptions = Opt("mode_type_grpc"); headLabel = L("server_lab_mode_type"); headValue = state.Mode; headCommit = v => state.Mode = v; break;
            case "xhttp": headOptions = Opt("xhttp_mode"); headLabel = L("server_lab_xhttp_mode"); headValue = state.XhttpMode; headCommit = v => state.XhttpMode = v; break;
            default: headOptions = new[] { "---" }; headLabel = L("server_lab_head_type"); headValue = "---"; headCommit = _ => { }; break;
        }
        // The one-option placeholder of the default case hides the header combo for networks
        // without such a setting.
        if (headOptions.Length > 1)
            form.Children.Add(Combo(headLabel, headOptions, headValue, headCommit));

        // For grpc this field edits Authority; for every other network it edits Host, with the
        // label chosen by network.
        form.Children.Add(Field(network switch
        {
            "tcp" or "httpupgrade" or "xhttp" or "h2" => L("server_lab_request_host_http"),
            "ws" => L("server_lab_request_host_ws"),
            "grpc" => L("server_lab_request_host_grpc"),
            _ => L("server_lab_request_host6")
        }, network == "grpc" ? state.Authority : state.Host,
            v => { if (network == "grpc") state.Authority = v; else state.Host = v; }));

        // kcp has no path field; its seed appears below under the kcp path label.
        if (network != "kcp")
            form.Children.Add(Field(network switch
            {
                "ws" => L("server_lab_path_ws"), "httpupgrade" => L("server_lab_path_httpupgrade"),
                "xhttp" => L("server_lab_path_xhttp"), "h2" => L("server_lab_path_h2"),
                "grpc" => L("server_lab_path_grpc"), _ => L("server_lab_path")
            }, network == "grpc" ? state.ServiceName : state.Path,
                v => { if (network == "grpc") state.ServiceName = v; else state.Path = v; }));

        if (network == "xhttp")
            form.Children.Add(Field(L("server_lab_xhttp_extra"), state.XhttpExtra, v => state.XhttpExtra = v));

        if (network == "kcp")
        {
            form.Children.Add(Field(L("server_lab_path_kcp"), state.Seed, v => state.Seed = v));
            form.Children.Add(Field(L("server_lab_kcp_mtu"), state.KcpMtu, v => state.KcpMtu = v));
            form.Children.Add(Field(L("server_lab_kcp_tti"), state.KcpTti, v => state.KcpTti = v));
        }
        form.Children.Add(Field(L("server_lab_final_mask"), state.FinalMask, v => state.FinalMask = v));
        // The browser dialer choice is shown only for ws and xhttp.
        if (network == "ws" || network == "xhttp")
            form.Children.Add(Combo(L("server_lab_browser_dialer"), Opt("browser_dialer_mode_value"),
                state.BrowserDialerMode, v => state.BrowserDialerMode = v));
    }

    /// 安全分区（Common.swift getSecurityTextFields）
    protected void SecurityFields()
    {
        // Rebuilds on selection because the chosen security decides which of the following fields
        // exist.
        form.Children.Add(Combo(L("server_lab_stream_security"), Opt("streamsecurityxs"),
            state.StreamSecurity, v => state.StreamSecurity = v, rebuild: true));
        // With an empty security value only the selector is shown, and the SNI, fingerprint and
        // TLS or REALITY fields are left out.
        if (state.StreamSecurity.Length == 0) return;

        form.Children.Add(Field(L("server_lab_sni"), state.Sni, v => state.Sni = v));
        form.Children.Add(Combo(L("server_lab_stream_fingerprint"), Opt("streamsecurity_utls"),
            state.FingerPrint, v => state.FingerPrint = v));

        if (state.StreamSecurity == "tls")
        {
            // Toggling rebuilds the whole form; other values survive because they live in state.
            form.Children.Add(SetKit.SwitchRow(L("server_lab_allow_insecure"), null, state.AllowInsecure,
                v => { state.AllowInsecure = v; RenderForm(); }, true, null));
            form.Children.Add(Combo(L("server_lab_stream_alpn"), Opt("streamsecurity_alpn"),
                state.Alpn, v => state.Alpn = v));
            form.Children.Add(Field(L("server_lab_ech_config_list"), state.EchConfigList, v => state.EchConfigList = v));
            form.Children.Add(Field(L("server_lab_verify_peer_cert_by_name"), state.VerifyPeerCertByName, v => state.VerifyPeerCertByName = v));
            form.Children.Add(Field(L("server_lab_pinned_ca256"), state.PinnedCA256, v => state.PinnedCA256 = v));
            // The enabled state is taken from IsFetchingCert, so a button built during a fetch
            // starts disabled.
            var fetch = new Button
            {
                Content = L("pinned_ca256_action_fetch"),
                Margin = new Thickness(16, 4), Padding = new Thickness(12, 8),
                Background = Brushes.Transparent, Foreground = SetKit.OnSurface,
                BorderBrush = SetKit.InputBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                IsEnabled = !state.IsFetchingCert
            };
            fetch.Click += (_, _) => _ = DoFetchCertAsync(fetch);
            form.Children.Add(fetch);
        }
        else if (state.StreamSecurity == "reality")
        {
            form.Children.Add(Field(L("server_lab_public_key"), state.PublicKeyReality, v => state.PublicKeyReality = v));
            form.Children.Add(Field(L("server_lab_short_id"), state.ShortId, v => state.ShortId = v));
            form.Children.Add(Field(L("server_lab_spider_x"), state.SpiderX, v => state.SpiderX = v));
            form.Children.Add(Field(L("server_lab_mldsa65_verify"), state.Mldsa65Verify, v => state.Mldsa65Verify = v));
        }
    }

    // 备注（v2boxRemarks 的「[emoji] 正文」约定由 HbServerUtil 处理）
    protected Control RemarksField()
    {
        // Splits remarks into a flag prefix and an editable body; if Remarks has 10 characters and
        // rest has 6, prefix is the first 4 characters.
        string prefix = "", flag = "", body = state.Remarks;
        if (HbServerUtil.TrySplitFlag(state.Remarks, out var leading, out var rest))
        {
            body = rest; flag = leading; prefix = state.Remarks[..^rest.Length];
        }

        var panel = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        var labelTb = new TextBlock
        {
            Text = L("server_lab_remarks"),
            FontSize = 12,
            Foreground = SetKit.OnSurfaceVariant,
            VerticalAlignment = VerticalAlignment.Center
        };
        var flagIcon = new Image
        {
            Width = 24,
            Height = 18,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = flag.Length > 0
        };
        // The icon is hidden when no flag was split off, so the header shows only the label.
        if (flag.Length > 0) flagIcon.Source = HbFlagAssets.For(flag);
        header.Children.Add(labelTb);
        header.Children.Add(flagIcon);
        panel.Children.Add(header);

        // 气泡内只编辑正文；前导旗作图标前置，否则画布上无法选词/选中只删除旗子
        var box = new TextBox { Text = body };
        box.Background = Brushes.Transparent; box.Foreground = SetKit.OnSurface;
        // Red border when ValidateBasic found the remarks empty.
        box.BorderBrush = state.IsRemarksError ? new SolidColorBrush(Color.FromUInt32(0xFFFFB4AB), 1) : SetKit.InputBorder;
        box.SelectionBrush = new SolidColorBrush(Color.FromUInt32(0x66FF5040), 1);
        // 在气泡内维护 flag+正文前缀，保证提交结构完整
        box.TextChanged += (_, _) =>
        {
            var newText = box.Text ?? "";
            // When the edited text itself starts with a flag, the whole text becomes the remarks
            // and replaces the stored prefix and icon; the icon stays hidden if no image is found.
            if (HbServerUtil.TrySplitFlag(newText, out var l, out var r))
            {
                state.Remarks = newText;
                prefix = newText[..^r.Length];
                flagIcon.Source = HbFlagAssets.For(l);
                flagIcon.IsVisible = flagIcon.Source is not null;
            }
            else
            {
                // Otherwise the stored prefix is put back in front, so editing the body keeps the
                // flag; clearing the box leaves the remarks equal to the prefix alone.
                state.Remarks = prefix + newText;
            }
        };
        panel.Children.Add(box);
        return panel;
    }

    // "证书 SHA256" fetch header certificate（Common.swift onFetchCertClicked 复刻）
    private async Task DoFetchCertAsync(Button btn)
    {
        // Pulls typed combo values, such as the fingerprint, into state before the profile is
        // built from it.
        CommitCombos();
        if (state.Address.Trim().Length == 0)
        { await SetKit.InfoDlg(DlgOwner, "", L("server_lab_address")); return; }
        // Same positive-integer rule as ValidateBasic, but with no HYSTERIA2 exemption, since a
        // TLS connection needs a port.
        if (!int.TryParse(state.Port, out var Port) || Port <= 0)
        { await SetKit.InfoDlg(DlgOwner, "", L("server_lab_port")); return; }

        // The target host and server name come from a profile built from the current unsaved
        // state.
        var profile = initialConfig.Clone()!;
        state.ApplyTo(profile);
        // Set before the await so any rebuild during the fetch creates the button disabled.
        state.IsFetchingCert = true;
        btn.IsEnabled = false;
        try
        {
            var sha = await HbCertFetch.FetchTlsSha256Async(profile.Server ?? "", Port,
                HbCertFetch.ServerNameOf(profile));
            // A null or empty result is a failure; returning here still runs the finally block.
            if (string.IsNullOrEmpty(sha))
            { await SetKit.InfoDlg(DlgOwner, "", L("toast_fetch_cert_sha256_failed")); return; }
            state.PinnedCA256 = sha;
            await SetKit.InfoDlg(DlgOwner, "", L("toast_fetch_cert_sha256_success"));
            // Rebuild so the pinned hash field shows the fetched value, since fields read state
            // only when they are built.
            RenderForm();
        }
        finally
        {
            state.IsFetchingCert = false;
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Labelled text box with an optional wrapped hint under it; the error flag only changes the
    /// border colour.
    /// </summary>
    protected Control Field(string label, string initial, Action<string> commit, bool isError = false, string? tip = null)
    {
        var panel = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = SetKit.OnSurfaceVariant });
        var box = new TextBox { Text = initial };
        box.Background = Brushes.Transparent; box.Foreground = SetKit.OnSurface;
        box.BorderBrush = isError ? new SolidColorBrush(Color.FromUInt32(0xFFFFB4AB), 1) : SetKit.InputBorder;
        box.SelectionBrush = new SolidColorBrush(Color.FromUInt32(0x66FF5040), 1);
        // Commits on every change, so text fields need no collection step before saving.
        box.TextChanged += (_, _) => commit(box.Text ?? "");
        panel.Children.Add(box);
        if (tip is not null)
            panel.Children.Add(new TextBlock { Text = tip, FontSize = 12, Foreground = SetKit.OnSurfaceVariant, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        return panel;
    }

    /// <summary>
    /// Editable combo box that lets the user pick a listed option or type a custom value.
    /// </summary>
    protected Control Combo(string label, string[] options, string initial, Action<string> commit, bool rebuild = false, string? placeholder = null)
    {
        var panel = new StackPanel { Margin = new Thickness(16, 4), Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = SetKit.OnSurfaceVariant });
        var cb = new ComboBox { ItemsSource = options };
        // A custom initial value not in the list leaves nothing selected and is shown only as
        // text.
        cb.SelectedItem = options.Contains(initial) ? initial : null;
        cb.Text = initial;                    // 可编辑：满足 v2box 自定义值语义
        cb.PlaceholderText = placeholder ?? "";
        cb.IsEditable = true;
        cb.Background = Brushes.Transparent; cb.Foreground = SetKit.OnSurface; cb.BorderBrush = SetKit.InputBorder;
        cb.HorizontalAlignment = HorizontalAlignment.Stretch;
        // 选中项变化即提交；可编辑文本在保存前由 CommitCombos 收集
        cb.SelectionChanged += (_, _) =>
        {
            // Only a string selection commits; a cleared selection (null) leaves state unchanged.
            if (cb.SelectedItem is string sel)
            {
                commit(sel);
                // Rebuilding replaces this combo, so the new form reflects the value just
                // committed.
                if (rebuild) RenderForm();
            }
        };
        // Registered so CommitCombos can collect typed text that never produced a selection.
        pendingCombos.Add((cb, commit));
        panel.Children.Add(cb);
        return panel;
    }

    /// `Common.swift` 的 options label 数组，供 ComboBox 使用
    protected static string[] Opt(string key) => T.Arr(key).Select(x => x ?? "").ToArray();

    protected static string L(string k) => T.S(k);

    /// SetKit 对话框挂靠：弹层打开时挂在 main 上（与 TelriRel 一致，高于弹层 zIndex）。
    protected Control DlgOwner => closeOverride is null ? this : main;

    /// 关闭自身：弹层显示时走外层关闭回调，否则 Close()。
    protected void RequestClose()
    {
        // Inside an overlay the host's callback closes it; as a standalone window the window
        // itself closes.
        if (closeOverride is not null) closeOverride();
        else Close();
    }

    /// <summary>
    /// Set only by DetachContent; null means the editor is showing in its own window.
    /// </summary>
    private Action? closeOverride;

    /// 取出根 Content 供显示层放入弹层容器；onClose 为弹层关闭回调。
    public Control DetachContent(Action onClose)
    {
        // Records the close callback before detaching, so RequestClose and DlgOwner switch to
        // overlay behaviour.
        closeOverride = onClose;
        var root = (Control)Content!;
        // The content is taken off the window so another container can become its parent.
        Content = null;
        return root;
    }

    /// 保存后 guid
    public string? SavedGuid { get; protected set; }
    /// 是否需要随后重启服务（运行中编辑 confirm_edit_while_running）
    public bool RestartService { get; protected set; }
    /// 已删除的 guid
    public string? DeletedGuid { get; protected set; }

    /// <summary>
    /// Order matters: combos are committed first, basic checks run on state, then common and
    /// protocol checks run on the built profile; each failure rebuilds the form to show the error
    /// marks.
    /// </summary>
    protected virtual async Task DoSaveAsync()
    {
        CommitCombos();
        if (!ValidateBasic()) { RenderForm(); return; }

        var profile = initialConfig.Clone()!;
        state.ApplyTo(profile);
        if (!ValidateCommon(profile)) { RenderForm(); return; }
        if (!ValidateProtocol(profile)) { RenderForm(); return; }
        profile.Description = HbServerUtil.GenerateDescription(profile);
        // A profile opened from a subscription keeps its own SubId; the editor's subscriptionId
        // fills it only when empty.
        if ((profile.SubId ?? "").Length == 0 && subscriptionId is { Length: > 0 })
            profile.SubId = subscriptionId;

        // Passing editGuid, which is "" for a new entry, lets the store choose between updating
        // and adding, and the guid it returns is kept for the caller.
        SavedGuid = store.SaveServer(editGuid, profile);
        // Saving while running marks the service for restart by the caller.
        RestartService = isRunning;       // 运行中保存 → 调用方重启 core
        RequestClose();
        await Task.CompletedTask;
    }

    protected virtual async Task DoDeleteAsync()
    {
        // The user confirms before the allowed check, so a refused delete still shows the confirm
        // dialog first.
        if (!await SetKit.DeleteConfirmDlg(DlgOwner, L(DeleteConfirmKey), initialConfig.Remarks)) return;
        // A new entry or the currently selected profile cannot be deleted; an info dialog is shown
        // instead.
        if (editGuid.Length == 0 || editGuid == store.SelectedGuid)
        { await SetKit.InfoDlg(DlgOwner, "", L("toast_action_not_allowed")); return; }
        store.RemoveServer(editGuid);
        // Records the removed guid for the caller before the editor closes.
        DeletedGuid = editGuid;
        RequestClose();
    }
}
