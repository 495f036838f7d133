/*
 * Wraps the shop's mobile HTTP API in typed async calls: each public method builds a path and a
 * JSON body, sends it through Call, and turns the reply into a model, a tuple or a plain value.
 * Authenticated calls go through Authed, which reads the current token from the supplied delegate.
 * Sign-in calls go through PublicPost or ReadOk and carry no token. Call is the only place that
 * touches HttpClient, and it turns transport failures, 401 answers and empty bodies into
 * ApiException. Replies are read first as a JsonNode so the ok, error, message and retry fields
 * can be checked before the node is deserialized with the shared lenient options.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using EldaTor.Models;

namespace EldaTor.Services;

/// <summary>Ошибка API.</summary>
internal sealed class ApiException(string message, bool retry = false, bool unauthorized = false) : Exception(message)
{
    /// <summary>
    /// Whether the caller may retry; set when a not-ok answer of a public call says retry: true.
    /// </summary>
    public bool Retry { get; } = retry;
    /// <summary>
    /// Set when no token is available or the server answers 401, so callers can send the user back
    /// to sign-in.
    /// </summary>
    public bool Unauthorized { get; } = unauthorized;
}

/// <summary>
/// HTTP-клиент API.
/// </summary>
internal sealed class ApiClient
{
    /// <summary>
    /// The shop's address; the VPN_API_URL environment variable, when set, points the client
    /// elsewhere (runs and tests use it to reach a backend on this machine).
    /// </summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("VPN_API_URL") is { Length: > 0 } url
        ? url
        : "https://app.vpn-shop.example/shop/app/";
    public const string Version = "1.2.15";

    /// <summary>
    /// Shared by every deserialization here: matching is case-insensitive, numbers may arrive as
    /// strings, and the flexible converters accept loosely typed int, long, double and bool fields.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new FlexibleIntConverter(),
            new FlexibleLongConverter(),
            new FlexibleDoubleConverter(),
            new FlexibleBoolConverter(),
        },
    };

    private readonly HttpClient _http;
    /// <summary>
    /// Called on every authenticated request, so a sign-in or sign-out takes effect on the next
    /// call; a null result means no session and makes Authed throw before any request is sent.
    /// </summary>
    private readonly Func<string?> _token;

    public ApiClient(Func<string?> token)
    {
        _token = token;
        // Only TLS 1.2 is enabled. Pooled connections are replaced after five minutes, and a
        // connect attempt gives up after 12 seconds, inside the 25-second limit on the whole
        // request.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(12),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 },
        };
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        // TryAddWithoutValidation adds the header without the parse check that Add would run on
        // the value.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EldaTor/" + Version);
        // POST bodies go out straight away instead of waiting for a 100-continue answer.
        _http.DefaultRequestHeaders.ExpectContinue = false;
    }

    // ---------- Авторизация ----------

    public Task<LoginSession> StartLogin()
        => PublicPost<LoginSession>("api/mobile/login/start", Body());

    public Task<AuthResult> VerifyCode(string sessionId, string code)
        => PublicPost<AuthResult>("api/mobile/login/verify",
            Body(("session_id", sessionId), ("code", code)));

    /// <summary>
    /// Sent as a POST without a token, like the other sign-in calls; a reply with ok false becomes
    /// an ApiException through ReadOk.
    /// </summary>
    public async Task<AuthResult> LoginWithSubscription(string input)
    {
        string path = string.Join("/", ["api", "mobile", "login", "subscription"]);
        CrashLog.Write("login sub path=" + path + " len=" + path.Length, null);
        JsonNode node = await Call(path, Body(("subscription_url", input)), null, true);
        return ReadOk<AuthResult>(node);
    }

    /// <summary>
    /// Returns the parsed profile together with the reply re-serialized as a JSON string, so
    /// callers get both the model and the text.
    /// </summary>
    public async Task<(Profile Profile, string Raw)> ProfileWithRaw()
    {
        JsonNode node = await Authed("api/mobile/me");
        try
        {
            CrashLog.Write("profile deserialize", null);
            Profile? p = JsonSerializer.Deserialize<Profile>(node, JsonOpts)
                ?? throw new ApiException("Пустой профиль");
            CrashLog.Write("profile keys=" + (p.Keys?.Count ?? 0), null);
            return (p, node.ToJsonString());
        }
        catch (JsonException)
        {
            throw new ApiException("Не удалось разобрать профиль");
        }
    }

    // ---------- Ключи ----------

    public Task<KeyDetail> KeyDetail(long id) => Get<KeyDetail>($"api/mobile/keys/{id}");

    public Task<KeyDetail> Freeze(long id, int days) => Post<KeyDetail>($"api/mobile/keys/{id}/freeze", Body(("days", days)));

    public Task<KeyDetail> Unfreeze(long id) => Post<KeyDetail>($"api/mobile/keys/{id}/unfreeze", Body());

    public Task SetAlias(long id, string? alias) => Post<object?>($"api/mobile/keys/{id}/alias", Body(("alias", alias)));

    public Task<KeyDetail> Revoke(long id) => Post<KeyDetail>($"api/mobile/keys/{id}/revoke", Body());

    /// <summary>
    /// A reply without a devices field yields an empty list instead of an error.
    /// </summary>
    public async Task<List<Device>> Devices(long id)
    {
        JsonNode root = await Authed($"api/mobile/keys/{id}/devices");
        JsonNode? list = root["devices"];
        return list == null ? new() : JsonSerializer.Deserialize<List<Device>>(list, JsonOpts) ?? new();
    }

    public Task DeleteDevice(long keyId, string hwid)
        => Post<object?>($"api/mobile/keys/{keyId}/devices/delete", Body(("hwid", hwid)));

    public Task<ServersResult> Servers(long keyId) => Get<ServersResult>($"api/mobile/keys/{keyId}/servers");

    // ---------- Тарифы и оплата ----------

    public Task<PlansResult> Plans() => Get<PlansResult>("api/mobile/plans");

    public async Task<PaymentStart> Pay(string planId, string method)
    {
        // failOnNotOk is false because a reply that is already paid, or that carries a payment
        // URL, is still usable even when ok is false.
        JsonNode node = await Authed("api/mobile/pay", Body(("plan_id", planId), ("method", method), ("action", "purchase")), false);
        // Throws only when ok and paid are both explicitly false and there is no payment_url. For
        // example, {"ok":false,"paid":true} still returns a PaymentStart.
        if (IsFalse(node["ok"]) && IsFalse(node["paid"]) && string.IsNullOrWhiteSpace(NodeText(node["payment_url"])))
        {
            throw new ApiException(NodeText(node["error"]) ?? NodeText(node["message"]) ?? "Не удалось создать платёж");
        }
        return JsonSerializer.Deserialize<PaymentStart>(node, JsonOpts) ?? new();
    }

    public async Task<bool> PaymentPaid(string paymentId)
    {
        JsonNode node = await Authed("api/mobile/pay/" + paymentId);
        // A reply without a paid field counts as not paid.
        return node["paid"]?.GetValue<bool>() ?? false;
    }

    public async Task<string> Promo(string code)
    {
        JsonNode node = await Authed("api/mobile/promo", Body(("code", code)));
        return node["message"]?.GetValue<string>() ?? "Промокод применён";
    }

    public Task<Referral> Referral() => Get<Referral>("api/mobile/referral");

    public Task<MyStats> MyStats() => Get<MyStats>("api/mobile/stats");

    // ---------- Пополнение ----------

    public Task<TopupsResult> Topups() => Get<TopupsResult>("api/mobile/topups");

    public Task<TopupStart> CreateTopup(int amount, string method)
        => Post<TopupStart>("api/mobile/topups", Body(("amount", amount), ("method", method)));

    /// <summary>
    /// Makes two requests: the cancel POST, whose reply is dropped once Authed has checked ok, and
    /// then a fresh GET of the top-up list.
    /// </summary>
    public async Task<TopupsResult> CancelTopup(string paymentId)
    {
        await Authed("api/mobile/topups/" + Uri.EscapeDataString(paymentId) + "/cancel", Body());
        return await Topups();
    }

    // ---------- Уведомления ----------

    public async Task<(int Unread, List<AppNotification> Items)> Notifications()
    {
        JsonNode root = await Authed("api/mobile/notifications");
        int unread = root["unread"]?.GetValue<int>() ?? 0;
        JsonNode? arr = root["items"];
        List<AppNotification> items = arr == null ? new() : JsonSerializer.Deserialize<List<AppNotification>>(arr, JsonOpts) ?? new();
        return (unread, items);
    }

    public async Task<int> MarkRead(IEnumerable<long>? ids)
    {
        // A null ids sends {"all":true}, which marks everything read; any sequence, even an empty
        // one, is sent as an ids array instead.
        object body = ids == null ? Body(("all", true)) : Body(("ids", ids));
        JsonNode root = await Authed("api/mobile/notifications/read", body);
        return root["unread"]?.GetValue<int>() ?? 0;
    }

    // ---------- Пробный период ----------

    public async Task<string> Trial()
    {
        JsonNode node = await Authed("api/mobile/trial", Body());
        return node["message"]?.GetValue<string>() ?? "Пробный период включён";
    }

    // ---------- Админ ----------

    public async Task<(AdminOverview Overview, List<SentNotification> Sent)> AdminOverview()
    {
        JsonNode root = await Authed("api/mobile/admin/overview");
        JsonNode? ov = root["overview"];
        AdminOverview overview = ov == null ? new() : JsonSerializer.Deserialize<AdminOverview>(ov, JsonOpts) ?? new();
        JsonNode? arr = root["sent"];
        List<SentNotification> sent = arr == null ? new() : JsonSerializer.Deserialize<List<SentNotification>>(arr, JsonOpts) ?? new();
        return (overview, sent);
    }

    public Task AdminNotify(string title, string body, string kind, string? recipient)
    {
        var obj = new JsonObject { ["title"] = title, ["body"] = body, ["kind"] = kind };
        string? rec = recipient?.Trim();
        if (!string.IsNullOrEmpty(rec))
        {
            if (long.TryParse(rec, out long chatId))
            {
                obj["telegramId"] = chatId;
            }
            else
            {
                obj["username"] = rec.TrimStart('@');
            }
        }
        return Authed("api/mobile/admin/notify", obj);
    }

    public Task AdminDeleteNotification(long id) => Post<object?>($"api/mobile/admin/notifications/{id}/delete", Body());

    // ---------- Аналитика событий (молча) ----------

    public async Task<bool> SendEvents(JsonObject payload)
    {
        // Analytics must never disturb the caller, so every failure, including a missing token or
        // an ok false reply, ends as false instead of an exception.
        try
        {
            // The token is added only when one exists, so events are sent signed in or not, and
            // always as a POST.
            var node = await Call(string.Join("/", ["api", "mobile", "events"]), payload, _token(), true);
            return node["ok"]?.GetValue<bool>() ?? false;
        }
        catch
        {
            return false;
        }
    }

    // ---------- Транспорт ----------

    private async Task<T> Get<T>(string path) where T : class
    {
        JsonNode node = await Authed(path);
        return JsonSerializer.Deserialize<T>(node, JsonOpts) ?? throw new ApiException("Пустой ответ");
    }

    private async Task<T> Post<T>(string path, object body) where T : class
    {
        JsonNode node = await Authed(path, body);
        return JsonSerializer.Deserialize<T>(node, JsonOpts) ?? throw new ApiException("Пустой ответ");
    }

    /// <summary>
    /// Used for sign-in steps, which run before any token exists.
    /// </summary>
    private async Task<T> PublicPost<T>(string path, JsonObject body) where T : class
    {
        CrashLog.Write("public post " + path, null);
        JsonNode node = await Call(path, body, null, true);
        return ReadOk<T>(node);
    }

    /// <summary>
    /// A retry flag is set on the exception only when the reply has a boolean retry equal to true;
    /// a missing or non-boolean retry gives false.
    /// </summary>
    private T ReadOk<T>(JsonNode node) where T : class
    {
        if (IsFalse(node["ok"]))
        {
            throw new ApiException(NodeText(node["error"]) ?? NodeText(node["message"]) ?? "Ошибка запроса",
                node["retry"] is JsonValue r && r.TryGetValue(out bool retry) && retry);
        }
        return JsonSerializer.Deserialize<T>(node, JsonOpts) ?? throw new ApiException("Пустой ответ");
    }

    /// <summary>
    /// The HTTP method follows the payload: any payload means POST and null means GET. With
    /// failOnNotOk, an explicit ok false or 0 becomes an ApiException carrying the server's error
    /// or message text.
    /// </summary>
    private async Task<JsonNode> Authed(string path, object? payload = null, bool failOnNotOk = true)
    {
        string token = _token() ?? throw new ApiException("Требуется вход", unauthorized: true);
        JsonNode node = await Call(path, payload, token, payload != null);
        if (node == null)
        {
            throw new ApiException("Пустой ответ");
        }
        CrashLog.Write("authed " + path + " parsed", null);
        if (failOnNotOk && IsFalse(node["ok"]))
        {
            throw new ApiException(NodeText(node["error"]) ?? NodeText(node["message"]) ?? "Ошибка запроса");
        }
        return node;
    }

    /// <summary>
    /// Every request ends in a parsed JsonNode or an ApiException. The 401 and empty-body errors
    /// pass through unchanged; network errors, timeouts and any other exception, including JSON
    /// that cannot be parsed, are reported as no connection.
    /// </summary>
    private async Task<JsonNode> Call(string path, object? body, string? token, bool asPost)
    {
        try
        {
            CrashLog.Write("http enter path='" + path + "' asPost=" + asPost + " body=" + (body == null ? "null" : body.GetType().Name), null);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ApiException("Внутренняя ошибка запроса");
            }
            // The path is appended as is, so BaseUrl must end with a slash and paths must not
            // start with one. BaseUrl is read from the environment again on each request.
            string url = BaseUrl + path;
            using var req = new HttpRequestMessage(asPost ? HttpMethod.Post : HttpMethod.Get, url);
            req.Version = HttpVersion.Version11;
            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (asPost)
            {
                // A POST with no body still sends an empty JSON object.
                string json = body == null ? "{}" : JsonSerializer.Serialize(body, JsonOpts) ?? "{}";
                req.Content = new StringContent(json, Encoding.UTF8);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                CrashLog.Write("http POST " + path + " body=" + json.Length, null);
            }
            else
            {
                CrashLog.Write("http GET " + path, null);
            }
            using HttpResponseMessage res = await _http.SendAsync(req);
            // Apart from 401, which ends the session, error statuses are handled only through the
            // ok field of a JSON body. An empty body raises an error that includes the status code.
            string raw = res.Content == null ? "" : await res.Content.ReadAsStringAsync();
            CrashLog.Write("http " + path + " status=" + (int)res.StatusCode + " len=" + raw.Length, null);
            // Checked before the body, so a 401 always signals unauthorized, whatever the server
            // returns in it.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ApiException("Сессия истекла, войдите снова", unauthorized: true);
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new ApiException("Пустой ответ сервера (" + (int)res.StatusCode + ")");
            }
            // JsonNode.Parse returns null for the literal null, which is reported as the server
            // being unavailable.
            return JsonNode.Parse(raw) ?? throw new ApiException("Сервер недоступен");
        }
        catch (ApiException)
        {
            throw;
        }
        catch (HttpRequestException hre)
        {
            CrashLog.Write("http net " + path, hre);
            throw new ApiException("Нет соединения с сервером");
        }
        catch (TaskCanceledException)
        {
            throw new ApiException("Нет соединения с сервером");
        }
        catch (Exception ex)
        {
            CrashLog.Write("http " + path, ex);
            throw new ApiException("Нет соединения с сервером");
        }
    }

    // ---------- Хелперы JSON ----------

    private static bool IsFalse(JsonNode? node)
    {
        // Only an explicit false or the integer 0 counts as false. A missing field, or one that is
        // neither a boolean nor an integer, is not false, so a reply without ok passes the checks.
        if (node is not JsonValue v)
        {
            return false;
        }
        if (v.TryGetValue(out bool b))
        {
            return !b;
        }
        return v.TryGetValue(out int i) && i == 0;
    }

    private static string? NodeText(JsonNode? node)
    {
        // Only string values give text; a numeric or object error field gives null, so callers
        // fall back to message or a default.
        if (node is JsonValue v && v.TryGetValue(out string? s))
        {
            return s;
        }
        return null;
    }

    /// <summary>
    /// Each value is converted to a JsonNode with the shared options, so numbers, booleans and
    /// sequences keep their JSON types; a null value is stored as a JSON null entry.
    /// </summary>
    private static JsonObject Body(params (string Key, object? Value)[] fields)
    {
        var obj = new JsonObject();
        foreach ((string key, object? value) in fields)
        {
            obj[key] = value == null ? null : JsonSerializer.SerializeToNode(value, JsonOpts);
        }
        return obj;
    }
}
