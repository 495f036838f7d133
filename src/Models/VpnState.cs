/*
 * Models the VPN tunnel's state as nested record cases, each holding only the data its case needs.
 */
namespace EldaTor.Models;

/// <summary>
/// Discriminated state of the VPN tunnel.
/// </summary>
public abstract record VpnState
{
    public sealed record Disconnected : VpnState;
    public sealed record Connecting(string ServerId, string ServerName) : VpnState;
    /// <summary>
    /// LatencyMs defaults to null, so a Connected state can be created before any latency value is
    /// known.
    /// </summary>
    public sealed record Connected(string ServerId, string ServerName, long SinceMs, int? LatencyMs = null)
        : VpnState;
    public sealed record Failed(string Message) : VpnState;
}
