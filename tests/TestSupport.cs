using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using EldaTor.ViewModels;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(EldaTor.Tests.TestApp))]
// The tests share environment variables, the engine's fixed ports and the one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaTor.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The stand-in backend on a loopback port, with the app's state in a fresh folder
/// (XDG_DATA_HOME) and VPN_API_URL pointing at it, as a run on this machine does.
/// </summary>
internal sealed class Backend : IAsyncDisposable
{
    private readonly WebApplication _app;
    public HttpClient Http { get; }

    private Backend(WebApplication app, string root)
    {
        _app = app;
        Http = new HttpClient { BaseAddress = new Uri(root) };
    }

    public static async Task<Backend> Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("eldator-").FullName);
        var app = StubApi.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var root = app.Urls.First().TrimEnd('/') + "/";
        Environment.SetEnvironmentVariable("VPN_API_URL", root + "shop/app/");
        return new Backend(app, root);
    }

    public Task<string> BotCode(string sessionId) => Http.GetStringAsync("bot/code?session_id=" + sessionId);

    /// <summary>The stand-in's own mark-paid call: nothing else pays a link.</summary>
    public async Task MarkPaid(string paymentId) => (await Http.PostAsync("stub/pay/" + paymentId, null)).EnsureSuccessStatusCode();

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>The VPN server stand-in: v2ray with a VLESS inbound on loopback (stubs/vpn-server.json).</summary>
internal sealed class VpnServer : IDisposable
{
    private readonly Process _process = Process.Start(new ProcessStartInfo("v2ray")
    {
        ArgumentList = { "-c", Path.Combine(AppContext.BaseDirectory, "vpn-server.json") },
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    })!;

    public VpnServer()
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 5; Thread.Sleep(50))
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient("127.0.0.1", 10086);
                return;
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
        }
        throw new TimeoutException("the VPN server stand-in did not start");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}

internal static class Ui
{
    /// <summary>Runs the UI thread's jobs until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15, string? what = null)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("not reached: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(30);
        }
    }

    /// <summary>A new view model signed in through a subscription alias ("demo" or "admin").</summary>
    public static async Task<AppViewModel> SignedIn(string alias = "demo")
    {
        var vm = new AppViewModel();
        await Until(() => vm.Screen == ScreenKind.Login, what: "login screen");
        vm.LinkInput = alias;
        await vm.LoginWithLinkCommand.ExecuteAsync(null);
        await Until(() => vm.Screen == ScreenKind.Home && vm.Profile is not null, what: "home");
        return vm;
    }
}
