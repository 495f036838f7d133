/*
 * Models the plan catalogue response, with balance, discount, plans and payment methods, and the
 * result of starting a plan purchase.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class PlansResult {
    /// <summary>
    /// Balance and prices are doubles in rubles, so fractional amounts are kept.
    /// </summary>
    [JsonPropertyName("balance_rub")]     public double BalanceRub { get; set; }
    [JsonPropertyName("discount_percent")] public int DiscountPercent { get; set; }
    /// <summary>
    /// Lists default to empty, so a response without plans or methods gives empty lists rather than
    /// null.
    /// </summary>
    [JsonPropertyName("plans")]           public List<Plan> Plans { get; set; } = new();
    [JsonPropertyName("methods")]         public List<PayMethod> Methods { get; set; } = new();
}

public sealed class Plan {
    [JsonPropertyName("id")]              public string Id { get; set; } = "";
    [JsonPropertyName("name")]            public string Name { get; set; } = "";
    [JsonPropertyName("final_price_rub")] public double FinalPriceRub { get; set; }
}

public sealed class PayMethod {
    [JsonPropertyName("id")]   public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>
/// Paid is set when the plan was taken from the balance; otherwise the link leads to payment.
/// </summary>
public sealed class PaymentStart {
    /// <summary>
    /// Url and Message are nullable and stay null when the response omits them, so callers must
    /// check them before use.
    /// </summary>
    [JsonPropertyName("paid")]        public bool Paid { get; set; }
    [JsonPropertyName("payment_url")] public string? Url { get; set; }
    [JsonPropertyName("message")]     public string? Message { get; set; }
}
