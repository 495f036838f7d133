/*
 * Runs ApiClient against a local HttpListener that answers every request with the status and body
 * last stored in _reply, and counts the requests it receives. VPN_API_URL points at the listener,
 * and each check sets _reply before its call. Fails makes a Referral call and returns the
 * ApiException that call must throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EldaTor.Services;
using Xunit;

namespace EldaTor.Tests;

/// <summary>The error paths every account job rests on, against a server that answers what it is told.</summary>
public class ApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;
    private (int Status, string Body) _reply;

    public ApiClientTests()
    {
        // Binding to port 0 lets the system choose a free port, which is released and then given
        // to the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Environment.SetEnvironmentVariable("VPN_API_URL", $"http://127.0.0.1:{port}/");
        // Loops until Dispose closes the listener; _reply is read per request, so it must be set
        // before each call.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                Interlocked.Increment(ref _requests);
                ctx.Response.StatusCode = _reply.Status;
                var bytes = Encoding.UTF8.GetBytes(_reply.Body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    private async Task<ApiException> Fails(int status, string body, string? token = "t")
    {
        _reply = (status, body);
        return await Assert.ThrowsAsync<ApiException>(() => new ApiClient(() => token).Referral());
    }

    [Fact]
    public async Task An_ok_of_false_or_0_fails_with_the_servers_error_and_a_missing_ok_passes()
    {
        Assert.Equal("Нет доступа", (await Fails(200, """{"ok":false,"error":"Нет доступа"}""")).Message);
        // A 400 with ok set to 0 takes its text from message when there is no error field.
        Assert.Equal("Занято", (await Fails(400, """{"ok":0,"message":"Занято"}""")).Message);
        _reply = (200, """{"invited":3}""");
        Assert.Equal(3, (await new ApiClient(() => "t").Referral()).Invited);
    }

    [Fact]
    public async Task An_empty_body_fails_with_the_status()
        => Assert.Equal("Пустой ответ сервера (502)", (await Fails(502, "")).Message);

    [Fact]
    public async Task No_token_or_a_401_asks_for_sign_in_and_no_token_sends_nothing()
    {
        var noToken = await Fails(200, """{"ok":true}""", token: null);
        Assert.True(noToken.Unauthorized);
        // A null token must fail without reaching the server, so the request count stays 0.
        Assert.Equal(0, _requests);
        Assert.True((await Fails(401, """{"ok":false,"error":"x"}""")).Unauthorized);
        Assert.False((await Fails(403, """{"ok":false,"error":"x"}""")).Unauthorized);
    }

    public void Dispose() => _listener.Close();
}
