/*
 * Holds aggregate counters read from JSON with camelCase keys; each counter falls back to zero
 * when its key is absent.
 */
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class AdminOverview {
    [JsonPropertyName("installs")]      public int Installs { get; set; }
    [JsonPropertyName("linkedUsers")]   public int LinkedUsers { get; set; }
    [JsonPropertyName("active1d")]      public int Active1d { get; set; }
    [JsonPropertyName("active7d")]      public int Active7d { get; set; }
    [JsonPropertyName("notifications")] public int Notifications { get; set; }
}
