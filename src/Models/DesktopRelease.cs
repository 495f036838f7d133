using System.Text.Json.Serialization;

namespace EldaTor.Models;

/// <summary>
/// The newest desktop build; the SHA-256 is checked after download when the reply gives one.
/// </summary>
public sealed class DesktopRelease {
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("notes")]   public string? Notes { get; set; }
    [JsonPropertyName("size")]    public long Size { get; set; }
    [JsonPropertyName("url")]     public string Url { get; set; } = "";
    [JsonPropertyName("sha256")]  public string? Sha256 { get; set; }
}
