using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class PlansResult {
    /// <summary>
    /// Balance is a double so fractional roubles survive; discount is a whole percent.
    /// </summary>
    [JsonPropertyName("balance_rub")]     public double BalanceRub { get; set; }
    [JsonPropertyName("discount_percent")] public int DiscountPercent { get; set; }
    [JsonPropertyName("plans")]           public List<Plan> Plans { get; set; } = new();
    [JsonPropertyName("methods")]         public List<PayMethod> Methods { get; set; } = new();
}
