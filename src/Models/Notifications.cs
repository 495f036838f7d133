/*
 * Plain JSON shapes for notifications, bound through the snake_case names in the attributes:
 * AppNotification adds a creation time, kept as unparsed text that may be absent, and a read flag,
 * while SentNotification has only id, title and body.
 */
using System.Text.Json.Serialization;

namespace EldaTor.Models;

/// <summary>
/// Read is settable because opening a card marks it read in place.
/// </summary>
public sealed class AppNotification {
    [JsonPropertyName("id")]         public long Id { get; set; }
    [JsonPropertyName("title")]      public string Title { get; set; } = "";
    [JsonPropertyName("body")]       public string Body { get; set; } = "";
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    [JsonPropertyName("read")]       public bool Read { get; set; }
}

public sealed class SentNotification {
    [JsonPropertyName("id")]    public long Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")]  public string Body { get; set; } = "";
}
