/*
 * Lists the tunnel's connection states, whose implicit values run from Idle as zero to Error as
 * four.
 */
namespace TelriRel.Services;

internal enum VpnState
{
    Idle,
    Starting,
    Connected,
    Stopping,
    Error,
}
