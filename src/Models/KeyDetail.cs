using System.Text.Json.Serialization;

namespace EldaTor.Models;

/// <summary>
/// Both parts start non-null, so readers need no null check when a section is missing.
/// </summary>
public sealed class KeyDetail {
    [JsonPropertyName("key")]    public KeyInfo Key { get; set; } = new();
    [JsonPropertyName("freeze")] public FreezeInfo Freeze { get; set; } = new();
}
