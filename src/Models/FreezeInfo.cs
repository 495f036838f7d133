/*
 * Carries a key's freeze state from snake_case JSON: a current freeze flag, permission to freeze
 * with an optional reason, and day limits. Timestamps stay raw strings and are null when absent.
 */
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class FreezeInfo {
    [JsonPropertyName("frozen")]         public bool Frozen { get; set; }
    [JsonPropertyName("frozen_at")]      public string? FrozenAt { get; set; }
    [JsonPropertyName("planned_end_at")] public string? PlannedEndAt { get; set; }
    [JsonPropertyName("can_freeze")]     public bool CanFreeze { get; set; }
    [JsonPropertyName("reason")]         public string? Reason { get; set; }
    [JsonPropertyName("max_days")]       public int MaxDays { get; set; }
    [JsonPropertyName("budget_left_days")] public int BudgetLeftDays { get; set; }
    [JsonPropertyName("cooldown_until")] public string? CooldownUntil { get; set; }
}
