/*
 * Models the server list response: whether the key is active, its subscription URL, and the
 * endpoints with their connection parameters, read from snake_case JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class ServersResult {
    [JsonPropertyName("key_active")] public bool KeyActive { get; set; }
    [JsonPropertyName("sub_url")]    public string SubUrl { get; set; } = "";
    [JsonPropertyName("servers")]    public List<Server> Servers { get; set; } = new();
}

/// <summary>
/// One VLESS endpoint; security is "none", "tls" or "reality", and the last three fields serve
/// TLS and Reality only.
/// </summary>
public sealed class Server {
    [JsonPropertyName("id")]         public string Id { get; set; } = "";
    [JsonPropertyName("name")]       public string Name { get; set; } = "";
    [JsonPropertyName("online")]     public bool Online { get; set; }
    [JsonPropertyName("protocol")]   public string Protocol { get; set; } = "";
    [JsonPropertyName("host")]       public string Host { get; set; } = "";
    /// <summary>
    /// Port is an int with no range check here; it becomes zero when the field is missing.
    /// </summary>
    [JsonPropertyName("port")]       public int Port { get; set; }
    [JsonPropertyName("uuid")]       public string Uuid { get; set; } = "";
    /// <summary>
    /// Flow, Sni, PublicKey and ShortId are nullable and stay null when the response omits them.
    /// </summary>
    [JsonPropertyName("flow")]       public string? Flow { get; set; }
    /// <summary>
    /// Security defaults to "none" when the field is absent, which matches the plain case in the
    /// summary above.
    /// </summary>
    [JsonPropertyName("security")]   public string Security { get; set; } = "none";
    [JsonPropertyName("sni")]        public string? Sni { get; set; }
    [JsonPropertyName("public_key")] public string? PublicKey { get; set; }
    [JsonPropertyName("short_id")]   public string? ShortId { get; set; }
}
