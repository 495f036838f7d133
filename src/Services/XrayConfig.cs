/*
 * Build turns one Server into an engine config as a JSON string. It first rejects any server that
 * is not VLESS or that lacks a host, a port in 1–65535 or a UUID, throwing ConfigException. It
 * then builds the user entry, picks stream settings from Security, and puts them with the fixed
 * local inbounds into one JsonObject. Nothing is kept between calls.
 */
using System.Text.Json.Nodes;
using EldaTor.Models;

namespace EldaTor.Services;

/// <summary>A server whose settings cannot make an engine config; the message is shown as is.</summary>
internal sealed class ConfigException(string message) : Exception(message);

/// <summary>
/// Builds the engine config for one server: local socks (10808) and http (10809) inbounds and one
/// VLESS outbound over TCP with no security, TLS or Reality.
/// </summary>
internal static class XrayConfig
{
    public const int SocksPort = 10808;
    public const int HttpPort = 10809;

    public static string Build(Server server)
    {
        // The comparison ignores case, so "VLESS" passes, and the error text quotes Protocol as
        // given.
        if (!string.Equals(server.Protocol, "vless", StringComparison.OrdinalIgnoreCase))
            throw new ConfigException($"Протокол «{server.Protocol}» не поддерживается");
        // Blank or whitespace Host or Uuid throws, and so does any port outside 1–65535: 0 and
        // 70000 both fail.
        if (string.IsNullOrWhiteSpace(server.Host) || server.Port is <= 0 or > 65535 || string.IsNullOrWhiteSpace(server.Uuid))
            throw new ConfigException($"У сервера {server.Name} не хватает адреса, порта или ключа");

        var user = new JsonObject { ["id"] = server.Uuid, ["encryption"] = "none" };
        // The "flow" key is written only for a non-empty Flow, so an empty value leaves the key
        // out.
        if (!string.IsNullOrEmpty(server.Flow)) user["flow"] = server.Flow;
        var stream = new JsonObject { ["network"] = "tcp", ["security"] = "none" };
        // Security is matched exactly and with case, so "TLS", null or any other value falls
        // through and the stream stays with security "none".
        switch (server.Security)
        {
            case "tls":
                stream["security"] = "tls";
                stream["tlsSettings"] = new JsonObject { ["serverName"] = server.Sni };
                break;
            case "reality":
                stream["security"] = "reality";
                // Reality always sends the "chrome" fingerprint; the TLS branch sends only the
                // server name.
                stream["realitySettings"] = new JsonObject
                {
                    ["serverName"] = server.Sni,
                    ["publicKey"] = server.PublicKey,
                    ["shortId"] = server.ShortId,
                    ["fingerprint"] = "chrome",
                };
                break;
        }

        // Both inbounds listen only on loopback, and only socks turns on UDP.
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(
                new JsonObject { ["tag"] = "socks", ["listen"] = "127.0.0.1", ["port"] = SocksPort, ["protocol"] = "socks", ["settings"] = new JsonObject { ["udp"] = true } },
                new JsonObject { ["tag"] = "http", ["listen"] = "127.0.0.1", ["port"] = HttpPort, ["protocol"] = "http" }),
            ["outbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "proxy",
                ["protocol"] = "vless",
                ["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = server.Host,
                        ["port"] = server.Port,
                        ["users"] = new JsonArray(user),
                    }),
                },
                ["streamSettings"] = stream,
            }),
        };
        return config.ToJsonString();
    }
}
