/*
 * Checks the add-in's load and unload effects as seen from outside: routes answering or returning
 * 404, the device list on the host, and the event socket accepting clients. It also covers extra
 * route prefixes added by RegisterApiAddress events and the prefix swap driven by
 * UcEnvironment.PartnerApiAddress. The last test covers the licence gate, which refuses routes
 * unless the HTTP gateway feature is granted or the caller's application id is whitelisted.
 */
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using UC.AddinHost.Models;
using UC.Common;
using Xunit;

public class LifecycleTests
{
    [Fact]
    public async Task Load_registers_routes_socket_and_device_and_Unload_removes_them()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version")).Status);
        Assert.Single(api.Host.Devices);
        // While the socket is open, the host sees exactly one client.
        using (await api.Connect())
        {
            Assert.Single(api.Host.Clients);
        }

        // Unload is itself a route, reached through the same server it tears down.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/Unload")).Status);

        Assert.Equal(HttpStatusCode.NotFound, (await api.Send("GET", "api/Version")).Status);
        Assert.Empty(api.Host.Devices);
        await Assert.ThrowsAsync<WebSocketException>(() => api.Connect());
    }

    [Fact]
    public async Task Load_with_Enabled_false_registers_nothing()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        // After this reload with Enabled false, the add-in has no routes and no device, as the
        // asserts below check.
        await api.Host.Load(api.Addin, "{\"Enabled\":false}");

        Assert.Equal(HttpStatusCode.NotFound, (await api.Send("GET", "api/Version")).Status);
        Assert.Empty(api.Host.Devices);
    }

    [Fact]
    public async Task RegisterApiAddress_adds_a_controller_unless_partner_mode()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        api.Host.Raise(new RegisterApiAddressEventModel("partner/api"));
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "partner/api/Version")).Status);

        // In partner mode, a RegisterApiAddress event adds no controller.
        UcEnvironment.IsPartnerMode = true;
        api.Host.Raise(new RegisterApiAddressEventModel("other"));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Send("GET", "other/Version")).Status);

        // Unload also removes prefixes that were added by events.
        await api.Addin.Unload();
        Assert.Equal(HttpStatusCode.NotFound, (await api.Send("GET", "partner/api/Version")).Status);
    }

    [Fact]
    public async Task PartnerApiAddress_replaces_the_api_prefix()
    {
        // Set before Start so the value is already in place while the add-in registers its routes.
        UcEnvironment.PartnerApiAddress = "partner";
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);

        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "partner/Version")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Send("GET", "api/Version")).Status);
    }

    [Fact]
    public async Task Licence_gate_refuses_every_route_but_Unload_without_the_feature()
    {
        using var api = await Harness.Start();
        Assert.Equal((HttpStatusCode.Forbidden, "Not licensed"), await api.Send("POST", "api/MakeCall", "destination=123"));
        Assert.Empty(api.Host.Calls);
        // The gate applies to call routes as well.
        Assert.Equal((HttpStatusCode.Forbidden, "Not licensed"), await api.Send("DELETE", "api/Call/42Unload"));

        // The whitelisted name matches the ApplicationId header without regard to case and lets
        // that caller past the gate without the feature.
        UC.Common.Branding.Branding.Addin.ApiWhitelist.Value = new[] { "Trusted" };
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version", null, ("ApplicationId", "trusted"))).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Send("GET", "api/Version", null, ("ApplicationId", "other"))).Status);

        // Granting the feature at runtime opens the gate with no restart.
        api.Host.GrantFeature(ControlledFeature.SupportsHttpGateway);
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version")).Status);
    }
}
