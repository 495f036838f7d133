using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

/// <summary>
/// Keys start as an empty list, never null, when absent.
/// </summary>
public sealed class Profile {
    [JsonPropertyName("user")] public UserInfo User { get; set; } = new();
    [JsonPropertyName("keys")] public List<KeyInfo> Keys { get; set; } = new();
}
