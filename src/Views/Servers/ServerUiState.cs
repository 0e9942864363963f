/*
 * Holds every editor field of one server profile as strings and flags, and copies them between the
 * editor and a stored Profile. FromProfile fills a new state from a profile, turning nulls into
 * empty strings or fixed defaults. ApplyTo writes the state back, keeping protocol-specific fields
 * only for the protocol named in ConfigType and storing null for the rest. Numeric fields stay
 * text here and are parsed only when written back, so text that does not parse is stored as null.
 */
using System.Reflection;
using System.Net;
using TelriRel.Models;

namespace TelriRel.Views.Servers;

/// <summary>
/// Состояние одного профиля в редакторе под каждый тип конфига. На каждый тип —
/// всё, что в часть настроек (как в v2rayN), сверх общих полей. Без настроек у
/// протокола — соответствующие поля игнорируются. ApplyTo переносит состояние в
/// Profile, FromProfile — обратно для редактора.
/// </summary>
[Obfuscation(ApplyToMembers = true, Exclude = true)]
class ServerUiState
{
    // Поля профиля могут прийти null из JSON: NN даёт пустую строку, NB — null вместо пустой.
    static string NN(string? v) => v ?? "";
    /// <summary>
    /// This reverses NN for optional fields: a null read in as "" is written back as null again, so
    /// a round trip leaves it unchanged.
    /// </summary>
    static string? NB(string v) => v.Length == 0 ? null : v;

    public static ServerUiState FromProfile(Profile p)
    {
        // Method and Encryption both read p.Method, and PublicKey and PublicKeyReality both read
        // p.PublicKey. ApplyTo writes back only the one that fits ConfigType and the security
        // mode. The WireGuard fields, Network and HeaderType fall back to fixed defaults when
        // null, not to empty strings.
        var state = new ServerUiState {
            ConfigType = p.ConfigType,
            Remarks = NN(p.Remarks),
            Address = NN(p.Server),
            Port = NN(p.ServerPort),
            Password = NN(p.Password),
            Method = NN(p.Method),
            Flow = NN(p.Flow),
            Encryption = NN(p.Method),
            Username = NN(p.Username),
            SecretKey = NN(p.SecretKey),
            PublicKey = NN(p.PublicKey),
            PreSharedKey = NN(p.PreSharedKey),
            Reserved = p.Reserved ?? "0,0,0",
            LocalAddress = p.LocalAddress ?? "172.16.0.2/32",
            Mtu = p.Mtu?.ToString() ?? "1420",
            RemoteDNS = p.RemoteDNS ?? "1.1.1.1,1.0.0.1,2606:4700:4700::1111,2606:4700:4700::1001",
            ObfsPassword = NN(p.ObfsPassword),
            PortHopping = NN(p.PortHopping),
            PortHoppingInterval = NN(p.PortHoppingInterval),
            BandwidthDown = NN(p.BandwidthDown),
            BandwidthUp = NN(p.BandwidthUp),
            Network = p.Network ?? "tcp",
            HeaderType = p.HeaderType ?? "none",
            Mode = NN(p.Mode),
            XhttpMode = NN(p.XhttpMode),
            ServiceName = NN(p.ServiceName),
            Authority = NN(p.Authority),
            Host = NN(p.Host),
            Path = NN(p.Path),
            XhttpExtra = NN(p.XhttpExtra),
            FinalMask = NN(p.FinalMask),
            Seed = NN(p.Seed),
            KcpMtu = p.KcpMtu?.ToString() ?? "",
            KcpTti = p.KcpTti?.ToString() ?? "",
            BrowserDialerMode = NN(p.BrowserDialerMode),
            StreamSecurity = NN(p.Security),
            Sni = NN(p.Sni),
            AllowInsecure = p.Insecure == true,
            FingerPrint = NN(p.FingerPrint),
            Alpn = NN(p.Alpn),
            PublicKeyReality = NN(p.PublicKey),
            ShortId = NN(p.ShortId),
            SpiderX = NN(p.SpiderX),
            Mldsa65Verify = NN(p.Mldsa65Verify),
            EchConfigList = NN(p.EchConfigList),
            VerifyPeerCertByName = NN(p.VerifyPeerCertByName),
            PinnedCA256 = NN(p.PinnedCA256),
        };
        // A port that is null or empty in the profile becomes 443, the same as the field's
        // default.
        if (state.Port.Length == 0) state.Port = "443";
        return state;
    }

