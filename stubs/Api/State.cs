using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

// In-memory state of the stand-in backend. Every Build() gets its own Store; all access
// happens under lock(store).

sealed class User
{
    public long Id; public string Name = ""; public double Balance; public bool Admin;
    public long? Referrer; public bool TrialUsed; public double PaidRub; public DateTime Joined;
    public HashSet<string> Promos = new();
}

sealed class Key
{
    public long Id, UserId; public string Name = "", Status = "active", Sub = Store.Token();
    public string? Alias; public int Budget = 30; public DateTime? FrozenAt, FrozenUntil;
    public List<(string Hwid, string Ua)> Devices = new();
}

sealed record Login(string Code, DateTime At);
sealed class Note { public long Id, UserId; public long? SentId; public string Title = "", Body = ""; public DateTime At; public bool Read; }
sealed class Sent { public long Id; public string Title = "", Body = "", Kind = ""; public DateTime At; }
sealed class Payment { public string Id = "", Kind = "", Method = "", Status = "pending"; public string? Plan; public long UserId; public double Amount; public DateTime At; }
sealed record Ev(string Install, long? UserId, string Name, string? Text, double? Value, DateTime At);
sealed record PlanDef(string Id, string Name, double Price);

sealed class Store
{
    public readonly Dictionary<long, User> Users = new();
    public readonly List<Key> Keys = new();
    public readonly Dictionary<string, long> Tokens = new();
    public readonly Dictionary<string, Login> Logins = new();
    public readonly List<Note> Notes = new();
    public readonly List<Sent> Sent = new();
    public readonly Dictionary<string, Payment> Pays = new();
    public readonly List<Ev> Events = new();
    public static readonly PlanDef[] Plans = [new("m1", "1 месяц", 199), new("m3", "3 месяца", 499), new("y1", "12 месяцев", 1490)];
    public static readonly Dictionary<string, double> Promos = new() { ["WELCOME100"] = 100 };
    long _key = 1, _note = 1, _sent = 1;

    public static string Token() => RandomNumberGenerator.GetHexString(32, lowercase: true);
    public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public Store()
    {
        var now = DateTime.UtcNow;
        User Add(long id, string name, double bal, bool admin = false, long? refr = null, double paid = 0, int days = 90)
        {
            var u = new User { Id = id, Name = name, Balance = bal, Admin = admin, Referrer = refr, PaidRub = paid, Joined = now.AddDays(-days) };
            Users[id] = u;
            AddNote(id, "Добро пожаловать в EldaTor", "Спасибо, что вы с нами. Ключи и серверы — на главной.", now.AddDays(-days)).Read = true;
            AddNote(id, "Новые серверы", "Мы добавили серверы в Европе, попробуйте подключиться.", now.AddHours(-5));
            return u;
        }
        Add(1001, "demo", 300);
        Add(1, "admin", 1000, admin: true);
        Add(2001, "friend_anna", 0, refr: 1001, days: 20);
        Add(2002, "friend_boris", 0, refr: 1001, paid: 499, days: 10);
        AddKey(1001, "Основной", "active", "demo", 2);
        AddKey(1001, "Старый", "expired", null, 2);
        AddKey(1, "Админ", "active", "admin", 2);
    }

    public Key AddKey(long user, string name, string status, string? alias = null, int devices = 0)
    {
        var k = new Key { Id = _key++, UserId = user, Name = name, Status = status, Alias = alias };
        for (int i = 1; i <= devices; i++)
            k.Devices.Add(($"hwid-{k.Id}-{i}-{RandomNumberGenerator.GetHexString(8, true)}",
                i == 1 ? "EldaTor/1.2.15 (Windows 11)" : "v2rayNG/1.9.5 (Android 14)"));
        Keys.Add(k);
        return k;
    }

    public Note AddNote(long user, string title, string body, DateTime at, long? sent = null)
    {
        var n = new Note { Id = _note++, UserId = user, Title = title, Body = body, At = at, SentId = sent };
        Notes.Add(n);
        return n;
    }

    public Sent AddSent(string title, string body, string kind)
    {
        var s = new Sent { Id = _sent++, Title = title, Body = body, Kind = kind, At = DateTime.UtcNow };
        Sent.Add(s);
        return s;
    }

    public User? ByToken(string header)
    {
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return Tokens.TryGetValue(header[7..].Trim(), out var id) && Users.TryGetValue(id, out var u) ? u : null;
    }

    public string Issue(long user) { var t = Token(); Tokens[t] = user; return t; }

    public IEnumerable<Key> KeysOf(long user) => Keys.Where(k => k.UserId == user).Select(Tick).OrderBy(k => k.Id);

    /// <summary>A freeze whose planned end has passed ends by itself.</summary>
    public Key Tick(Key k)
    {
        if (k.Status == "frozen" && k.FrozenUntil <= DateTime.UtcNow) { k.Status = "active"; k.FrozenAt = k.FrozenUntil = null; }
        return k;
    }

    /// <summary>A paid plan switches the user's first key on (or creates one).</summary>
    public void Activate(User u, double price)
    {
        var k = KeysOf(u.Id).FirstOrDefault() ?? AddKey(u.Id, "Подписка", "active");
        k.Status = "active"; k.FrozenAt = k.FrozenUntil = null;
        u.PaidRub += price;
    }

    public Payment NewPayment(User u, string kind, double amount, string method, string? plan = null)
    {
        var p = new Payment { Id = RandomNumberGenerator.GetHexString(16, true), Kind = kind, UserId = u.Id, Amount = amount, Method = method, Plan = plan, At = DateTime.UtcNow };
        Pays[p.Id] = p;
        return p;
    }

    public int Unread(long user) => Notes.Count(n => n.UserId == user && !n.Read);
}

/// <summary>Lenient readers for request bodies: numbers may come as numbers or numeric strings.</summary>
static class J
{
    public static string? S(this JsonObject o, string k) => o[k] is JsonValue v
        ? (v.TryGetValue(out string? s) ? s : v.ToJsonString()) : null;

    public static double? D(this JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out double d)) return d;
        return v.TryGetValue(out string? s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    public static double? D(this JsonObject o, string k) => o[k].D();

    public static bool B(this JsonObject o, string k) => o[k] is JsonValue v &&
        (v.TryGetValue(out bool b) ? b : v.TryGetValue(out string? s) ? s is "true" or "1" : (v.D() ?? 0) != 0);

    public static string Money(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);
}
