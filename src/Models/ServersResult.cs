using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

/// <summary>
/// An absent server list deserializes to empty, and the subscription link to an empty string.
/// </summary>
public sealed class ServersResult {
    [JsonPropertyName("key_active")] public bool KeyActive { get; set; }
    [JsonPropertyName("sub_url")]    public string SubUrl { get; set; } = "";
    [JsonPropertyName("servers")]    public List<Server> Servers { get; set; } = new();
}
