/*
 * Pushes host events one way to WebSocket clients. The constructor subscribes to the host event,
 * and each event that passes the Api feature check and the ignore list is serialized to UTF-8 JSON
 * and raised through Send for its recipient. New connections are gated on the last path segment,
 * which is checked as a registered application GUID and/or a token depending on branding flags,
 * before the host registers the client's context. Incoming messages are dropped.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UC.AddinHost;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Extensibility.WebServer;
using UC.Common.Extensions;

namespace Addin.Api
{
    public class ApiV1WebSocket : IWebSocketHandler
    {
        private readonly IAddinHost _addinHost;

        public ApiV1WebSocket(IAddinHost addinHost)
        {
            _addinHost = addinHost;
            _addinHost.Event += OnApiEvent;
        }

        private void OnApiEvent(object? sender, AddinHostEventEventArgs e)
        {
            if (!_addinHost.CheckFeature(ControlledFeature.Api))
            {
                return;
            }

            if (IgnoreList.Contains(e.Event.EventType))
            {
                return;
            }

            var json = e.Event.SerializeToJson(Shared.SerializerSettings);
            var message = Encoding.UTF8.GetBytes(json);
            Send?.Invoke(this, new PreparedWsResponse(e.RecipientId, message));
        }

        public Task HandleClientConnected(PreparedWsRequest preparedWsRequest)
        {
            // For a path ending in "/v1/abc", applicationId is "abc". A null path yields an empty
            // string, which fails both checks when they are enabled.
            var applicationId = preparedWsRequest.Path?.Split('/').LastOrDefault() ?? string.Empty;

            if (Branding.Addin.ApiRequireApplicationId.Value)
            {
                if (Guid.TryParse(applicationId, out var guid) == false)
                {
                    throw new Exception("ApplicationId header is missing/invalid");
                }

                var preferences = ApiAddin.LoadAddinPreferences();
                if (preferences.Applications.ContainsKey(guid) == false)
                {
                    throw new Exception("Application is not registered");
                }
            }

            // The same last path segment is what gets passed to TokenKeeper as the token.
            if (Branding.Addin.ApiRequireLoginBoolean.Value)
            {
                if (applicationId.IsNullOrEmpty() || Shared.TokenKeeper.Check(applicationId) == false)
                {
                    throw new Exception("Token is invalid");
                }
            }

            // Reached only if every enabled check passed. A throw above leaves the client
            // unregistered with the host.
            _addinHost.HandleNewClient(preparedWsRequest.ContextId);

            return Task.CompletedTask;
        }

        public Task HandleMessage(PreparedWsRequest preparedWsRequest)
        {
            // we dont expect messages, we are one way api
            return Task.CompletedTask;
        }

        public event EventHandler<PreparedWsResponse>? Send;
        private static readonly EventType[] IgnoreList = new[] { EventType.AudioVideoCommunicationsChanged };
    }
}
