/*
 * Owns one engine process at a time and the state around it. Connect stops any running engine,
 * writes the config to the app-data folder and starts the engine; a background task then waits for
 * the local http port before it reports Connected and, on Windows, turns the system proxy on. A
 * generation counter, raised by Connect and Disconnect, lets stale exit handlers and readiness
 * tasks see that they were superseded and stay silent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using EldaTor.Models;
using Microsoft.Win32;

namespace EldaTor.Services;

/// <summary>
/// Runs the Xray engine (xray, or xray.exe, beside the app) with one server's config and reports
/// its state. On Windows the user's system proxy points at the engine's http inbound while it runs.
/// StateChanged is raised on whatever thread the change happens.
/// </summary>
internal sealed class VpnService : IDisposable
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private readonly object _gate = new();
    private Process? _engine;
    /// <summary>
    /// Incremented under _gate whenever the current engine is replaced or dropped. Callbacks
    /// compare it with the value they captured at their own Connect.
    /// </summary>
    private int _generation;
    private VpnState _state = new VpnState.Disconnected();

    public event Action<VpnState>? StateChanged;

    public bool IsActive => _state is VpnState.Connecting or VpnState.Connected;

    public void Connect(string id, string name, string config)
    {
        int generation;
        lock (_gate)
        {
            // The counter is raised before the old engine is killed, so that engine's Exited
            // handler sees a newer generation and does not report a failure.
            generation = ++_generation;
            StopEngine();
        }
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xray.exe" : "xray");
        if (!File.Exists(exe))
        {
            Raise(new VpnState.Failed("Не найден движок VPN (xray) рядом с программой"));
            return;
        }
        Process engine;
        try
        {
            var dir = Path.GetDirectoryName(CrashLog.Path)!;
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "xray-config.json");
            File.WriteAllText(file, config);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(file);
            engine = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Exited fires on a thread-pool thread once EnableRaisingEvents is set. An exit of the
            // current generation, such as a crash after Connected, becomes a Failed state.
            engine.Exited += (_, _) =>
            {
                if (Volatile.Read(ref _generation) != generation) return;
                CrashLog.Write("xray exited code=" + engine.ExitCode);
                Raise(new VpnState.Failed($"Движок VPN остановился (код {engine.ExitCode})"));
            };
            engine.Start();
            lock (_gate) _engine = engine;
        }
        catch (Exception e)
        {
            CrashLog.Write("xray start", e);
            Raise(new VpnState.Failed("Не удалось запустить движок VPN"));
            return;
        }
        Raise(new VpnState.Connecting(id, name));
        _ = Task.Run(async () =>
        {
            // The engine is up once its http inbound accepts a connection; 5 s at most.
            var ready = false;
            // Each round makes one connect attempt of up to 500 ms, then waits 150 ms. The loop
            // stops early when the engine exits, which the Exited handler reports instead.
            for (var waited = Stopwatch.StartNew(); !ready && waited.ElapsedMilliseconds < 5000 && !engine.HasExited;)
            {
                ready = await Accepts(XrayConfig.HttpPort);
                if (!ready) await Task.Delay(150);
            }
            // A newer Connect or a Disconnect during the wait makes this task drop its result.
            if (Volatile.Read(ref _generation) != generation || engine.HasExited) return;
            if (!ready)
            {
                lock (_gate)
                {
                    // The generation is raised before stopping, so the killed engine's Exited
                    // handler stays quiet and only the timeout message is shown.
                    _generation++;
                    StopEngine();
                }
                Raise(new VpnState.Failed("Движок VPN не запустился вовремя"));
                return;
            }
            if (OperatingSystem.IsWindows()) SetSystemProxy(true);
            Raise(new VpnState.Connected(id, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        });
    }

    public void Disconnect()
    {
        lock (_gate)
        {
            _generation++;
            StopEngine();
        }
        // The proxy is cleared even when no engine was running, so a Disconnect after a failure
        // still switches the system proxy off.
        if (OperatingSystem.IsWindows()) SetSystemProxy(false);
        Raise(new VpnState.Disconnected());
    }

    public void SetLatency(int ms)
    {
        // Only a Connected state takes a latency; the with-expression keeps its id, name and start
        // time.
        if (_state is VpnState.Connected c) Raise(c with { LatencyMs = ms });
    }

    /// <summary>
    /// One GET of the API through the tunnel: the elapsed ms on any HTTP answer, null on failure.
    /// It goes through the socks inbound: over plain HTTP the http inbound answers 503 itself when
    /// the far side is dead, which would pass for an answer.
    /// </summary>
    public static async Task<int?> MeasureDelay()
    {
        using var handler = new SocketsHttpHandler { Proxy = new Inbound(), UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        var watch = Stopwatch.StartNew();
        try
        {
            using var res = await http.GetAsync(ApiClient.BaseUrl, HttpCompletionOption.ResponseHeadersRead);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception e)
        {
            CrashLog.Write("delay probe failed: " + e.Message);
            return null;
        }
    }

    public void Dispose() => Disconnect();

    private void Raise(VpnState state)
    {
        _state = state;
        StateChanged?.Invoke(state);
    }

    private void StopEngine()
    {
        // Callers hold _gate. The field is cleared before the kill, so a second stop finds nothing
        // to do.
        var engine = _engine;
        _engine = null;
        if (engine is null) return;
        try
        {
            if (!engine.HasExited)
            {
                // Killing the whole tree also ends any child processes. The wait gives up after 3
                // s, and the process object is disposed either way.
                engine.Kill(entireProcessTree: true);
                engine.WaitForExit(3000);
            }
        }
        catch (Exception e)
        {
            CrashLog.Write("xray stop", e);
        }
        engine.Dispose();
    }

    private static async Task<bool> Accepts(int port)
    {
        using var client = new TcpClient();
        try
        {
            // WaitAsync bounds each attempt to 500 ms even if the OS would keep trying longer; a
            // timeout and a refusal both return false.
            await client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(TimeSpan.FromMilliseconds(500));
            return true;
        }
        catch
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SetSystemProxy(bool on)
    {
        try
        {
            // CreateSubKey opens the key, creating it if it is absent. Turning the proxy off
            // clears only ProxyEnable, so the old server entry stays in place but unused.
            using var key = Registry.CurrentUser.CreateSubKey(InternetSettings);
            key.SetValue("ProxyEnable", on ? 1 : 0, RegistryValueKind.DWord);
            if (on)
            {
                key.SetValue("ProxyServer", $"127.0.0.1:{XrayConfig.HttpPort}");
                key.SetValue("ProxyOverride", "<local>");
            }
            // INTERNET_OPTION_SETTINGS_CHANGED, then INTERNET_OPTION_REFRESH, so running browsers
            // read the new settings.
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
        catch (Exception e)
        {
            CrashLog.Write("system proxy", e);
        }
    }

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

    /// <summary>The engine's socks inbound, used even for a loopback address.</summary>
    private sealed class Inbound : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        /// <summary>
        /// Every destination, loopback included, goes to the socks port; IsBypassed returning false
        /// keeps the handler from connecting directly to local hosts.
        /// </summary>
        public Uri GetProxy(Uri destination) => new($"socks5://127.0.0.1:{XrayConfig.SocksPort}");
        public bool IsBypassed(Uri host) => false;
    }
}