    /// <summary>
    /// Overwrites every Profile field that FromProfile reads. Other fields of t, such as Guid and
    /// SubId, are not assigned here.
    /// </summary>
    public void ApplyTo(Profile t)
    {
        bool shadowsocks = ConfigType == "SHADOWSOCKS";
        // HTTP uses the SOCKS fields, so Username is kept for both.
        bool socks = ConfigType == "SOCKS" || ConfigType == "HTTP";
        bool wireguard = ConfigType == "WIREGUARD";
        bool hysteria2 = ConfigType == "HYSTERIA2";

        bool vmess = ConfigType == "VMESS";
        bool vless = ConfigType == "VLESS";
        t.ConfigType = ConfigType;
        t.Remarks = Remarks;
        t.Server = Address;
        t.ServerPort = Port;
        t.Password = Password;
        // Method is kept for VMess and Shadowsocks, while VLESS stores Encryption in the same
        // profile field. Any other ConfigType gets null, so its Method is dropped.
        t.Method = vmess || shadowsocks ? Method : vless ? Encryption : null;
        t.Flow = vless ? Flow : null;
        t.Username = socks ? Username : null;
        // WireGuard: PublicKey = peer pubKey; PrivateKey = SecretKey
        t.SecretKey = wireguard ? SecretKey : null;
        // Reality: PublicKey = публичный ключ сервера (v2rayN publicKey=pbk в URL)
        t.PublicKey = wireguard ? PublicKey : StreamSecurity == "reality" ? PublicKeyReality : null;
        t.PreSharedKey = wireguard ? PreSharedKey : null;
        t.Reserved = wireguard ? Reserved : null;
        t.LocalAddress = wireguard ? LocalAddress : null;
        // Mtu is stored only for WireGuard and only when it parses as an integer: "1420" gives
        // 1420, while "" or "abc" gives null.
        t.Mtu = wireguard && int.TryParse(Mtu, out var mtu) ? mtu : null;
        t.RemoteDNS = wireguard ? RemoteDNS : null;
        t.ObfsPassword = hysteria2 ? ObfsPassword : null;
        t.PortHopping = hysteria2 ? PortHopping : null;
        t.PortHoppingInterval = hysteria2 ? PortHoppingInterval : null;
        t.BandwidthDown = hysteria2 ? BandwidthDown : null;
        t.BandwidthUp = hysteria2 ? BandwidthUp : null;
        t.Network = Network;
        t.HeaderType = HeaderType;
        // Optional transport fields go through NB, so an empty box is stored as null. Network,
        // HeaderType, Host and Path are copied as they are, empty strings included.
        t.Mode = NB(Mode);
        t.XhttpMode = NB(XhttpMode);
        t.ServiceName = NB(ServiceName);
        t.Authority = NB(Authority);
        t.Host = Host;          // host переносится при любом транспорте
        t.Path = Path;
        t.XhttpExtra = NB(XhttpExtra);
        t.FinalMask = NB(FinalMask);
        t.Seed = NB(Seed);
        // KCP values are written for any transport when they parse. An empty box gives null.
        t.KcpMtu = int.TryParse(KcpMtu, out var kcpMtu) ? kcpMtu : null;
        t.KcpTti = int.TryParse(KcpTti, out var kcpTti) ? kcpTti : null;
        // browser dialer — только для ws/xhttp, в остальных режимах null.
        t.BrowserDialerMode = Network is "ws" or "xhttp" ? NB(BrowserDialerMode) : null;
        // The TLS, Reality and ECH fields are copied unchanged whatever StreamSecurity is; of
        // these, only PublicKey above depends on it.
        t.Security = StreamSecurity;
        t.Sni = Sni;
        // Insecure is always written as true or false, never null. FromProfile treats both null
        // and false as off.
        t.Insecure = AllowInsecure;
        t.FingerPrint = FingerPrint;
        t.Alpn = Alpn;
        t.ShortId = ShortId;
        t.SpiderX = SpiderX;
        t.Mldsa65Verify = Mldsa65Verify;
        t.EchConfigList = EchConfigList;
        t.VerifyPeerCertByName = VerifyPeerCertByName;
        t.PinnedCA256 = PinnedCA256;
    }

