/*
 * Models connection statistics: overall totals, per-server figures and per-day figures over a
 * period, all nested under MyStats.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class StatsTotals {
    [JsonPropertyName("connects")]   public int Connects { get; set; }
    [JsonPropertyName("auto")]       public int Auto { get; set; }
    [JsonPropertyName("manual")]     public int Manual { get; set; }
    [JsonPropertyName("fails")]      public int Fails { get; set; }
    [JsonPropertyName("sessions")]   public int Sessions { get; set; }
    /// <summary>
    /// Durations use long, so large summed second counts do not overflow int.
    /// </summary>
    [JsonPropertyName("seconds")]    public long Seconds { get; set; }
    [JsonPropertyName("longest")]    public long Longest { get; set; }
    [JsonPropertyName("firstAt")]    public string? FirstAt { get; set; }
    [JsonPropertyName("lastAt")]     public string? LastAt { get; set; }
}

public sealed class ServerStat {
    [JsonPropertyName("name")]      public string Name { get; set; } = "";
    [JsonPropertyName("connects")]  public int Connects { get; set; }
    [JsonPropertyName("auto")]      public int Auto { get; set; }
    [JsonPropertyName("fails")]     public int Fails { get; set; }
    [JsonPropertyName("seconds")]   public long Seconds { get; set; }
    /// <summary>
    /// AvgMs is null when its key is absent or null, unlike the counters, which fall back to zero.
    /// </summary>
    [JsonPropertyName("avgMs")]     public int? AvgMs { get; set; }
    [JsonPropertyName("lastAt")]    public string? LastAt { get; set; }
}

public sealed class DayStat {
    /// <summary>
    /// Day stays the raw string from the response; it is not parsed or ordered here.
    /// </summary>
    [JsonPropertyName("day")]       public string Day { get; set; } = "";
    [JsonPropertyName("connects")]  public int Connects { get; set; }
    [JsonPropertyName("seconds")]   public long Seconds { get; set; }
}

public sealed class MyStats {
    /// <summary>
    /// JSON keys are camelCase inside the nested objects but snake_case here, so each property
    /// names its key explicitly.
    /// </summary>
    [JsonPropertyName("period_days")] public int PeriodDays { get; set; }
    [JsonPropertyName("totals")]      public StatsTotals Totals { get; set; } = new();
    [JsonPropertyName("servers")]     public List<ServerStat> Servers { get; set; } = new();
    [JsonPropertyName("daily")]       public List<DayStat> Daily { get; set; } = new();
}
