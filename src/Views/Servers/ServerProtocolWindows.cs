/*
 * Defines one editor window per tunnel protocol, each a thin subclass of ServerEditorBase. Every
 * subclass names its config type and, in ProtocolFields, adds its protocol's controls to form,
 * binding each control to a property of state through a setter callback; several also turn off the
 * network and security sections. Classes that override ValidateProtocol inspect the built Profile
 * and return false to reject it, and the Hysteria2 check also fills in a default Security.
 */
using Avalonia.Controls;
using TelriRel.Models;
using TelriRel.Services;
using TelriRel.Views.Settings;

namespace TelriRel.Views.Servers
{
    /// <summary>
    /// In VMess the user id is held in state.Password and the security choice in state.Method,
    /// which the Shadowsocks window also uses for its cipher.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal class ServerVmessWindow : ServerEditorBase
    {
        public ServerVmessWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.VMESS);

        protected override void ProtocolFields()
        {
            form.Children.Add(Field(L("server_lab_id"), state.Password, v => { state.Password = v; }, state.IsPasswordError));
            form.Children.Add(Combo(L("server_lab_security"), Opt("securitys"), state.Method, v => { state.Method = v; }));
        }

        /// <summary>
        /// Rejects a null, empty or whitespace-only id; the security choice is not checked.
        /// </summary>
        protected override bool ValidateProtocol(Profile c) => !string.IsNullOrWhiteSpace(c.Password);
    }

    internal class ServerVlessWindow : ServerEditorBase
    {
        public ServerVlessWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.VLESS);

        protected override void ProtocolFields()
        {
            // The id uses the same password field and error flag as VMess; encryption is free text
            // and flow is picked from the flows option list.
            form.Children.Add(Field(L("server_lab_id"), state.Password, v => { state.Password = v; }, state.IsPasswordError));
            form.Children.Add(Field(L("server_lab_encryption"), state.Encryption, v => { state.Encryption = v; }));
            form.Children.Add(Combo(L("server_lab_flow"), Opt("flows"), state.Flow, v => { state.Flow = v; }));
        }

        /// <summary>
        /// Only the id is required, so encryption and flow may be left blank.
        /// </summary>
        protected override bool ValidateProtocol(Profile c) => !string.IsNullOrWhiteSpace(c.Password);
    }

    internal class ServerTrojanWindow : ServerEditorBase
    {
        public ServerTrojanWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.TROJAN);

        protected override void ProtocolFields()
        {
            // The password is this class's only field; the Security value checked below is not set
            // here.
            form.Children.Add(Field(L("server_lab_id3"), state.Password, v => { state.Password = v; }, state.IsPasswordError));
        }

        /// <summary>
        /// Both must be non-blank, so a Trojan profile whose Security is empty is refused even when
        /// it has a password.
        /// </summary>
        protected override bool ValidateProtocol(Profile c) =>
            !string.IsNullOrWhiteSpace(c.Password) && !string.IsNullOrWhiteSpace(c.Security);
    }

    internal class ServerShadowsocksWindow : ServerEditorBase
    {
        public ServerShadowsocksWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.SHADOWSOCKS);

        protected override void ProtocolFields()
        {
            form.Children.Add(Field(L("server_lab_id3"), state.Password, v => { state.Password = v; }, state.IsPasswordError));
            // This class adds no ValidateProtocol check of its own.
            form.Children.Add(Combo(L("server_lab_security"), Opt("ss_securitys"), state.Method, v => { state.Method = v; }));
        }
    }

    internal class ServerSocksWindow : ServerEditorBase
    {
        public ServerSocksWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.SOCKS);
        protected override bool ShowNetwork => false;
        protected override bool ShowSecurity => false;

        protected override void ProtocolFields()
        {
            // SOCKS shows only optional credentials: neither field passes an error flag, and the
            // class adds no ValidateProtocol check.
            form.Children.Add(Field(L("server_lab_security4"), state.Username, v => { state.Username = v; }));
            form.Children.Add(Field(L("server_lab_id4"), state.Password, v => { state.Password = v; }));
        }
    }

    internal class ServerHttpWindow : ServerEditorBase
    {
        public ServerHttpWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.HTTP);
        protected override bool ShowNetwork => false;
        protected override bool ShowSecurity => false;

        protected override void ProtocolFields()
        {
            // These are the same two credential fields as in the SOCKS window, also with no error
            // flag and no added check.
            form.Children.Add(Field(L("server_lab_security4"), state.Username, v => { state.Username = v; }));
            form.Children.Add(Field(L("server_lab_id4"), state.Password, v => { state.Password = v; }));
        }
    }

    internal class ServerHysteria2Window : ServerEditorBase
    {
        public ServerHysteria2Window(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.HYSTERIA2);
        protected override bool ShowNetwork => false;
        protected override bool ShowSecurity => false;

        protected override void ProtocolFields()
        {
            // With ShowSecurity false, TLS-related inputs such as SNI, the ECH config list and the
            // pinned CA sit among the protocol fields. Port hopping, its interval and the
            // bandwidth values are plain text with no format check here.
            form.Children.Add(Field(L("server_lab_id3"), state.Password, v => { state.Password = v; }, state.IsPasswordError));
            form.Children.Add(Field(L("server_obfs_password"), state.ObfsPassword, v => { state.ObfsPassword = v; }));
            form.Children.Add(Field(L("server_lab_port_hop"), state.PortHopping, v => { state.PortHopping = v; }));
            form.Children.Add(Field(L("server_lab_port_hop_interval"), state.PortHoppingInterval, v => { state.PortHoppingInterval = v; }));
            form.Children.Add(Field(L("server_lab_bandwidth_down"), state.BandwidthDown, v => { state.BandwidthDown = v; }));
            form.Children.Add(Field(L("server_lab_bandwidth_up"), state.BandwidthUp, v => { state.BandwidthUp = v; }));
            // The switch redraws the form when it changes, as the group window's switch does; no
            // field this method adds depends on its value.
            form.Children.Add(SetKit.SwitchRow(L("server_lab_allow_insecure"), null, state.AllowInsecure,
                v => { state.AllowInsecure = v; RenderForm(); }, indented: true));
            form.Children.Add(Field(L("server_lab_sni"), state.Sni, v => { state.Sni = v; }));
            form.Children.Add(Field(L("server_lab_ech_config_list"), state.EchConfigList, v => { state.EchConfigList = v; }));
            form.Children.Add(Field(L("server_lab_pinned_ca256"), state.PinnedCA256, v => { state.PinnedCA256 = v; }));
            form.Children.Add(Field(L("server_lab_final_mask"), state.FinalMask, v => { state.FinalMask = v; }));
        }

        protected override bool ValidateProtocol(Profile c)
        {
            // The password is checked before Security is touched, so a rejected profile is left
            // unchanged; an accepted one with blank Security gets "tls" written onto c.
            if (string.IsNullOrWhiteSpace(c.Password)) return false;
            if (string.IsNullOrWhiteSpace(c.Security)) c.Security = "tls";
            return true;
        }
    }

    internal class ServerWireguardWindow : ServerEditorBase
    {
        public ServerWireguardWindow(MainWindow main, string guid, bool running, string subId) : base(main, guid, running, subId)
        {
        }

        protected override string TypeName => nameof(EConfigType.WIREGUARD);
        protected override bool ShowNetwork => false;
        protected override bool ShowSecurity => false;

        protected override void ProtocolFields()
        {
            // Every WireGuard input, including the keys, reserved, local address, MTU and remote
            // DNS, is plain text with no error flag. The class adds no ValidateProtocol check, so
            // an MTU that is not a number is not caught here.
            form.Children.Add(Field(L("server_lab_secret_key"), state.SecretKey, v => { state.SecretKey = v; }));
            form.Children.Add(Field(L("server_lab_public_key"), state.PublicKey, v => { state.PublicKey = v; }));
            form.Children.Add(Field(L("server_lab_preshared_key"), state.PreSharedKey, v => { state.PreSharedKey = v; }));
            form.Children.Add(Field(L("server_lab_reserved"), state.Reserved, v => { state.Reserved = v; }));
            form.Children.Add(Field(L("server_lab_local_address"), state.LocalAddress, v => { state.LocalAddress = v; }));
            form.Children.Add(Field(L("server_lab_local_mtu"), state.Mtu, v => { state.Mtu = v; }));
            form.Children.Add(Field(L("server_lab_final_mask"), state.FinalMask, v => { state.FinalMask = v; }));
            form.Children.Add(Field(L("server_lab_remote_dns"), state.RemoteDNS, v => { state.RemoteDNS = v; }));
        }
    }
}