    /// <summary>Адрес — чистый IPv4/IPv6 (без порта).</summary>
    public static bool IsPureIp(string v) => IPAddress.TryParse(v.Trim(), out _);

    /// <summary>
    /// ApplyTo compares this case-sensitively with upper-case names such as "VLESS" and
    /// "WIREGUARD". Any other spelling keeps none of the protocol-specific fields.
    /// </summary>
    public string ConfigType = "VLESS";
    public string Remarks = "";
    // «[общее]»
    public string Address = "";
    public string Port = "443";
    public string Password = "";
    // [VMess/SS] — UI название «Алгоритм шифрования»
    public string Method = "";
    // [VLESS] — UI название «Поток»
    public string Flow = "";
    /// <summary>
    /// Shares the profile's Method field with Method, and ApplyTo stores it only for VLESS.
    /// </summary>
    public string Encryption = "";   // VLESS alias
    public string Username = "";
    // [WireGuard] — приватный ключ
    public string SecretKey = "";
    // Public key для WireGuard (peer.PublicKey); ключ Reality хранится в PublicKeyReality.
    public string PublicKey = "";
    // [WireGuard]
    public string PreSharedKey = "";
    /// <summary>
    /// These WireGuard defaults equal the fallbacks FromProfile uses when the profile's value is
    /// null.
    /// </summary>
    public string Reserved = "0,0,0";
    public string LocalAddress = "172.16.0.2/32";
    public string Mtu = "1420";
    public string RemoteDNS = "1.1.1.1,1.0.0.1,2606:4700:4700::1111,2606:4700:4700::1001";
    // [Hysteria2]
    public string ObfsPassword = "";
    public string PortHopping = "";
    public string PortHoppingInterval = "";
    public string BandwidthDown = "";
    public string BandwidthUp = "";
    // «Потоковый транспорт»
    public string Network = "tcp";
    public string HeaderType = "none";
    public string Mode = "";
    public string XhttpMode = "";
    public string ServiceName = "";
    public string Authority = "";
    public string Host = "";
    public string Path = "";
    public string XhttpExtra = "";
    public string FinalMask = "";
    public string Seed = "";
    /// <summary>
    /// Empty by default, so a new state writes null KCP values.
    /// </summary>
    public string KcpMtu = "";
    public string KcpTti = "";
    public string BrowserDialerMode = "";
    // «TLS / Reality / ECH»
    public string StreamSecurity = "";
    public string Sni = "";
    public string FingerPrint = "";
    public string Alpn = "";
    /// <summary>
    /// The Reality server key, which shares the profile's PublicKey field with the WireGuard peer
    /// key.
    /// </summary>
    public string PublicKeyReality = "";
    public string ShortId = "";
    public string SpiderX = "";
    public string Mldsa65Verify = "";
    public string EchConfigList = "";
    public string VerifyPeerCertByName = "";
    public string PinnedCA256 = "";
    /// <summary>
    /// Set from the profile only when its Insecure is true.
    /// </summary>
    public bool AllowInsecure;
    /// <summary>
    /// FromProfile and ApplyTo neither read nor write these flags, so they stay in the editor state
    /// and never reach the profile.
    /// </summary>
    public bool IsFetchingCert;
    public bool IsRemarksError;
    public bool IsAddressError;
    public bool IsPortError;
    public bool IsPasswordError;
}
