/*
 * Times TCP connects to every server in parallel. ProbeAll starts one ProbeOne per server, reports
 * each result through onEach as soon as that server finishes, and returns all results in input
 * order.
 */
using System.Diagnostics;
using System.Net.Sockets;
using EldaTor.Models;

namespace EldaTor.Services;

/// <summary>
/// Measures how each server answers: three TCP connects to host:port, 2 s each, all servers at
/// once. The round trip is the best successful connect.
/// </summary>
internal static class ServerProbe
{
    private const int Attempts = 3;

    public static async Task<List<Probe>> ProbeAll(IReadOnlyList<Server> servers, Action<Probe> onEach, CancellationToken ct = default)
    {
        var probes = await Task.WhenAll(servers.Select(async server =>
        {
            var probe = await ProbeOne(server, ct);
            // Cancellation throws here rather than reporting a partial result, and then WhenAll
            // fails as a whole.
            ct.ThrowIfCancellationRequested();
            onEach(probe);
            return probe;
        }));
        return probes.ToList();
    }

    private static async Task<Probe> ProbeOne(Server server, CancellationToken ct)
    {
        int? best = null;
        var failures = 0;
        for (var i = 0; i < Attempts; i++)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                await client.ConnectAsync(server.Host, server.Port, timeout.Token);
                var ms = (int)watch.ElapsedMilliseconds;
                best = best is null ? ms : Math.Min(best.Value, ms);
            }
            catch when (!ct.IsCancellationRequested)
            {
                failures++;
            }
        }
        return new Probe { ServerId = server.Id, RttMs = best, Failures = failures, Attempts = Attempts };
    }
}
