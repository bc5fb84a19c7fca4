/*
 * Exercises application registration and the two access checks of the gateway through real HTTP
 * requests against a Harness started with the HTTP gateway feature. Registration prompts read
 * their answer from Console input, so each 'y' or 'n' must be queued before the POST that reads
 * it. Requiring an application id checks the ApplicationId header against stored preferences.
 * Requiring login checks a Token header issued by api/Login and replaced by api/RefreshToken. The
 * expiry test changes a token lifespan that Harness.Dispose does not reset, so it restores that
 * value itself in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Addin.Api;
using Newtonsoft.Json.Linq;
using UC.Common;
using UC.Common.Branding;
using Xunit;

public class ApplicationTests
{
    [Fact]
    public async Task Register_asks_once_and_stores_the_app()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        int changes = 0;
        // Counts preference-change events so the test can show that only the accepted registration
        // saves anything.
        api.Addin.AddinPreferencesChanged += (_, _) => changes++;
        var id = Guid.NewGuid();

        // The queued 'n' declines the prompt, so the request is refused with 403 and nothing is
        // stored.
        Console.SetIn(new StringReader("n\n"));
        Assert.Equal((HttpStatusCode.Forbidden, "The user has declined!"), await api.Send("POST", "api/Register", $"id={id}&name=Demo"));
        Console.SetIn(new StringReader("y\n"));
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/Register", $"id={id}&name=Demo")).Status);
        Assert.Equal("Demo", ApiAddin.LoadAddinPreferences().Applications[id].Name);
        // Exactly one event is raised across the declined and the accepted request.
        Assert.Equal(1, changes);

        // With the id already stored, the queued 'n' does not cause a refusal, which is how the
        // test shows the user is asked only once.
        Console.SetIn(new StringReader("n\n"));
        Assert.Equal(HttpStatusCode.NoContent, (await api.Send("POST", "api/Register", $"id={id}&name=Demo")).Status);
    }

    [Fact]
    public async Task Required_application_id_must_be_registered_and_enabled()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Branding.Addin.ApiRequireApplicationId.Value = true;
        var id = Guid.NewGuid();

        // A header value that is not a GUID gets a different message from a well-formed but
        // unregistered id.
        Assert.Equal((HttpStatusCode.Unauthorized, "ApplicationId header is missing/invalid"), await api.Send("GET", "api/Version", null, ("ApplicationId", "x")));
        Assert.Equal((HttpStatusCode.Unauthorized, "Call Register first!"), await api.Send("GET", "api/Version", null, ("ApplicationId", id.ToString())));
        // Without a valid header, the call report route and the event socket are refused too; the
        // socket refusal surfaces as a WebSocketException from the handshake.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send("POST", "api/Call/42Register", "state=Ringing")).Status);
        await Assert.ThrowsAsync<WebSocketException>(() => api.Connect("api/v1/events/" + id));

        Console.SetIn(new StringReader("y\n"));
        await api.Send("POST", "api/Register", $"id={id}&name=Demo");
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version", null, ("ApplicationId", id.ToString()))).Status);
        using (await api.Connect("api/v1/events/" + id))
        {
        }

        // Disabling goes through the same saved preferences that Register writes, and the very
        // next request sees the change.
        var preferences = ApiAddin.LoadAddinPreferences();
        preferences.Applications[id].Enabled = false;
        ApiAddin.SaveAddinPreferences(preferences);
        Assert.Equal((HttpStatusCode.Unauthorized, "The app is disabled!"), await api.Send("GET", "api/Version", null, ("ApplicationId", id.ToString())));
    }

    [Fact]
    public async Task Login_issues_a_token_that_refresh_replaces()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Branding.Addin.ApiRequireLoginBoolean.Value = true;

        // Login accepts only the host's own user id.
        Assert.Equal((HttpStatusCode.BadRequest, "Invalid user"), await api.Send("POST", "api/Login", "User=somebody-else"));
        var login = JObject.Parse((await api.Send("POST", "api/Login", "User=" + api.Host.UserProfile.UserId)).Body);
        // onBaseUri echoes the Harness base address with the api prefix, and expires is in Unix
        // seconds and lies in the future.
        Assert.Equal("http://" + api.BaseUri + "api/", (string)login["onBaseUri"]);
        Assert.True((long)login["expires"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        string token = (string)login["token"];

        Assert.Equal((HttpStatusCode.Unauthorized, "Token header is missing"), await api.Send("GET", "api/Version"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send("POST", "api/Call/42Login", "state=Ringing")).Status);
        Assert.Equal((HttpStatusCode.Unauthorized, "Token is invalid"), await api.Send("GET", "api/Version", null, ("Token", "wrong")));
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version", null, ("Token", token))).Status);

        // Refreshing invalidates the old token: the next two asserts show the old one refused and
        // the new one accepted.
        string refreshed = (string)JObject.Parse((await api.Send("POST", "api/RefreshToken", null, ("Token", token))).Body)["token"];
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send("GET", "api/Version", null, ("Token", token))).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.Send("GET", "api/Version", null, ("Token", refreshed))).Status);
    }

    [Fact]
    public async Task Expired_token_is_refused()
    {
        using var api = await Harness.Start(ControlledFeature.SupportsHttpGateway);
        Branding.Addin.ApiRequireLoginBoolean.Value = true;
        // A negative lifespan makes the token expired at the moment it is issued, so validation
        // must reject it.
        Shared.TokenKeeper.TokenLifespan = TimeSpan.FromSeconds(-1);
        try
        {
            string token = (string)JObject.Parse((await api.Send("POST", "api/Login", "User=" + api.Host.UserProfile.UserId)).Body)["token"];
            Assert.Equal((HttpStatusCode.Unauthorized, "Token is invalid"), await api.Send("GET", "api/Version", null, ("Token", token)));
        }
        finally
        {
            // Restored here because the lifespan outlives this Harness and would otherwise break
            // later login tests.
            Shared.TokenKeeper.TokenLifespan = TimeSpan.FromHours(2);
        }
    }
}
