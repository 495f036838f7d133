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

/// <summary>
/// The unread count is settable because the view model updates it after reading notifications.
/// </summary>
public sealed class UserInfo {
    [JsonPropertyName("id")]                   public long Id { get; set; }
    [JsonPropertyName("username")]             public string? Username { get; set; }
    [JsonPropertyName("balance_rub")]          public double BalanceRub { get; set; }
    [JsonPropertyName("is_admin")]             public bool IsAdmin { get; set; }
    [JsonPropertyName("unread_notifications")] public int UnreadNotifications { get; set; }
}
