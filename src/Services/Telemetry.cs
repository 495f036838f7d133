using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace EldaTor.Services;

/// <summary>
/// Queues product events and sends them in the background, every 30 s or once 20 are waiting. A
/// failed send is kept for the next try and never reaches the user.
/// </summary>
internal sealed class Telemetry
{
    private const int BatchSize = 20;
    private readonly ApiClient _api;
    private readonly AppStore _store;
    private readonly ConcurrentQueue<JsonObject> _queue = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly Timer _timer;
    private string _sessionId = Guid.NewGuid().ToString("N");

    public Telemetry(ApiClient api, AppStore store)
    {
        _api = api;
        _store = store;
        _timer = new Timer(_ => _ = Task.Run(Send), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public void NewSession() => _sessionId = Guid.NewGuid().ToString("N");

    public void Track(string name, string? screen = null, string? text = null, int? value = null)
    {
        _queue.Enqueue(new JsonObject
        {
            ["name"] = name,
            ["screen"] = screen,
            ["text"] = text,
            ["value"] = value,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        if (_queue.Count >= BatchSize) _ = Task.Run(Send);
    }

    /// <summary>Sends what is queued and waits a short while for it; runs on exit.</summary>
    public void FlushNow()
    {
        try { Task.Run(Send).Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception e) { CrashLog.Write("telemetry flush", e); }
    }

    private async Task Send()
    {
        await _sending.WaitAsync();
        try
        {
            var batch = new List<JsonObject>();
            while (_queue.TryDequeue(out var item)) batch.Add(item);
            if (batch.Count == 0) return;
            var payload = new JsonObject
            {
                ["install_id"] = _store.InstallId,
                ["session_id"] = _sessionId,
                ["app_version"] = ApiClient.Version,
                ["os"] = OsInfo.Describe,
                ["events"] = new JsonArray(batch.Select(e => (JsonNode)e.DeepClone()).ToArray()),
            };
            if (!await _api.SendEvents(payload) && _queue.Count < 500)
                foreach (var item in batch) _queue.Enqueue(item);
        }
        finally
        {
            _sending.Release();
        }
    }
}
