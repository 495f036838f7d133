/*
 * Models the referral program response: totals, reward settings, the invite link and share text,
 * and a per-friend breakdown, all read from snake_case JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class Friend {
    [JsonPropertyName("name")]        public string Name { get; set; } = "";
    [JsonPropertyName("paid_rub")]    public double PaidRub { get; set; }
    [JsonPropertyName("earned_rub")]  public double EarnedRub { get; set; }
    [JsonPropertyName("estimated")]   public bool Estimated { get; set; }
    /// <summary>
    /// JoinedAt stays the raw server string; it is not parsed into a date here.
    /// </summary>
    [JsonPropertyName("joined_at")]   public string JoinedAt { get; set; } = "";
    [JsonPropertyName("uses_app")]    public bool UsesApp { get; set; }
}

public sealed class Referral {
    [JsonPropertyName("enabled")]          public bool Enabled { get; set; }
    [JsonPropertyName("invited")]          public int Invited { get; set; }
    [JsonPropertyName("paid_friends")]     public int PaidFriends { get; set; }
    [JsonPropertyName("earned_rub")]       public double EarnedRub { get; set; }
    [JsonPropertyName("wallet_rub")]       public double WalletRub { get; set; }
    [JsonPropertyName("percent")]          public double Percent { get; set; }
    [JsonPropertyName("fixed_rub")]        public double FixedRub { get; set; }
    [JsonPropertyName("start_bonus_rub")]  public double StartBonusRub { get; set; }
    [JsonPropertyName("link")]             public string Link { get; set; } = "";
    /// <summary>
    /// RewardType defaults to "percent" when the response omits it, while Percent and FixedRub are
    /// always both present as fields and are zero when absent.
    /// </summary>
    [JsonPropertyName("reward_type")]      public string RewardType { get; set; } = "percent";
    [JsonPropertyName("share_text")]       public string ShareText { get; set; } = "";
    /// <summary>
    /// Friends defaults to an empty list, so an absent array can still be iterated without a null
    /// check.
    /// </summary>
    [JsonPropertyName("friends")]          public List<Friend> Friends { get; set; } = new();
}
