/*
 * Describes one routing rule. It holds optional IP, domain, process and protocol lists, port and
 * network strings, and the tag of the outbound that matching traffic uses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelriRel.Services;

internal class HbRulesetItem
{
    public string Id { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string OutboundTag { get; set; } = ""; // proxy | direct | block | <server remarks>
    /// <summary>
    /// HbCoreContext reads OutboundTag only from rules that are enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool? Locked { get; set; } = false;
    public List<string>? Ip { get; set; }
    public List<string>? Domain { get; set; }
    public List<string>? Process { get; set; }
    public string? Port { get; set; }
    public string? Network { get; set; }
    public List<string>? Protocol { get; set; }
}
