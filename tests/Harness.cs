/*
 * Starts the gateway add-in on a free loopback port and gives tests a small HTTP and WebSocket
 * client for it. Start picks a port, calls Example.Start to get the host, server and add-in, then
 * grants the requested features. Send and Connect build their URLs from BaseUri. Dispose puts back
 * the shared Branding and UcEnvironment settings that tests change, which is also why parallel
 * test runs are switched off.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Addin.Api;
using UC.AddinHost;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Extensibility.WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Harness : IDisposable
{
    private readonly HttpClient _http = new HttpClient();

    public StandInHost Host { get; private set; }
    public ApiAddin Addin { get; private set; }
    public LocalhostWebServer Server { get; private set; }
    public string BaseUri { get; private set; }

    public static async Task<Harness> Start(params ControlledFeature[] licensed)
    {
        // Port 0 lets the OS choose an unused port; the listener is stopped at once so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var (host, server, addin) = await Example.Start(port);
        foreach (var feature in licensed)
        {
            host.GrantFeature(feature);
        }

        return new Harness { Host = host, Server = server, Addin = addin, BaseUri = $"localhost:{port}/" };
    }

    /// <summary>
    /// Returns the status together with the raw body so tests can compare both against a single
    /// tuple; a null form sends no body.
    /// </summary>
    public async Task<(HttpStatusCode Status, string Body)> Send(string method, string path, string form = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), "http://" + BaseUri + path);
        if (form != null)
        {
            request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
        }

        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        var response = await _http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public async Task<ClientWebSocket> Connect(string path = "api/v1/events/x")
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://" + BaseUri + path), CancellationToken.None);
        return socket;
    }

    public static async Task<string> Receive(WebSocket socket)
    {
        // Reads a single receive of at most 64 KiB and gives up if nothing arrives within five
        // seconds.
        var buffer = new byte[65536];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public void Dispose()
    {
        // Reset before the server is disposed so no whitelist, exclusion or auth requirement
        // carries over into the next test.
        Branding.Addin.ApiWhitelist.Value = Array.Empty<string>();
        Branding.Addin.ApiExcludeCrmAddins.Value = Array.Empty<string>();
        Branding.Addin.ApiRequireApplicationId.Value = false;
        Branding.Addin.ApiRequireLoginBoolean.Value = false;
        UcEnvironment.PartnerApiAddress = null;
        UcEnvironment.IsPartnerMode = false;
        Server.Dispose();
        _http.Dispose();
    }
}
