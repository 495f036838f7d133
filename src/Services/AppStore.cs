using System.Runtime.CompilerServices;
using System.Text.Json;

namespace EldaTor.Services;

/// <summary>
/// The app's saved state: a JSON file beside the crash log, written again on every set. A file
/// that cannot be read starts the store empty; a failed write is only logged.
/// </summary>
internal sealed class AppStore
{
    private readonly string _path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CrashLog.Path)!, "state.json");
    private readonly Dictionary<string, string?> _values = [];
    private readonly object _gate = new();

    public AppStore()
    {
        try
        {
            if (File.Exists(_path))
                _values = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception e)
        {
            CrashLog.Write("store read", e);
        }
    }

    public string? Token { get => Get(); set => Set(value); }
    /// <summary>The raw JSON of the last profile, drawn at once on the next start.</summary>
    public string? ProfileCache { get => Get(); set => Set(value); }
    public long LastKeyId { get => long.TryParse(Get(), out var v) ? v : 0; set => Set(value.ToString()); }
    /// <summary>"auto" or "manual".</summary>
    public string ServerMode { get => Get() ?? "auto"; set => Set(value); }
    public string? ManualServerId { get => Get(); set => Set(value); }
    public string? LastAutoServerId { get => Get(); set => Set(value); }
    public long LastNotifiedId { get => long.TryParse(Get(), out var v) ? v : 0; set => Set(value.ToString()); }
    /// <summary>Made once, on first use, and kept for telemetry.</summary>
    public string InstallId => Get() ?? Set(Guid.NewGuid().ToString("N"))!;

    // Settings page links
    public string? PurchaseURL { get => Get(); set => Set(value); }
    public string? PayURL { get => Get(); set => Set(value); }
    public string? GitURL { get => Get(); set => Set(value); }
    public string? DevmeURL { get => Get(); set => Set(value); }
    public string? AdvBundlesURL { get => Get(); set => Set(value); }
    public string? ProBoosterUrl { get => Get(); set => Set(value); }
    public string? UID { get => Get(); set => Set(value); }
    public string? Password { get => Get(); set => Set(value); }

    public void ClearSession()
    {
        Token = null;
        ProfileCache = null;
    }

    private string? Get([CallerMemberName] string key = "")
    {
        lock (_gate)
            return _values.GetValueOrDefault(key);
    }

    private string? Set(string? value, [CallerMemberName] string key = "")
    {
        lock (_gate)
        {
            _values[key] = value;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_values));
            }
            catch (Exception e)
            {
                CrashLog.Write("store write", e);
            }
        }
        return value;
    }
}
