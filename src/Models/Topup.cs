/*
 * Models the top-up screen response, with balance, allowed amount range, preset amounts, payment
 * methods and past top-ups, plus the result of starting one and a single top-up entry.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class TopupsResult {
    [JsonPropertyName("balance_rub")] public double BalanceRub { get; set; }
    /// <summary>
    /// MinRub and MaxRub are whole rubles and fall back to zero when absent; nothing here checks
    /// amounts against them.
    /// </summary>
    [JsonPropertyName("min_rub")]     public int MinRub { get; set; }
    [JsonPropertyName("max_rub")]     public int MaxRub { get; set; }
    [JsonPropertyName("presets")]     public List<int> Presets { get; set; } = new();
    [JsonPropertyName("methods")]     public List<PayMethod> Methods { get; set; } = new();
    [JsonPropertyName("items")]       public List<TopupItem> Items { get; set; } = new();
}

public sealed class TopupStart {
    /// <summary>
    /// PaymentId and Url are nullable, while Stars is a plain flag that defaults to false.
    /// </summary>
    [JsonPropertyName("payment_id")]  public string? PaymentId { get; set; }
    [JsonPropertyName("payment_url")] public string? Url { get; set; }
    [JsonPropertyName("stars")]       public bool Stars { get; set; }
    [JsonPropertyName("message")]     public string? Message { get; set; }
}

/// <summary>
/// The id is the payment id; only a pending top-up can be cancelled.
/// </summary>
public sealed class TopupItem {
    [JsonPropertyName("id")]         public string Id { get; set; } = "";
    [JsonPropertyName("amount_rub")] public double AmountRub { get; set; }
    [JsonPropertyName("status")]     public string Status { get; set; } = "";
    /// <summary>
    /// The comparison is case-sensitive, so "Pending" yields false.
    /// </summary>
    [JsonIgnore] public bool CanCancel => Status == "pending";
}
