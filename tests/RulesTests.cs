/*
 * Checks the pure rules under connect and update: SmartSelect ranking and picking, the engine
 * config built by XrayConfig, UpdateService.IsNewer, and how ApiClient.JsonOpts reads loose JSON.
 * S makes an online vless server on loopback, and Probes makes probe results of three attempts
 * each from an id, a round trip and a failure count.
 */
using System.Text.Json;
using EldaTor.Models;
using EldaTor.Services;
using Xunit;

namespace EldaTor.Tests;

/// <summary>The rules the connect and update jobs rest on: ranking, engine config, versions, JSON.</summary>
public class RulesTests
{
    private static Server S(string id, bool online = true) =>
        new() { Id = id, Name = id, Online = online, Protocol = "vless", Host = "127.0.0.1", Port = 1, Uuid = "u" };

    private static Dictionary<string, Probe> Probes(params (string Id, int? Rtt, int Failures)[] probes) =>
        probes.ToDictionary(p => p.Id, p => new Probe { ServerId = p.Id, RttMs = p.Rtt, Failures = p.Failures, Attempts = 3 });

    [Fact]
    public void Rank_puts_reachable_by_penalised_rtt_first_then_unreachable_and_drops_offline_and_excluded()
    {
        var servers = new[] { S("unreached"), S("slow"), S("flaky"), S("off", online: false), S("excluded"), S("unprobed") };
        var probes = Probes(("unreached", null, 3), ("slow", 100, 0), ("flaky", 40, 1), ("off", 5, 0), ("excluded", 10, 0));

        var ranked = SmartSelect.Rank(servers, probes, null, new HashSet<string> { "excluded" });

        // off is offline and excluded is excluded, so both are dropped; flaky's one failure
        // outweighs its 60 ms lead over slow, and unreached, probed with no round trip, comes
        // before unprobed.
        Assert.Equal(["slow", "flaky", "unreached", "unprobed"], ranked.Select(s => s.Id));
    }

    [Fact]
    public void Last_pick_keeps_its_place_unless_another_is_clearly_faster()
    {
        var servers = new[] { S("a"), S("b") };

        // Last pick b holds against a 10 ms lead, gives way to a 50 ms lead, and is dropped once
        // it has no round trip.
        Assert.Equal("b", SmartSelect.Pick(servers, Probes(("a", 50, 0), ("b", 60, 0)), "b")?.Id);
        Assert.Equal("a", SmartSelect.Pick(servers, Probes(("a", 10, 0), ("b", 60, 0)), "b")?.Id);
        Assert.Equal("a", SmartSelect.Pick(servers, Probes(("a", 50, 0), ("b", null, 3)), "b")?.Id);
    }

    [Fact]
    public void Engine_config_carries_the_server_and_its_security()
    {
        var server = S("r");
        server.Security = "reality";
        server.Sni = "example.org";
        server.PublicKey = "pk";
        server.ShortId = "ab";
        server.Flow = "xtls-rprx-vision";

        var root = JsonDocument.Parse(XrayConfig.Build(server)).RootElement;

        // The engine listens on SOCKS 10808 and HTTP 10809, whatever the server.
        Assert.Equal([("socks", 10808), ("http", 10809)],
            root.GetProperty("inbounds").EnumerateArray().Select(i => (i.GetProperty("protocol").GetString()!, i.GetProperty("port").GetInt32())));
        var outbound = root.GetProperty("outbounds")[0];
        var user = outbound.GetProperty("settings").GetProperty("vnext")[0].GetProperty("users")[0];
        Assert.Equal("u", user.GetProperty("id").GetString());
        Assert.Equal("xtls-rprx-vision", user.GetProperty("flow").GetString());
        var stream = outbound.GetProperty("streamSettings");
        Assert.Equal("reality", stream.GetProperty("security").GetString());
        Assert.Equal("pk", stream.GetProperty("realitySettings").GetProperty("publicKey").GetString());

        // With tls, the SNI goes into tlsSettings.serverName.
        server.Security = "tls";
        Assert.Equal("example.org", JsonDocument.Parse(XrayConfig.Build(server)).RootElement
            .GetProperty("outbounds")[0].GetProperty("streamSettings").GetProperty("tlsSettings").GetProperty("serverName").GetString());
    }

    [Fact]
    public void Engine_config_refuses_another_protocol_or_a_missing_address()
    {
        var vmess = S("v");
        vmess.Protocol = "vmess";
        Assert.Throws<ConfigException>(() => XrayConfig.Build(vmess));
        var noUuid = S("n");
        // An empty Uuid counts as a missing address and is refused like another protocol.
        noUuid.Uuid = "";
        Assert.Throws<ConfigException>(() => XrayConfig.Build(noUuid));
    }

    [Theory]
    [InlineData("1.3.0", "1.2.15", true)]
    [InlineData("1.2.15", "1.2.15", false)]
    [InlineData("1.2.9", "1.2.15", false)]
    [InlineData("1.2.15.1", "1.2.15", true)]
    [InlineData("v1.10-beta", "1.9", true)]
    [InlineData(null, "1.0", false)]
    public void IsNewer_compares_numeric_parts(string? latest, string current, bool newer)
        => Assert.Equal(newer, UpdateService.IsNewer(latest, current));

    [Fact]
    public void Numbers_and_flags_are_read_from_strings_numbers_and_bools()
    {
        // Strings, numbers and bools are all accepted: "1" reads as true and the bool true counts
        // as 1 unread, while a word such as maybe throws.
        var user = JsonSerializer.Deserialize<UserInfo>(
            """{"id":"42","balance_rub":"12.5","is_admin":"1","unread_notifications":true}""", ApiClient.JsonOpts)!;
        Assert.Equal((42L, 12.5, true, 1), (user.Id, user.BalanceRub, user.IsAdmin, user.UnreadNotifications));

        var other = JsonSerializer.Deserialize<UserInfo>("""{"id":7,"balance_rub":3,"is_admin":0}""", ApiClient.JsonOpts)!;
        Assert.Equal((7L, 3.0, false), (other.Id, other.BalanceRub, other.IsAdmin));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<UserInfo>("""{"is_admin":"maybe"}""", ApiClient.JsonOpts));
    }
}
