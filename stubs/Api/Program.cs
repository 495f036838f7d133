// Stand-in for the VPN shop backend that the EldaTor desktop client talks to (the /shop/app/ API),
// together with its Telegram login bot (GET /bot/code) and its payment pages (/pay/{id}) — not the
// real service. It keeps everything in memory, per Build() call, seeded with a demo user, an admin
// and two referred friends, and really does the work: login codes, tokens, keys, freezes, payments
// (paid only through the stand-in's own POST /stub/pay/{id}), top-ups, notifications, events and
// the stats counted from them, and a desktop release zip built at startup.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

StubApi.Build(args).Run();

public static class StubApi
{
    const string P = "/shop/app/", Ver = "1.3.0", Zip = "EldaTor-" + Ver + ".zip";
    static readonly JsonSerializerOptions Jo = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Lazy<(byte[] Bytes, string Sha)> Release = new(() =>
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var e = z.CreateEntry("RELEASE.txt");
            e.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var w = e.Open();
            w.Write(Encoding.UTF8.GetBytes("EldaTor " + Ver + "\n"));
        }
        var b = ms.ToArray();
        return (b, Convert.ToHexStringLower(SHA256.HashData(b)));
    });

    sealed record Req(HttpContext C, JsonObject B, User? Me, string Base, string Host)
    {
        public User U => Me!;
        public string Id => C.GetRouteValue("id")?.ToString() ?? "";
    }

    static IResult Ok(object o, int code = 200) => Results.Text(JsonSerializer.Serialize(o, Jo), "application/json; charset=utf-8", null, code);
    static IResult Fail(string e, int code = 200) => Ok(new { ok = false, error = e }, code);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter((_, level) => level >= LogLevel.Warning);
        var app = builder.Build();
        var s = new Store();
        var now = () => DateTime.UtcNow;
        string Env(string k, string d) => Environment.GetEnvironmentVariable(k) is { Length: > 0 } v ? v : d;
        string vHost = Env("VPN_SERVER_HOST", "127.0.0.1"), vUuid = Env("VPN_SERVER_UUID", "b831381d-6324-4d53-ad4f-8cda48b30811");
        int vPort = int.Parse(Env("VPN_SERVER_PORT", "10086")), deadPort = int.Parse(Env("VPN_DEAD_PORT", "9"));

        void Map(string verb, string path, bool auth, Func<Req, IResult> h) =>
            app.MapMethods(path.StartsWith('/') ? path : P + path, [verb], async (HttpContext c) =>
            {
                var body = new JsonObject();
                if (verb == "POST")
                {
                    try
                    {
                        var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(text)) body = JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
                    }
                    catch (Exception) { return Fail("Неверный запрос", 400); }
                }
                var host = c.Request.Scheme + "://" + c.Request.Host;
                lock (s)
                {
                    var me = s.ByToken(c.Request.Headers.Authorization.ToString());
                    if (auth && me is null) return Fail("Сессия истекла, войдите снова", 401);
                    try { return h(new Req(c, body, me, host + P, host)); }
                    catch (Exception e) { return Fail("Ошибка сервера: " + e.Message, 500); }
                }
            });

        object KeyJson(Key k, string b) => new { id = k.Id, name = k.Name, status = k.Status, alias = k.Alias, sub_url = b + "sub/" + k.Sub };
        string? Block(Key k) => k.Status == "frozen" ? "Ключ уже заморожен"
            : k.Status != "active" ? "Заморозить можно только активную подписку"
            : k.Budget <= 0 ? "Лимит заморозки исчерпан" : null;
        IResult Detail(Key k, string b) => Ok(new
        {
            ok = true, key = KeyJson(k, b),
            freeze = new
            {
                frozen = k.Status == "frozen", frozen_at = k.FrozenAt is { } f ? Store.Iso(f) : null,
                planned_end_at = k.FrozenUntil is { } e ? Store.Iso(e) : null, can_freeze = Block(k) is null,
                reason = Block(k), max_days = 30, budget_left_days = k.Budget, cooldown_until = (string?)null,
            },
        });
        // Routes on one key of the signed-in user.
        void MapKey(string verb, string path, Func<Req, Key, IResult> h) => Map(verb, "api/mobile/keys/{id}" + path, true, r =>
            (long.TryParse(r.Id, out var id) ? s.KeysOf(r.U.Id).FirstOrDefault(k => k.Id == id) : null) is { } key
                ? h(r, key) : Fail("Ключ не найден", 404));
        void Admin(string verb, string path, Func<Req, IResult> h) =>
            Map(verb, "api/mobile/admin/" + path, true, r => r.U.Admin ? h(r) : Fail("Нет доступа", 403));

        // ---------- login and the stand-in Telegram bot ----------
        Map("POST", "api/mobile/login/start", false, r =>
        {
            foreach (var old in s.Logins.Where(l => l.Value.At < now().AddSeconds(-600)).ToList()) s.Logins.Remove(old.Key);
            var id = Store.Token()[..20];
            var code = RandomNumberGenerator.GetString("0123456789", 12);
            s.Logins[id] = new Login(code, now());
            Console.WriteLine($"[bot] code for session {id}: {code}");
            var link = r.Host + "/bot/code?session_id=" + id;
            return Ok(new { ok = true, session_id = id, deep_link = link, web_link = link, code_length = 12, expires_in = 600 });
        });
        Map("GET", "/bot/code", false, r =>
            s.Logins.TryGetValue(r.C.Request.Query["session_id"].ToString(), out var l) && l.At >= now().AddSeconds(-600)
                ? Results.Text(l.Code, "text/plain; charset=utf-8")
                : Results.Text("Сессия не найдена", "text/plain; charset=utf-8", null, 404));
        Map("POST", "api/mobile/login/verify", false, r =>
        {
            var sid = r.B.S("session_id") ?? "";
            if (!s.Logins.TryGetValue(sid, out var l) || l.At < now().AddSeconds(-600))
            {
                s.Logins.Remove(sid);
                return Fail("Сессия входа истекла, начните заново");
            }
            if ((r.B.S("code") ?? "").Trim() != l.Code) return Ok(new { ok = false, error = "Неверный код", retry = true });
            s.Logins.Remove(sid);
            return Ok(new { ok = true, token = s.Issue(1001) });
        });
        Map("POST", "api/mobile/login/subscription", false, r =>
        {
            var input = (r.B.S("subscription_url") ?? "").Trim();
            var key = input.Length == 0 ? null : s.Keys.FirstOrDefault(k =>
                string.Equals(k.Alias, input, StringComparison.OrdinalIgnoreCase) ||
                input.EndsWith("/sub/" + k.Sub, StringComparison.OrdinalIgnoreCase));
            return key is null ? Fail("Подписка не найдена") : Ok(new { ok = true, token = s.Issue(key.UserId) });
        });

        // ---------- profile and keys ----------
        Map("GET", "api/mobile/me", true, r => Ok(new
        {
            ok = true,
            user = new { id = r.U.Id, username = r.U.Name, balance_rub = r.U.Balance, is_admin = r.U.Admin, unread_notifications = s.Unread(r.U.Id) },
            keys = s.KeysOf(r.U.Id).Select(k => KeyJson(k, r.Base)),
        }));
        MapKey("GET", "", (r, k) => Detail(k, r.Base));
        MapKey("POST", "/freeze", (r, k) =>
        {
            if (Block(k) is { } why) return Fail(why);
            int max = Math.Min(30, k.Budget);
            var days = r.B.D("days");
            if (days is not { } d || d < 1 || d > max || d != Math.Floor(d)) return Fail($"Можно заморозить на 1–{max} дней");
            k.Status = "frozen"; k.FrozenAt = now(); k.FrozenUntil = now().AddDays(d); k.Budget -= (int)d;
            return Detail(k, r.Base);
        });
        MapKey("POST", "/unfreeze", (r, k) =>
        {
            if (k.Status != "frozen") return Fail("Ключ не заморожен");
            k.Status = "active"; k.FrozenAt = k.FrozenUntil = null;
            return Detail(k, r.Base);
        });
        MapKey("POST", "/alias", (r, k) =>
        {
            var a = r.B.S("alias")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(a)) k.Alias = null;
            else if (!Regex.IsMatch(a, @"^[a-z0-9_-]{3,32}\z")) return Fail("Alias: 3–32 символа, латиница, цифры, _ и -");
            else if (s.Keys.Any(o => o != k && o.Alias == a)) return Fail("Alias занят");
            else k.Alias = a;
            return Ok(new { ok = true });
        });
        MapKey("POST", "/revoke", (r, k) => { k.Sub = Store.Token(); return Detail(k, r.Base); });
        MapKey("GET", "/devices", (r, k) => Ok(new { ok = true, devices = k.Devices.Select(d => new { hwid = d.Hwid, user_agent = d.Ua }) }));
        MapKey("POST", "/devices/delete", (r, k) =>
            k.Devices.RemoveAll(d => d.Hwid == r.B.S("hwid")) > 0 ? Ok(new { ok = true }) : Fail("Устройство не найдено", 404));
        MapKey("GET", "/servers", (r, k) =>
        {
            object Srv(string id, string name, bool online, int port) => new
            {
                id, name, online, protocol = "vless", host = vHost, port, uuid = vUuid,
                flow = "", security = "none", sni = "", public_key = "", short_id = "",
            };
            return Ok(new
            {
                ok = true, key_active = k.Status is "active" or "expiring", sub_url = r.Base + "sub/" + k.Sub,
                servers = new[] { Srv("live", "Стенд · живой", true, vPort), Srv("dead", "Стенд · без ответа", true, deadPort), Srv("off", "Стенд · выключен", false, vPort) },
            });
        });

        // ---------- plans, payments, promo, trial ----------
        Map("GET", "api/mobile/plans", true, r => Ok(new
        {
            ok = true, balance_rub = r.U.Balance, discount_percent = 0,
            plans = Store.Plans.Select(p => new { id = p.Id, name = p.Name, final_price_rub = p.Price }),
            methods = new[] { new { id = "balance", name = "С баланса" }, new { id = "card", name = "Банковская карта" } },
        }));
        Map("POST", "api/mobile/pay", true, r =>
        {
            var plan = Store.Plans.FirstOrDefault(p => p.Id == r.B.S("plan_id"));
            // paid:false too, so the client (which also looks at "paid") sees the failure.
            if (plan is null) return Ok(new { ok = false, paid = false, error = "Тариф не найден" });
            var method = r.B.S("method") ?? "";
            if (method == "balance" && r.U.Balance >= plan.Price)
            {
                r.U.Balance -= plan.Price;
                s.Activate(r.U, plan.Price);
                return Ok(new { ok = true, paid = true, message = "Оплачено с баланса" });
            }
            var pay = s.NewPayment(r.U, "plan", plan.Price, method, plan.Id);
            return Ok(new { ok = true, paid = false, payment_id = pay.Id, payment_url = r.Host + "/pay/" + pay.Id, message = "Счёт создан" });
        });
        Map("GET", "api/mobile/pay/{id}", true, r =>
            s.Pays.TryGetValue(r.Id, out var p) && p.UserId == r.U.Id
                ? Ok(new { ok = true, paid = p.Status == "paid", status = p.Status })
                : Fail("Платёж не найден", 404));
        Map("GET", "/pay/{id}", false, r =>
        {
            if (!s.Pays.TryGetValue(r.Id, out var p)) return Results.Text("Платёж не найден", "text/plain; charset=utf-8", null, 404);
            var state = p.Status switch { "paid" => "оплачено", "cancelled" => "отменена", _ => "ожидается" };
            return Results.Text($"<!doctype html><html><head><meta charset=\"utf-8\"><title>Оплата</title></head><body><h1>Оплата {J.Money(p.Amount)} ₽ {state}</h1><p>Платёж {p.Id} (стенд, не настоящая оплата)</p></body></html>", "text/html; charset=utf-8");
        });
        Map("POST", "/stub/pay/{id}", false, r =>
        {
            if (!s.Pays.TryGetValue(r.Id, out var p) || p.Status == "cancelled") return Fail("Платёж не найден", 404);
            if (p.Status == "pending")
            {
                p.Status = "paid";
                var u = s.Users[p.UserId];
                if (p.Kind == "plan") s.Activate(u, p.Amount); else u.Balance += p.Amount;
            }
            return Ok(new { ok = true });
        });
        Map("POST", "api/mobile/promo", true, r =>
        {
            var code = (r.B.S("code") ?? "").Trim().ToUpperInvariant();
            if (!Store.Promos.TryGetValue(code, out var bonus)) return Fail("Промокод не найден");
            if (!r.U.Promos.Add(code)) return Fail("Промокод уже использован");
            r.U.Balance += bonus;
            return Ok(new { ok = true, message = $"Промокод применён: +{J.Money(bonus)} ₽" });
        });
        Map("POST", "api/mobile/trial", true, r =>
        {
            if (r.U.TrialUsed) return Fail("Пробный период уже использован");
            r.U.TrialUsed = true;
            s.AddKey(r.U.Id, "Пробный", "active");
            return Ok(new { ok = true, message = "Пробный период на 3 дня включён" });
        });

        // ---------- top-ups ----------
        Map("GET", "api/mobile/topups", true, r => Ok(new
        {
            ok = true, balance_rub = r.U.Balance, min_rub = 100, max_rub = 15000, presets = new[] { 300, 500, 1000 },
            methods = new[] { new { id = "card", name = "Банковская карта" }, new { id = "sbp", name = "СБП" } },
            items = s.Pays.Values.Where(p => p.UserId == r.U.Id && p.Kind == "topup").OrderByDescending(p => p.At)
                .Select(p => new { id = p.Id, amount_rub = p.Amount, status = p.Status }),
        }));
        Map("POST", "api/mobile/topups", true, r =>
        {
            var amount = r.B.D("amount") ?? 0;
            if (amount < 100 || amount > 15000) return Fail("Сумма от 100 до 15000 ₽");
            var method = r.B.S("method") ?? "";
            if (method is not ("card" or "sbp")) return Fail("Способ оплаты не найден");
            var p = s.NewPayment(r.U, "topup", amount, method);
            return Ok(new { ok = true, payment_id = p.Id, payment_url = r.Host + "/pay/" + p.Id, stars = false, message = $"Счёт на {J.Money(amount)} ₽ создан, оплатите по ссылке" });
        });
        Map("POST", "api/mobile/topups/{id}/cancel", true, r =>
        {
            if (!s.Pays.TryGetValue(r.Id, out var p) || p.UserId != r.U.Id || p.Kind != "topup" || p.Status != "pending")
                return Fail("Пополнение нельзя отменить");
            p.Status = "cancelled";
            return Ok(new { ok = true });
        });

        // ---------- referral and stats ----------
        Map("GET", "api/mobile/referral", true, r =>
        {
            var friends = s.Users.Values.Where(f => f.Referrer == r.U.Id).OrderBy(f => f.Joined).ToList();
            var link = r.Host + "/ref/" + r.U.Id;
            var earned = Math.Round(friends.Sum(f => f.PaidRub) * 0.1, 2);
            return Ok(new
            {
                ok = true, enabled = true, invited = friends.Count, paid_friends = friends.Count(f => f.PaidRub > 0),
                earned_rub = earned, wallet_rub = earned, percent = 10, fixed_rub = 0, start_bonus_rub = 50, link,
                reward_type = "percent", share_text = "Пользуюсь EldaTor VPN — подключайся по моей ссылке: " + link,
                friends = friends.Select(f => new
                {
                    name = f.Name, paid_rub = f.PaidRub, earned_rub = Math.Round(f.PaidRub * 0.1, 2), estimated = false,
                    joined_at = Store.Iso(f.Joined), uses_app = s.Events.Any(e => e.UserId == f.Id),
                }),
            });
        });
        Map("GET", "api/mobile/stats", true, r =>
        {
            string[] kinds = ["connect_auto", "connect_manual", "connect_fail", "connect_ok", "vpn_session"];
            var ev = s.Events.Where(e => e.UserId == r.U.Id && e.At >= now().AddDays(-30) && kinds.Contains(e.Name)).ToList();
            int Cnt(IEnumerable<Ev> x, params string[] n) => x.Count(e => n.Contains(e.Name));
            long Sec(IEnumerable<Ev> x) => (long)x.Where(e => e.Name == "vpn_session").Sum(e => e.Value ?? 0);
            string? At(IEnumerable<Ev> x, bool last) => x.Any() ? Store.Iso(last ? x.Max(e => e.At) : x.Min(e => e.At)) : null;
            var sessions = ev.Where(e => e.Name == "vpn_session").ToList();
            return Ok(new
            {
                ok = true, period_days = 30,
                totals = new
                {
                    connects = Cnt(ev, "connect_auto", "connect_manual"), auto = Cnt(ev, "connect_auto"), manual = Cnt(ev, "connect_manual"),
                    fails = Cnt(ev, "connect_fail"), sessions = sessions.Count, seconds = Sec(ev),
                    longest = sessions.Count == 0 ? 0 : (long)sessions.Max(e => e.Value ?? 0), firstAt = At(ev, false), lastAt = At(ev, true),
                },
                servers = ev.Where(e => !string.IsNullOrEmpty(e.Text)).GroupBy(e => e.Text!).Select(g =>
                {
                    var ms = g.Where(e => e.Name == "connect_ok" && e.Value >= 0).Select(e => e.Value!.Value).ToList();
                    return new
                    {
                        name = g.Key, connects = Cnt(g, "connect_auto", "connect_manual"), auto = Cnt(g, "connect_auto"), fails = Cnt(g, "connect_fail"),
                        seconds = Sec(g), avgMs = ms.Count == 0 ? (int?)null : (int)Math.Round(ms.Average()), lastAt = At(g, true),
                    };
                }).OrderByDescending(x => x.connects).ThenBy(x => x.name),
                daily = ev.GroupBy(e => e.At.ToString("yyyy-MM-dd")).OrderBy(g => g.Key)
                    .Select(g => new { day = g.Key, connects = Cnt(g, "connect_auto", "connect_manual"), seconds = Sec(g) }),
            });
        });

        // ---------- notifications ----------
        Map("GET", "api/mobile/notifications", true, r => Ok(new
        {
            ok = true, unread = s.Unread(r.U.Id),
            items = s.Notes.Where(n => n.UserId == r.U.Id).OrderByDescending(n => n.At).ThenByDescending(n => n.Id)
                .Select(n => new { id = n.Id, title = n.Title, body = n.Body, created_at = Store.Iso(n.At), read = n.Read }),
        }));
        Map("POST", "api/mobile/notifications/read", true, r =>
        {
            var all = r.B.B("all");
            var ids = (r.B["ids"] as JsonArray ?? []).Select(x => x.D()).Where(x => x is not null).Select(x => (long)x!.Value).ToHashSet();
            foreach (var n in s.Notes.Where(n => n.UserId == r.U.Id && (all || ids.Contains(n.Id)))) n.Read = true;
            return Ok(new { ok = true, unread = s.Unread(r.U.Id) });
        });

        // ---------- admin ----------
        Admin("GET", "overview", r =>
        {
            var installs = s.Events.Select(e => e.Install).Where(i => i.Length > 0);
            int Active(int days) => s.Events.Where(e => e.At >= now().AddDays(-days) && e.Install.Length > 0).Select(e => e.Install).Distinct().Count();
            return Ok(new
            {
                ok = true,
                overview = new
                {
                    installs = installs.Distinct().Count(), linkedUsers = s.Events.Where(e => e.UserId != null).Select(e => e.UserId).Distinct().Count(),
                    active1d = Active(1), active7d = Active(7), notifications = s.Sent.Count,
                },
                sent = s.Sent.OrderByDescending(x => x.Id).Select(x => new { id = x.Id, title = x.Title, body = x.Body }),
            });
        });
        Admin("POST", "notify", r =>
        {
            string title = (r.B.S("title") ?? "").Trim(), body = (r.B.S("body") ?? "").Trim();
            if (title.Length == 0 || body.Length == 0) return Fail("Заполните заголовок и текст");
            var tg = r.B.D("telegramId");
            var name = r.B.S("username")?.Trim().TrimStart('@');
            var to = tg is { } id ? s.Users.Values.Where(u => u.Id == (long)id).ToList()
                : !string.IsNullOrEmpty(name) ? s.Users.Values.Where(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)).ToList()
                : s.Users.Values.ToList();
            if (to.Count == 0) return Fail("Пользователь не найден");
            var sent = s.AddSent(title, body, r.B.S("kind") ?? "info");
            foreach (var u in to) s.AddNote(u.Id, title, body, sent.At, sent.Id);
            return Ok(new { ok = true, delivered = to.Count });
        });
        Admin("POST", "notifications/{id}/delete", r =>
        {
            var sent = long.TryParse(r.Id, out var id) ? s.Sent.FirstOrDefault(x => x.Id == id) : null;
            if (sent is null) return Fail("Уведомление не найдено", 404);
            s.Sent.Remove(sent);
            s.Notes.RemoveAll(n => n.SentId == id);
            return Ok(new { ok = true });
        });

        // ---------- events (token optional) ----------
        Map("POST", "api/mobile/events", false, r =>
        {
            var install = r.B.S("install_id") ?? "";
            int n = 0;
            foreach (var e in (r.B["events"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var name = e.S("name");
                if (string.IsNullOrEmpty(name)) continue;
                var at = e.D("at") is { } ms && ms > 0 && ms < 253402300799000 ? DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime : now();
                s.Events.Add(new Ev(install, r.Me?.Id, name, e.S("text"), e.D("value"), at));
                n++;
            }
            if (s.Events.Count > 100_000) s.Events.RemoveRange(0, s.Events.Count - 100_000);
            return Ok(new { ok = true, accepted = n });
        });

        // ---------- desktop updates (no auth) ----------
        Map("GET", "api/desktop/latest", false, r => Ok(new
        {
            ok = true, version = Ver, notes = "Стенд: новая сборка", size = Release.Value.Bytes.Length,
            url = r.Base + "api/desktop/" + Zip, sha256 = Release.Value.Sha,
        }));
        Map("GET", "api/desktop/" + Zip, false, r => Results.Bytes(Release.Value.Bytes, "application/zip", Zip));

        app.MapFallback(() => Fail("Метод не найден", 404));
        return app;
    }
}
