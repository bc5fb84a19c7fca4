/*
 * Exposes the application's call control over HTTP and WebSocket as an add-in, backed by a virtual
 * telephony device. Load first tears down anything left from an earlier load through DropHost. If
 * the JSON configuration is enabled, it then loads and registers the device, registers the v1
 * controller and the events WebSocket route under HttpPath, and starts listening for host events
 * and preference changes. Host events that announce an API address can add more controllers, which
 * are tracked so DropHost can unregister them along with the fixed ones. Allowed applications are
 * persisted as JSON under PreferencesKey by the static load and save helpers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.AddinHost.Models;
using UC.Common;
using UC.Common.Addin;
using UC.Common.Analytics;
using UC.Common.Extensibility.WebServer;
using UC.Common.Extensions;
using UC.Common.Preferences;

namespace Addin.Api
{
    public abstract class ApiAddin : AddinBase
    {
        /// <summary>
        /// Preferences store key for the serialized Preferences; DefaultOnStringSet compares
        /// incoming keys against this same value to detect changes.
        /// </summary>
        public const string PreferencesKey = "Addins.ApiAddin";
        public const string AddinDescription = "API";

        [Serializable]
        public class Preferences
        {
            /// <summary>
            /// Allowed applications keyed by their Guid, so there is at most one entry per
            /// application id.
            /// </summary>
            public Dictionary<Guid, AllowedApplication> Applications { get; } =
                new Dictionary<Guid, AllowedApplication>();

            [Serializable]
            public class AllowedApplication
            {
                public bool Enabled { get; set; }
                public Guid Id { get; set; }
                public string Name { get; set; }
            }
        }

        /// <summary>
        /// Raised from DefaultOnStringSet when the string under PreferencesKey is set, and only
        /// while that handler is attached between Load and Unload.
        /// </summary>
        public event EventHandler AddinPreferencesChanged;

        /// <summary>
        /// Reads the stored JSON and falls back to a new, empty Preferences when deserialization
        /// fails, so callers never get null.
        /// </summary>
        public static Preferences LoadAddinPreferences() =>
            UC.Common.Preferences.Preferences.Default.GetString((UC.Common.Preferences.PreferencesKey)PreferencesKey).TryDeserializeJson(out Preferences p)
                ? p
                : new Preferences();

        /// <summary>
        /// Writes compact JSON under PreferencesKey, which is the value LoadAddinPreferences reads
        /// back.
        /// </summary>
        public static void SaveAddinPreferences(Preferences p) =>
            UC.Common.Preferences.Preferences.Default.SetString((UC.Common.Preferences.PreferencesKey)PreferencesKey,
                p.SerializeToJson(Formatting.None));

        private readonly UC.AddinHost.IAddinHost _addinHost;

        private readonly IWebServerExtensibility _webServer;

        private const string HttpPrefix = "api";
        private const string WsSuffix = "/v1/events/*";
        /// <summary>
        /// Base path for the fixed controller and the WebSocket route, set once in the constructor.
        /// </summary>
        private readonly string HttpPath;


        /// <summary>
        /// Controllers added at runtime from host events, kept here so DropHost can unregister
        /// them.
        /// </summary>
        private readonly HashSet<ApiV1Controller> _dynamicControllers = new HashSet<ApiV1Controller>();

        private readonly ApiV1Controller _apiV1;
        private readonly ApiV1WebSocket _wsV1;
        internal ApiDevice Device { get; }

        public ApiAddin(UC.AddinHost.IAddinHost addinHost, IWebServerExtensibility webServer) : base(
            nameof(ApiAddin),
            AddinDescription
        )
        {
            _addinHost = addinHost;
            _webServer = webServer;

            // A configured partner address replaces the default prefix; with none set, HttpPath is
            // "api".
            HttpPath = UcEnvironment.PartnerApiAddress ?? HttpPrefix;

            _apiV1 = new ApiV1Controller(HttpPath, this, addinHost);
            _wsV1 = new ApiV1WebSocket(addinHost);
            Device = new ApiDevice(addinHost);
        }

        public override async Task Load(string cfg)
        {
            // Clears any previous registration first so that a repeated Load doesn't attach the
            // host event handler or register controllers twice. A disabled configuration therefore
            // leaves everything torn down.
            await DropHost();

            if (!cfg.DeserializeFromJson<Configuration>().Enabled)
                return;

            await Device.Load(new UC.Common.Device.DeviceLoadInfo
            {
                Id = nameof(ApiDevice),
                DeviceName = "Virtual Api Device"
            });


            _addinHost.Event += OnAddinHostEvent;

            _addinHost.AddDevice(Device);

            Analyst.Current.TrackEvent($"{nameof(Addin)}.{nameof(Api)}");


            _webServer.RegisterController(_apiV1);
            _webServer.RegisterWebsocketRoute(WsRoute, _wsV1);

            UC.Common.Preferences.Preferences.Default.StringSet += DefaultOnStringSet;
        }

        private string WsRoute => "/" + HttpPath + WsSuffix;

        private void OnAddinHostEvent(object sender, UC.AddinHost.AddinHostEventEventArgs e)
        {
            // Only address-registration events matter. They add a controller at the announced
            // address unless a partner address is configured or partner mode is on, in which case
            // only the fixed controller serves requests.
            if (e.Event is RegisterApiAddressEventModel r)
            {
                // check config
                if (!UcEnvironment.PartnerApiAddress.IsNullOrEmpty())
                    return;

                if (UcEnvironment.IsPartnerMode)
                    return;

                // Each such event adds a new controller, and the set records it for DropHost.
                var c = new ApiV1Controller(r.ApiAddress, this, _addinHost);
                _webServer.RegisterController(c);
                _dynamicControllers.Add(c);
            }
        }

        private void DefaultOnStringSet(object sender, StringSetEventArgs e)
        {
            if (e.Key == PreferencesKey)
                AddinPreferencesChanged.Raise(this);
        }

        [Serializable]
        public class Configuration
        {
            public string[] Urls { get; set; }
            public bool Enabled { get; set; }
        }

        public override Task Unload()
        {
            // Once unloaded, preference changes no longer raise AddinPreferencesChanged.
            UC.Common.Preferences.Preferences.Default.StringSet -= DefaultOnStringSet;

            return DropHost();
        }

        /// <summary>
        /// Reverses Load: it detaches the host event handler, unloads and removes the device, then
        /// unregisters the fixed controller, every tracked dynamic controller and the WebSocket
        /// route. It also runs at the start of every Load, when nothing may be registered yet.
        /// </summary>
        private async Task DropHost()
        {
            _addinHost.Event -= OnAddinHostEvent;

            await Device.Unload(false);

            _addinHost.RemoveDevice(Device);

            _webServer.UnregisterController(_apiV1);

            foreach (var c in _dynamicControllers)
                _webServer.UnregisterController(c);

            _webServer.UnregisterWebsocketRoute(WsRoute);
        }
    }
}
