/*
 * Declares the stored server record and the enum of config type names. Profile is a flat bag of
 * settable, mostly nullable fields, and XrayConfigBuilder reads the ones that match each
 * ConfigType. Clone makes a shallow copy, which fully separates the fields here because they are
 * strings and value types.
 */
namespace TelriRel.Models;

/// <summary>One stored server: the fields LinkParser fills, ProfileStore saves and the editors change.</summary>
public class Profile
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id ("N" format has no hyphens) unless a later
    /// assignment replaces it.
    /// </summary>
    public string Guid { get; set; } = System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// XrayConfigBuilder matches this as an exact uppercase string such as "VMESS" or "CUSTOM", and
    /// it throws on types it does not handle.
    /// </summary>
    public string ConfigType { get; set; } = "";
    public string? Link { get; set; }
    public string? Remarks { get; set; }
    public string? Server { get; set; }
    /// <summary>
    /// Kept as text. XrayConfigBuilder writes port 0 when it does not parse as an integer.
    /// </summary>
    public string? ServerPort { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Read as VLESS encryption, VMess security, or the Shadowsocks cipher, depending on
    /// ConfigType.
    /// </summary>
    public string? Method { get; set; }
    public string? Username { get; set; }
    public string? Network { get; set; }
    public string? HeaderType { get; set; }
    public string? Host { get; set; }
    public string? Path { get; set; }
    public string? Seed { get; set; }
    public int? KcpMtu { get; set; }
    public int? KcpTti { get; set; }
    public string? Mode { get; set; }
    public string? ServiceName { get; set; }
    public string? Authority { get; set; }
    public string? XhttpMode { get; set; }
    public string? XhttpExtra { get; set; }
    public string? FinalMask { get; set; }
    public string? Security { get; set; }
    public bool? Insecure { get; set; }
    public string? Sni { get; set; }
    public string? FingerPrint { get; set; }
    public string? Alpn { get; set; }
    public string? EchConfigList { get; set; }
    public string? VerifyPeerCertByName { get; set; }
    public string? PinnedCA256 { get; set; }
    /// <summary>
    /// Used by both the reality settings and the WireGuard peer.
    /// </summary>
    public string? PublicKey { get; set; }
    public string? ShortId { get; set; }
    public string? SpiderX { get; set; }
    public string? Mldsa65Verify { get; set; }
    public string? Flow { get; set; }
    public string? SubId { get; set; }
    public string? Description { get; set; }
    public string? SecretKey { get; set; }
    public string? PreSharedKey { get; set; }
    public string? Reserved { get; set; }
    public string? LocalAddress { get; set; }
    /// <summary>
    /// WireGuard MTU; XrayConfigBuilder writes 1420 when null.
    /// </summary>
    public int? Mtu { get; set; }
    public string? RemoteDNS { get; set; }
    public string? ObfsPassword { get; set; }
    public string? PortHopping { get; set; }
    public string? PortHoppingInterval { get; set; }
    public string? BandwidthDown { get; set; }
    public string? BandwidthUp { get; set; }
    public string? BrowserDialerMode { get; set; }
    public string? ProxyChainProfiles { get; set; }
    public string? PolicyGroupType { get; set; }
    public string? PolicyGroupFilter { get; set; }
    public bool? PolicyGroupTestOutbounds { get; set; }
    public string? PolicyGroupFallbackTag { get; set; }
    public string? PolicyGroupSubscriptionId { get; set; }
    public long AddedTime { get; set; }

    /// <summary>A field-by-field copy, so an editor can change it and keep the original.</summary>
    public Profile Clone() => (Profile)MemberwiseClone();
}

/// <summary>The config types that editors name with nameof.</summary>
public enum EConfigType { VMESS, VLESS, TROJAN, SHADOWSOCKS, SOCKS, HTTP, HYSTERIA2, WIREGUARD, POLICYGROUP }
