/*
 * Pairs a key with its freeze state in one response, and defines key and device records read from
 * snake_case JSON.
 */
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class KeyDetail {
    /// <summary>
    /// Both parts start as empty objects, so a response missing either field still yields non-null
    /// Key and Freeze.
    /// </summary>
    [JsonPropertyName("key")]    public KeyInfo Key { get; set; } = new();
    [JsonPropertyName("freeze")] public FreezeInfo Freeze { get; set; } = new();
}

/// <summary>
/// Only "active" and "expiring" keys can connect; every other status in Format.StatusLabel cannot.
/// </summary>
public sealed class KeyInfo {
    [JsonPropertyName("id")]      public long Id { get; set; }
    [JsonPropertyName("name")]    public string Name { get; set; } = "";
    [JsonPropertyName("status")]  public string Status { get; set; } = "";
    [JsonPropertyName("alias")]   public string? Alias { get; set; }
    [JsonPropertyName("sub_url")] public string SubUrl { get; set; } = "";
    /// <summary>
    /// Computed from Status and left out of serialization; an empty or unknown status yields false.
    /// </summary>
    [JsonIgnore] public bool IsUsable => Status is "active" or "expiring";
}

public sealed class Device {
    [JsonPropertyName("hwid")]       public string Hwid { get; set; } = "";
    [JsonPropertyName("user_agent")] public string UserAgent { get; set; } = "";
}
