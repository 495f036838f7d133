/*
 * Tests connecting end to end. Probed signs in and waits until the servers are probed and one is
 * auto-picked, and VpnServer starts a local v2ray server on port 10086. The backend lists the
 * servers, of which live is expected to be reachable and dead not; tests without a VpnServer have
 * no reachable server at all. After fixed delays, Dispatcher.UIThread.RunJobs pumps the headless
 * UI thread so late updates land before each assert.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EldaTor.Models;
using EldaTor.Services;
using EldaTor.ViewModels;
using Xunit;

namespace EldaTor.Tests;

/// <summary>
/// The connect jobs end to end: the real engine (stubs/xray, Debian's v2ray) and the VPN server
/// stand-in on loopback, the servers listed by the stand-in backend.
/// </summary>
public class ConnectTests
{
    private static async Task<AppViewModel> Probed()
    {
        var vm = await Ui.SignedIn();
        await Ui.Until(() => vm.AutoPickId is not null && !vm.Probing, what: "auto pick");
        return vm;
    }

    [AvaloniaFact]
    public async Task Auto_mode_picks_the_reachable_server_and_manual_mode_uses_the_chosen_one()
    {
        await using var api = await Backend.Start();
        using var server = new VpnServer();
        using var vm = await Probed();

        Assert.NotNull(vm.Probes["live"].RttMs);
        Assert.Null(vm.Probes["dead"].RttMs);
        Assert.Equal("live", vm.SelectedServer!.Id);
        Assert.Equal("Стенд · живой", vm.PowerSub);

        vm.SelectManualServerCommand.Execute(vm.Servers!.Servers.First(s => s.Id == "dead"));
        Assert.Equal(("dead", false), (vm.SelectedServer!.Id, vm.AutoMode));
        vm.SetAutoModeCommand.Execute(true);
        Assert.Equal("live", vm.SelectedServer!.Id);

        // A probe of a server whose connects hang (a full accept queue) is superseded by the
        // probe of the key's servers; when its connects would have timed out, nothing of it lands.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // A backlog of 0 plus the client below, which is never accepted, fill the accept queue, so
        // further connects to this port hang.
        listener.Start(0);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var queued = new TcpClient();
        await queued.ConnectAsync(IPAddress.Loopback, port);
        vm.Servers = new ServersResult { Servers = [new Server { Id = "slow", Name = "S", Online = true, Protocol = "vless",
            Host = "127.0.0.1", Port = port, Uuid = "u" }] };
        // Clearing the pick makes the wait below prove that a new probe chose live.
        vm.AutoPickId = null;
        vm.SetAutoModeCommand.Execute(true);
        vm.SelectKeyCommand.Execute(vm.CurrentKey!.Id);
        await Ui.Until(() => vm.AutoPickId == "live" && !vm.Probing, what: "the key's probe");
        // Expected to outlast the hung probe's connects, so any late result from it would have
        // landed by now.
        await Task.Delay(6500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("live", vm.AutoPickId);
        Assert.False(vm.Probes.ContainsKey("slow"));
        listener.Stop();
    }

    [AvaloniaFact]
    public async Task Disconnecting_while_a_dead_server_is_checked_stays_disconnected()
    {
        await using var api = await Backend.Start();
        using var server = new VpnServer();
        using var vm = await Probed();
        vm.SelectManualServerCommand.Execute(vm.Servers!.Servers.First(s => s.Id == "dead"));

        vm.ConnectCommand.Execute(null);
        // The state reaches Connected even for dead, and the check that follows is still running
        // when the second ConnectCommand disconnects.
        await Ui.Until(() => vm.Vpn is VpnState.Connected, 10, "connected to the dead server");
        await Task.Delay(2000);
        vm.ConnectCommand.Execute(null);
        await Task.Delay(8000);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<VpnState.Disconnected>(vm.Vpn);
        // XrayConfig.HttpPort is the engine's local HTTP inbound, 10809 as RulesTests shows; a
        // refused connect shows the engine has stopped.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", XrayConfig.HttpPort));
    }

    [AvaloniaFact]
    public async Task Connect_ends_connected_with_a_latency_checked_once_and_disconnect_is_counted()
    {
        await using var api = await Backend.Start();
        using var server = new VpnServer();
        var vm = await Probed();

        vm.ConnectCommand.Execute(null);
        await Ui.Until(() => vm.Vpn is VpnState.Connected { LatencyMs: not null }, 20, "connected");
        Assert.Equal("Отключить", vm.PowerLabel);
        Assert.StartsWith("Стенд · живой · ", vm.PowerSub);

        // Counts PowerSub changes for 2 s after connecting; none may come, so the latency is
        // measured only once.
        var changes = 0;
        ((INotifyPropertyChanged)vm).PropertyChanged += (_, e) => changes += e.PropertyName == nameof(vm.PowerSub) ? 1 : 0;
        await Task.Delay(2000);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, changes);

        vm.ConnectCommand.Execute(null);
        await Ui.Until(() => vm.Vpn is VpnState.Disconnected);
        vm.Dispose();
        var stats = await new ApiClient(() => new AppStore().Token).MyStats();
        // Probed leaves auto mode on, so the single connect counts as auto, with no failures.
        Assert.Equal((1, 1, 0), (stats.Totals.Connects, stats.Totals.Auto, stats.Totals.Fails));
    }

    [AvaloniaFact]
    public async Task A_server_that_carries_nothing_is_left_for_the_next_one()
    {
        await using var api = await Backend.Start();
        using var server = new VpnServer();
        using var vm = await Probed();
        vm.SelectManualServerCommand.Execute(vm.Servers!.Servers.First(s => s.Id == "dead"));

        vm.ConnectCommand.Execute(null);

        // The manual choice of dead is expected to fail its check and move on to live.
        await Ui.Until(() => vm.Vpn is VpnState.Connected { ServerId: "live", LatencyMs: not null }, 30, "failover");
    }

    [AvaloniaFact]
    public async Task When_no_server_carries_anything_the_connect_ends_failed()
    {
        await using var api = await Backend.Start();
        // No VpnServer runs here, so neither server carries traffic; the 70 s wait gives the
        // attempts time to run out.
        using var vm = await Probed();

        vm.ConnectCommand.Execute(null);

        await Ui.Until(() => vm.Vpn is VpnState.Failed, 70, "failed");
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Не удалось получить интернет через VPN", Assert.IsType<VpnState.Failed>(vm.Vpn).Message);
        Assert.Equal("Не удалось получить интернет через VPN", vm.PowerSub);
    }

    [AvaloniaFact]
    public async Task A_bad_server_config_or_a_frozen_key_refuses_to_connect()
    {
        await using var api = await Backend.Start();
        using var vm = await Probed();
        // XrayConfig.Build refuses vmess, so connect must fail at once, naming the protocol.
        var vmess = new Server { Id = "x", Name = "X", Online = true, Protocol = "vmess", Host = "h", Port = 1, Uuid = "u" };
        vm.Servers = new ServersResult { Servers = [vmess] };
        vm.SelectManualServerCommand.Execute(vmess);

        vm.ConnectCommand.Execute(null);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Протокол «vmess» не поддерживается", Assert.IsType<VpnState.Failed>(vm.Vpn).Message);
        Assert.Equal("Протокол «vmess» не поддерживается", vm.Toast);

        vm.OpenKeyCommand.Execute(vm.Keys[0]);
        await Ui.Until(() => vm.KeyDetail is not null);
        // Freezing the current key must make connect give only a toast.
        await vm.FreezeCommand.ExecuteAsync(null);
        await Ui.Until(() => vm.CurrentKey?.Status == "frozen");
        vm.ConnectCommand.Execute(null);
        Assert.Equal("Подписка заморожена — разморозьте её", vm.Toast);
    }
}
