using EldaTor.Models;

namespace EldaTor.Services;

/// <summary>
/// Orders servers for the automatic choice. Only online servers that are not excluded take part.
/// Reachable ones come first, by round trip plus a penalty for each failed attempt; the last pick
/// keeps first place unless another is clearly faster. Unprobed and unreachable servers follow in
/// list order.
/// </summary>
internal static class SmartSelect
{
    /// <summary>Added to the round trip for each failed connect attempt.</summary>
    public const int FailurePenaltyMs = 150;
    /// <summary>How much faster another server must be to take the last pick's place.</summary>
    public const int StickyMarginMs = 30;

    public static List<Server> Rank(IEnumerable<Server> servers, IReadOnlyDictionary<string, Probe> probes,
        string? lastId, IReadOnlySet<string>? exclude)
    {
        var candidates = servers.Where(s => s.Online && exclude?.Contains(s.Id) != true).ToList();
        int? Score(Server s) => probes.GetValueOrDefault(s.Id) is { RttMs: { } rtt } p ? rtt + p.Failures * FailurePenaltyMs : null;
        var reachable = candidates.Where(s => Score(s) is not null).OrderBy(s => Score(s)).ToList();
        var last = reachable.FirstOrDefault(s => s.Id == lastId);
        if (last is not null && reachable[0] != last && Score(reachable[0]) + StickyMarginMs >= Score(last))
        {
            reachable.Remove(last);
            reachable.Insert(0, last);
        }
        return reachable.Concat(candidates.Where(s => Score(s) is null)).ToList();
    }

    public static Server? Pick(IEnumerable<Server> servers, IReadOnlyDictionary<string, Probe> probes, string? lastId)
        => Rank(servers, probes, lastId, null).FirstOrDefault();
}
