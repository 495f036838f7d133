/*
 * Models a login session response and the token returned once authentication succeeds.
 */
using System.Text.Json.Serialization;

namespace EldaTor.Models;

public sealed class LoginSession {
    [JsonPropertyName("session_id")]  public string SessionId { get; set; } = "";
    [JsonPropertyName("deep_link")]   public string DeepLink { get; set; }  = "";
    [JsonPropertyName("web_link")]    public string WebLink { get; set; }   = "";
    /// <summary>
    /// The defaults of 12 and 600 remain when the response omits code_length or expires_in, since
    /// the deserializer only overwrites fields that are present.
    /// </summary>
    [JsonPropertyName("code_length")] public int CodeLength { get; set; }   = 12;
    [JsonPropertyName("expires_in")]  public int ExpiresIn { get; set; }    = 600;
}

public sealed class AuthResult {
    [JsonPropertyName("token")] public string Token { get; set; } = "";
}
