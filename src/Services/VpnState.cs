/*
 * Lists the tunnel's connection states, whose implicit values run from Idle as zero to Error as
 * four.
 */
using System.Text.Json;
using Avalonia.Threading;

namespace TelriRel.Services;

internal enum VpnState
{
    Idle,
    Starting,
    Connected,
    Stopping,
    Error,
}
