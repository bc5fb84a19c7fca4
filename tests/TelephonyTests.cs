/*
 * Covers the telephony side of the gateway in both directions. Calls reported over HTTP land on
 * the device's call hub and, once the Api feature is granted, are pushed to event socket clients.
 * Call-control and client-info routes are checked against the call table, views and version kept
 * by StandInHost. The last test goes the other way: it drives the device's telephony feature
 * directly and checks each call state the host records.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UC.AddinHost.Models;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

public class TelephonyTests
{
    /// <summary>
    /// Single throws unless exactly one device is registered, so each caller relies on Start having
    /// loaded the add-in.
    /// </summary>
    private static TelephonyFeature Telephony(Harness api) => (TelephonyFeature)api.Host.Devices.Single().GetFeature(FeatureType.Telephony);

    [Fact]
    public async Task Call_reported_from_outside_is_put_on_the_device_pushed_and_removed()
    {
        // Api is granted as well so that the call change is pushed to the socket.
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway, ControlledFeature.Api);
        using var socket = await api.Connect();

        // Call 42 is reported as ringing; its id comes from the path and the caller details from
        // the form.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/Call/42", "state=Ringing&callerTel=100&callerName=Ann")).Status);
        var call = Telephony(api).CallHub.Calls.Single();
        Assert.Equal(("42", CallState.Ringing, "Ann"), (call.HostId, call.State, call.Caller.Name));
        var pushed = JObject.Parse(await Harness.Receive(socket));
        Assert.Equal(("CallChanged", "42"), ((string)pushed["EventType"], (string)pushed["Data"]["HostId"]));

        // DELETE on the same path removes the call from the hub.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("DELETE", "api/Call/42")).Status);
        Assert.Empty(Telephony(api).CallHub.Calls);
    }

    [Fact]
    public async Task Call_report_needs_a_known_state()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        // state is required and must name a CallState; a missing or unknown value fails with 500
        // and adds no call.
        Assert.Equal((HttpStatusCode.InternalServerError, "Missing required parameter: state"), await api.Send("POST", "api/Call/1", "callerTel=100"));
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Send("POST", "api/Call/1", "state=Bogus")).Status);
        Assert.Empty(Telephony(api).CallHub.Calls);
    }

    [Fact]
    public async Task Call_control_reaches_the_host()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        // MakeCall returns the new call with the HostId the host assigned, which the control
        // routes below use.
        var made = JObject.Parse((await api.Send("POST", "api/MakeCall", "destination=123")).Body);
        string id = (string)made["HostId"];
        Assert.Equal(("123", CallState.Dialing), (api.Host.Calls[id].Called.Tel, api.Host.Calls[id].State));

        // Each control route moves the host's call on: Hold to OnHold, Unhold to Connected, Hangup
        // to Disconnected.
        await api.Send("POST", "api/Hold", "callId=" + id);
        Assert.Equal(CallState.OnHold, api.Host.Calls[id].State);
        await api.Send("POST", "api/Unhold", "callId=" + id);
        Assert.Equal(CallState.Connected, api.Host.Calls[id].State);
        await api.Send("POST", "api/Hangup", "callId=" + id);
        Assert.Equal(CallState.Disconnected, api.Host.Calls[id].State);

        // Pickup takes a destination instead of a call id and leaves a connected call to that
        // number.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/Pickup", "destination=200")).Status);
        Assert.Contains(api.Host.Calls.Values, c => c.Called.Tel == "200" && c.State == CallState.Connected);
    }

    [Fact]
    public async Task Call_actions_that_need_a_parameter_refuse_without_it()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        string id = (string)JObject.Parse((await api.Send("POST", "api/MakeCall", "destination=123")).Body)["HostId"];

        // A missing parameter fails before the call is changed, so it stays Dialing.
        Assert.Equal((HttpStatusCode.InternalServerError, "Missing required parameter: destination"), await api.Send("POST", "api/Deflect", "callId=" + id));
        Assert.Equal((HttpStatusCode.InternalServerError, "Missing required parameter: dtmf"), await api.Send("POST", "api/SendDtmf", "callId=" + id));
        Assert.Equal(CallState.Dialing, api.Host.Calls[id].State);

        // A blind transfer leaves the call Disconnected on this side.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/TransferBlind", $"callId={id}&destination=300")).Status);
        Assert.Equal(CallState.Disconnected, api.Host.Calls[id].State);
    }

    [Fact]
    public async Task Hook_state_is_set_and_read()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/HookState", "hookState=OffHook")).Status);
        // The state set by POST is read back by GET as its enum name.
        Assert.Equal("OffHook", (string)JObject.Parse((await api.Send("GET", "api/HookState")).Body)["hookState"]);
    }

    [Fact]
    public async Task Client_info_answers()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Assert.Equal(api.Host.OwnerContactExt.DisplayName, (string)JObject.Parse((await api.Send("GET", "api/OwnerContact")).Body)["DisplayName"]);
        // The Version route passes the host's version through unchanged.
        Assert.Equal(await api.Host.GetVersion(), JToken.Parse((await api.Send("GET", "api/Version")).Body));
        Assert.NotNull(JObject.Parse((await api.Send("GET", "api/Now")).Body)["ts"]);
        // Ping echoes back the id it was sent.
        Assert.Equal("7", (string)JObject.Parse((await api.Send("POST", "api/Ping", "id=7")).Body)["id"]);
        var error = await api.Send("GET", "api/Error");
        Assert.Equal(HttpStatusCode.InternalServerError, error.Status);
        // The Error route answers 500 with the thrown message in the body.
        Assert.StartsWith("This error was thrown at", error.Body);
    }

    [Fact]
    public async Task ShowWindow_needs_a_window_and_reaches_the_host()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        // window is required; a valid request records the window and title the host was asked to
        // show.
        Assert.Equal((HttpStatusCode.InternalServerError, "Missing required parameter: window"), await api.Send("POST", "api/ShowWindow", "title=T"));
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/ShowWindow", "window=Dialer&title=T")).Status);
        Assert.Equal(("Dialer", "T"), api.Host.ShownViews.Single());
    }

    [Fact]
    public async Task Events_are_pushed_only_while_licensed_and_never_audio_video()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        using var socket = await api.Connect();

        // The OffHook change happens before Api is granted and the audio-video event after, so if
        // either were pushed it would arrive before OnHook; receiving OnHook first shows neither
        // was sent.
        api.Host.HookState = HookState.OffHook;
        api.Host.GrantFeature(ControlledFeature.Api);
        api.Host.Raise(new EventModel(EventType.AudioVideoCommunicationsChanged));
        api.Host.HookState = HookState.OnHook;

        var pushed = JObject.Parse(await Harness.Receive(socket));
        Assert.Equal(("HookStateChanged", "OnHook"), ((string)pushed["EventType"], (string)pushed["Data"]));
    }

    [Fact]
    public async Task Device_telephony_is_passed_on_to_the_host()
    {
        // No feature is granted, and calls placed through the device still reach the host.
        using var api = await Harness.Start();
        var telephony = Telephony(api);

        await telephony.MakeCallAsync(new PreparedNumber("555"), null);
        // The test finds the placed call in the host's table by its number and builds a Call from
        // that HostId for the steps below.
        var call = new Call(api.Host.Calls.Values.Single(c => c.Called.Tel == "555").HostId);
        await telephony.Answer(call, null);
        Assert.Equal(CallState.Connected, api.Host.Calls[call.HostId].State);
        await telephony.Hold(call);
        Assert.Equal(CallState.OnHold, api.Host.Calls[call.HostId].State);
        await telephony.Unhold(call);
        Assert.Equal(CallState.Connected, api.Host.Calls[call.HostId].State);
        await telephony.Hangup(call);
        Assert.Equal(CallState.Disconnected, api.Host.Calls[call.HostId].State);
    }
}
