/*
 * Exposes the add-in host's call control, CRM search and record functions as an HTTP API under a
 * base route. OnBeforeRequest runs the gating checks: a license or whitelist check, then, if
 * branding demands it, a registered-and-enabled ApplicationId header, then a valid Token header.
 * The Unload path bypasses all of these checks, and Register and Login bypass the checks that
 * would otherwise block them. A client therefore calls Register, then Login, then sends the
 * ApplicationId and Token headers on later requests. Most handlers read a form-encoded body,
 * reject missing mandatory fields with MandatoryParameterMissingException, delegate to _addinHost
 * or _addin.Device, and answer with JSON serialized with Shared.SerializerSettings or an empty
 * 204. CRM add-ins whose type name is on the branding exclude list are hidden from listings and
 * searches.
 */
namespace Addin.Api
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Linq;
	using System.Threading.Tasks;
	using Exceptions;
	using Newtonsoft.Json;
	using UC.Common;
	using UC.Common.Analytics;
	using UC.Common.Attributes;
	using UC.Common.Branding;
	using UC.Common.CrmAddin;
	using UC.Common.Exceptions;
	using UC.Common.Extensibility.WebServer;
	using UC.Common.Extensions;
	using UC.Common.Graphics.Primitives;
	using UC.Common.Platform;
	using UC.Common.Utils;
	using UC.Domain.Blobs;
	using UC.Domain.Models;
	using UC.Domain.Utils;

	public class ApiV1Controller : WebApiController
	{
		#region Constructors

		/// <summary>
		/// baseRoute is handed to the base controller and read back as BaseRoute in OnBeforeRequest
		/// to build the exempt paths, e.g. BaseRoute "api" gives "/api/Unload", "/api/Register" and
		/// "/api/Login".
		/// </summary>
		public ApiV1Controller(string baseRoute, ApiAddin addin, UC.AddinHost.IAddinHost addinHost) : base(baseRoute)
		{
			_addin = addin;
			_addinHost = addinHost;
		}

		#endregion


		#region Methods

		/// <summary>
		/// Rejects a request by throwing HttpResponseException with 403 or 401. When no check
		/// rejects it, it returns a null response.
		/// </summary>
		protected override Task<PreparedHttpResponse> OnBeforeRequest(PreparedHttpRequest request)
		{
			// we can be called to unload ourselves, hence the whitelist check:
			string appid = request.Headers.GetValueOrDefault("ApplicationId");
			// Whitelisted application ids skip only the license check below; they still go through
			// registration and token checks when those are enabled.
			bool isWhiteListed = Branding.Addin.ApiWhitelist.Value.Contains(appid, StringComparer.OrdinalIgnoreCase);
			// The Unload path is exempt from all three checks, so the add-in can be unloaded even
			// when it is unlicensed, unregistered or logged out.
			bool unloading = request.Path.Equals("/" + BaseRoute + "/Unload", StringComparison.OrdinalIgnoreCase);


			// Forbids the request only if all three conditions fail: the feature is unlicensed,
			// the app is not whitelisted, and the path is not Unload.
			if (!_addinHost.CheckFeature(ControlledFeature.SupportsHttpGateway) && !isWhiteListed && !unloading)
			{
				throw new HttpResponseException(System.Net.HttpStatusCode.Forbidden, "Not licensed");
			}

			if (Branding.Addin.ApiRequireApplicationId.Value && !unloading)
			{
				if (request.Path.Equals("/" + BaseRoute + "/Register", StringComparison.OrdinalIgnoreCase))
				{
					// Register must pass without a registered id, or no app could ever register.
					// Because this returns early, Register also skips the token check below.
					return Task.FromResult((PreparedHttpResponse) null);
				}

				// Register stores ids as Guids, so a header that does not parse can never match a
				// stored application.
				if (!Guid.TryParse(appid, out var idOfApp))
				{
					throw new HttpResponseException(System.Net.HttpStatusCode.Unauthorized, "ApplicationId header is missing/invalid");
				}

				// Preferences are reloaded for every gated request, so a Register or a disabled
				// flag takes effect on the next call.
				var pref = ApiAddin.LoadAddinPreferences().Applications.GetValueOrDefault(idOfApp);

				if (pref == null)
				{
					throw new HttpResponseException(System.Net.HttpStatusCode.Unauthorized, "Call Register first!");
				}

				if (!pref.Enabled)
				{
					throw new HttpResponseException(System.Net.HttpStatusCode.Unauthorized, "The app is disabled!");
				}
			}

			if (Branding.Addin.ApiRequireLoginBoolean.Value && !unloading)
			{
				if (request.Path.Equals("/" + BaseRoute + "/Login", StringComparison.OrdinalIgnoreCase))
				{
					// Login is exempt only from the token check; when an application id is
					// required, it must already have passed the registration check above.
					return Task.FromResult((PreparedHttpResponse) null);
				}

				// A missing Token header becomes a 401 instead of a null reaching
				// TokenKeeper.Check.
				string token = request.Headers.GetValueOrDefault("Token").ThrowIfNull(() => new HttpResponseException(System.Net.HttpStatusCode.Unauthorized, "Token header is missing"));

				if (!Shared.TokenKeeper.Check(token))
				{
					throw new HttpResponseException(System.Net.HttpStatusCode.Unauthorized, "Token is invalid");
				}
			}

			return Task.FromResult((PreparedHttpResponse) null);
		}

		[WebApiRoute("Register$", "POST")]
		public async Task<PreparedHttpResponse> Register(PreparedHttpRequest rq)
		{
			NameValueCollection data = rq.GetBodyAsFormData();

			// Guid.Parse throws FormatException on an id that is present but not a Guid, which is
			// different from the missing-parameter error.
			var id = Guid.Parse(data["id"].ThrowIfNull(() => new MandatoryParameterMissingException("id")));
			var name = data["name"].ThrowIfNull(() => new MandatoryParameterMissingException("name"));

			var pref = ApiAddin.LoadAddinPreferences();

			// A known id returns 204 without prompting, even if that application is disabled; its
			// Enabled flag is left unchanged.
			if (pref.Applications.ContainsKey(id))
			{
				// we want to notify the dev on his FIRST start, not the 2nd time he runs the same app again
				return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
			}

			// Waits on a modal Yes/No question to the local user. Only a No answer refuses the
			// app; any other result goes on to register it.
			if (await Platform.Current.ShowQuestionDialog("Api", $"Do you want to authorize the app: {name}?", DialogStyle.YesNo) == DialogResult.No)
			{
				throw new HttpResponseException(System.Net.HttpStatusCode.Forbidden, "The user has declined!");
			}


			pref.Applications[id] = new ApiAddin.Preferences.AllowedApplication
			{
				Enabled = true,
				Id = id,
				Name = name
			};

			// The preferences are saved so the app stays registered for the registration check in
			// OnBeforeRequest.
			ApiAddin.SaveAddinPreferences(pref);

			return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
		}

		[WebApiRoute("Login$", "POST")]
		public async Task<PreparedHttpResponse> Login(PreparedHttpRequest rq)
		{
			string user = rq.GetBodyAsFormData()["User"].ThrowIfNull(() => new MandatoryParameterMissingException("User"));

			// Only the user id of the host's current profile can obtain a token; any other value
			// gets 400.
			if (!_addinHost.UserProfile.UserId.Equals(user))
			{
				throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest, "Invalid user");
			}

			// The issued pair holds the token string as Key and its expiry as Value; the expiry is
			// sent as Unix seconds.
			var token = Shared.TokenKeeper.Issue();

			return PreparedHttpResponse.Json(new
			{
				token = token.Key,
				expires = DateTimeUtils.DateTimeToUnixTimestampSeconds(token.Value),
				onBaseUri = rq.Uri.ToString().StripSuffix("Login", StringComparison.OrdinalIgnoreCase)
			}, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("RefreshToken", "POST")]
		public async Task<PreparedHttpResponse> RefreshToken(PreparedHttpRequest rq)
		{
			// The indexer yields null when the header is absent. When logins are required,
			// OnBeforeRequest has already validated this same token before this point.
			string oldToken = rq.Headers["Token"];

			// TryRefresh returns null for a token it cannot refresh, which is reported as 400.
			var refreshed = Shared.TokenKeeper.TryRefresh(oldToken);

			if (refreshed == null)
			{
				throw new HttpResponseException(System.Net.HttpStatusCode.BadRequest, "Invalid token");
			}

			return PreparedHttpResponse.Json(new
			{
				token = refreshed.Value.Key,
				expires = DateTimeUtils.DateTimeToUnixTimestampSeconds(refreshed.Value.Value)
			}, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("Call\\/[a-zA-Z0-9.-]+$", "POST", "DELETE")]
		public Task<PreparedHttpResponse> UpdateOrDeleteCall(PreparedHttpRequest rq)
		{
			// The call id is whatever follows the last slash of the path.
			string id = rq.Path.Split('/').Last(); // Call/0005AC0CA@192.168.1.254

			if (rq.Method == "DELETE")
			{
				// DELETE needs no body; POST updates the call and must carry state.
				_addin.Device.RemoveCall(id);
			}
			else
			{
				var data = rq.GetBodyAsFormData();

				var state = data["state"].ThrowIfNull(() => new MandatoryParameterMissingException("state")).ToEnum<CallState>(); // for performance, check for null first, then Enum.Parse;
				// The party fields are optional and reach UpdateCall as null when absent.
				string callerTel = data["callerTel"];
				string callerName = data["callerName"];
				string calledTel = data["calledTel"];
				string calledName = data["calledName"];

				_addin.Device.UpdateCall(id, state, callerTel, callerName, calledTel, calledName);
			}

			return Task.FromResult(PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent));
		}

		[WebApiRoute("Unload", "POST")]
		public async Task<PreparedHttpResponse> Unload(PreparedHttpRequest rq)
		{
			// This route is exempt from every check in OnBeforeRequest.
			await _addinHost.Unload();

			return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
		}

		[WebApiRoute("ShowWindow", "POST")]
		public async Task<PreparedHttpResponse> Show(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			var window = data["window"].ThrowIfNull(() => new MandatoryParameterMissingException("window"));
			// title is optional and may be passed to ShowView as null.
			var title = data["title"];

			await _addinHost.ShowView(window, title);

			return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
		}

		[WebApiRoute("RecordTypes", "GET")]
		public async Task<PreparedHttpResponse> ListRecordTypes(PreparedHttpRequest rq)
		{
			// Record types are requested from every non-excluded CRM add-in at once. Task.WhenAll
			// keeps add-in order, and SelectMany flattens the per-add-in arrays into one array.
			var result = (await Task.WhenAll(CrmAddinsWithoutProtected.Select(s => _addinHost.GetRecordTypesForAddin(s))))
				.SelectMany(s => s)
				.ToArray();

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("CreateNewRecord$", "POST")]
		public async Task<PreparedHttpResponse> CreateNewRecord(PreparedHttpRequest rq)
		{
			string recordTypeId = rq.GetBodyAsFormData()["recordTypeId"].ThrowIfNull(() => new MandatoryParameterMissingException("recordTypeId"));

			var result = await _addinHost.CreateNewRecord(recordTypeId);

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("SaveRecord$", "POST")]
		public async Task<PreparedHttpResponse> SaveRecord(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			string recordId = data["recordId"].ThrowIfNull(() => new MandatoryParameterMissingException("recordId"));

			var fields = new List<KeyValuePair<FieldWellKnownName, object>>();

			// Every key except recordId, compared case-insensitively, is treated as a field name.
			foreach (string key in data.AllKeys.Where(w => !w.Equals("recordId", StringComparison.OrdinalIgnoreCase)))
			{
				// A key that is not a FieldWellKnownName fails the whole request; nothing is
				// saved.
				if (!key.TryToEnum(out FieldWellKnownName name))
				{
					throw new InvalidOperationException(key + " is not a FieldWellKnownName");
				}

				// A repeated key yields one entry per value, e.g. two Email values give two Email
				// pairs. Values stay strings.
				foreach (string value in data.GetValues(key))
				{
					fields.Add(new KeyValuePair<FieldWellKnownName, object>(name, value));
				}
			}

			// A body containing only recordId is rejected before SaveRecord is called.
			if (!fields.Any())
			{
				throw new InvalidOperationException("No fields passed");
			}

			var result = await _addinHost.SaveRecord(recordId, fields);

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("AddressBooks", "GET")]
		public async Task<PreparedHttpResponse> ListCrmAddins(PreparedHttpRequest rq)
		{
			return PreparedHttpResponse.Json(CrmAddinsWithoutProtected.ToArray(), System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("DoAction", "POST")]
		public async Task<PreparedHttpResponse> DoAction(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			var actionId = data["actionId"].ThrowIfNull(() => new MandatoryParameterMissingException("actionId"));

			string callId = data["callId"];

			ICallSourceModel callSource = null;

			// A call is attached to the action only when callId is non-empty. In that case
			// direction, duration and start become mandatory.
			if (!callId.IsNullOrEmpty())
			{
				var direction = data["direction"].ThrowIfNull(() => new MandatoryParameterMissingException("direction")).ToEnum<CallDirection>();
				// duration is in whole seconds, e.g. "90" becomes a TimeSpan of 1 minute 30
				// seconds.
				int duration = data["duration"].ThrowIfNull(() => new MandatoryParameterMissingException("duration")).To<int>();
				// DateTime.Parse reads start with the current culture and throws FormatException
				// if it cannot parse it.
				var timestamp = DateTime.Parse(data["start"].ThrowIfNull(() => new MandatoryParameterMissingException("start")));
				string callerTel = data["callerTel"];
				string callerName = data["callerName"];
				string calledTel = data["calledTel"];
				string calledName = data["calledName"];
				string extra = data["extraData"];

				if (!extra.IsNullOrEmpty())
				{
					// Only the fact that extra data was sent is tracked, not its content.
					Analyst.Current.TrackEvent("Api.Activity.ExtraData");
				}

				callSource = new CallSource
				{
					Id = callId,
					ExtraData = extra,
					Direction = direction,
					Duration = TimeSpan.FromSeconds(duration),
					StartTimeUtc = timestamp,
					CalledContact = new ContactModel(calledTel) { DisplayName = calledName, DisplayTel = calledTel },
					CallerContact = new ContactModel(callerTel) { DisplayName = callerName, DisplayTel = callerTel }
				};
			}

			var result = await _addinHost.DoCrmAction(actionId, callSource);

			// A null action result is answered with 204 rather than a JSON null.
			if (result != null)
			{
				return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
			}
			else
			{
				return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
			}
		}

		[WebApiRoute("SearchPeers$", "POST")]
		public async Task<PreparedHttpResponse> SearchPeers(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			var query = data["query"];

			var what = data["what"];
			var where = data["where"];

			// A missing or empty count becomes Int32.MaxValue, so no limit is applied.
			var count = data["count"].If(string.IsNullOrEmpty, _ => Int32.MaxValue, Convert.ToInt32);
			// Convert.ToInt32 returns 0 for a missing offset, but an empty offset string throws
			// FormatException.
			var offset = Convert.ToInt32(data["offset"]);

			// bool.Parse accepts "true" or "false" in any case; any other non-empty value throws.
			var pictures = data["includePictures"].If(string.IsNullOrEmpty, _ => false, bool.Parse);

			var p = new SearchParametersModel(query, what, where) { Count = count, Offset = offset, WithPictures = pictures };

			var result = await _addinHost.SearchPeers(p);

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("Search$", "POST")]
		public async Task<PreparedHttpResponse> Search(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			string query = data["query"];
			string what = data["what"];
			string where = data["where"];

			int count = data["count"].If(string.IsNullOrEmpty, _ => Int32.MaxValue, Convert.ToInt32);
			int offset = Convert.ToInt32(data["offset"]);
			// addinId is optional and passed to SearchCrm as given, null included.
			string addinId = data["addinId"];
			bool pictures = data["includePictures"].If(string.IsNullOrEmpty, _ => false, bool.Parse);
			// includeActivities only affects which actions are configured below; it is not part of
			// the search parameters.
			bool activities = data["includeActivities"].If(string.IsNullOrEmpty, _ => false, bool.Parse);

			var searchParams = new SearchParametersModel(query, what, where) { Count = count, Offset = offset, WithPictures = pictures };

			var records = await _addinHost.SearchCrm(searchParams, addinId);

			var exclude = Branding.Addin
				.ApiExcludeCrmAddins
				.Value
				.ToSet(StringComparer.OrdinalIgnoreCase);

			var cfg = _addinHost.Configuration;

			var result = records
				.Where(w => !exclude.Any() || !exclude.Contains(w.Addin.Type.TypeFullName))
				.Select(s => new CrmAddinSearchResultModel(s.Addin, s.Records.Select(z => z.ChangeActions(f =>
				{
					var actions = new List<CrmAddinActionModel>();

					// ConfigureActions reports every candidate action with a visibility flag; only
					// visible ones are kept, in the order they are reported.
					CrmActionUtils.ConfigureActions(f, (actionModel, visible) =>
					{
						UcSizeF size = default;

						if (visible)
						{
							// The icon is set to the biggest image only when pictures were
							// requested; otherwise it is cleared to null. The size written through
							// ref is not used.
							actionModel.Icon = pictures ? actionModel.ImageSet?.GetBiggest(ref size) : null;
							actions.Add(actionModel);
						}
					}, cfg, activities ? CrmActionUtils.IncludeActivitesKind.Include : CrmActionUtils.IncludeActivitesKind.Exclude);

					return actions;
				})).ToArray(), s.Exception))
				.ToArray();

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("OwnerContact", "GET")]
		public Task<PreparedHttpResponse> GetOwnerContact(PreparedHttpRequest rq)
		{
			// Serializes OwnerContactExt as it is at the time of the request.
			return Task.FromResult(PreparedHttpResponse.Json(_addinHost.OwnerContactExt, System.Net.HttpStatusCode.OK, Shared.SerializerSettings));
		}

		[WebApiRoute("HookState$", "GET", "POST")]
		public Task<PreparedHttpResponse> UpdateHookState(PreparedHttpRequest rq)
		{
			if (rq.Method == "GET")
			{
				// GET reports the host's current hook state; POST replaces it with the mandatory
				// hookState value.
				return Task.FromResult(PreparedHttpResponse.Json(new { hookState = _addinHost.HookState }, System.Net.HttpStatusCode.OK, Shared.SerializerSettings));
			}
			else
			{
				var hookState = rq.GetBodyAsFormData()["hookState"].ThrowIfNull(() => new MandatoryParameterMissingException("hookState")).ToEnum<HookState>();

				_addinHost.HookState = hookState;
				return Task.FromResult(PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent));
			}
		}

		[WebApiRoute("MakeCall", "POST")]
		public async Task<PreparedHttpResponse> MakeCall(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			string destination = data["destination"];

			// Unlike most handlers, a missing destination is rejected by the ThrowIfNull overload
			// that takes a name, not by MandatoryParameterMissingException.
			destination.ThrowIfNull(nameof(destination));

			var result = await _addinHost.MakeCall(destination);

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("Ping", "POST")]
		public Task<PreparedHttpResponse> Ping(PreparedHttpRequest rq)
		{
			// Echoes the id field back, or null when the body has none.
			return Task.FromResult(PreparedHttpResponse.Json(new {id = rq.GetBodyAsFormData()["id"]}, System.Net.HttpStatusCode.OK, Shared.SerializerSettings));
		}

		[WebApiRoute("Version", "GET")]
		public async Task<PreparedHttpResponse> Version(PreparedHttpRequest rq)
		{
			var result = await _addinHost.GetVersion();

			return PreparedHttpResponse.Json(result, System.Net.HttpStatusCode.OK, Shared.SerializerSettings);
		}

		[WebApiRoute("Now", "GET")]
		public Task<PreparedHttpResponse> Now(PreparedHttpRequest rq)
		{
			// Uses the local clock and the serializer's default settings, not
			// Shared.SerializerSettings.
			return Task.FromResult(PreparedHttpResponse.Json(new { ts = DateTime.Now }, System.Net.HttpStatusCode.OK));
		}

		[WebApiRoute("Error", "GET")]
		public PreparedHttpResponse Error(PreparedHttpRequest rq)
		{
			// This route never returns; every request ends in a plain Exception carrying the local
			// time.
			throw new Exception($"This error was thrown at {DateTime.Now}.");
		}

		[WebApiRoute("Pickup", "POST")]
		public async Task<PreparedHttpResponse> Pickup(PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			string destination = data["destination"];

			destination.ThrowIfNull(nameof(destination));

			await _addinHost.Pickup(destination);

			return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
		}

		// These should be "action" calls, because we don't use the existing call instance/identity, so there is no point in using the verb HTTP Verb DELETE method here
		[WebApiRoute("Answer", "POST")]
		public Task<PreparedHttpResponse> Answer(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.Answer, rq);
		}

		[WebApiRoute("Hangup", "POST")]
		public Task<PreparedHttpResponse> Hangup(PreparedHttpRequest rq)
		{
			// Hangup maps to CallAction.Drop.
			return ExecuteCallAction(CallAction.Drop, rq);
		}

		[WebApiRoute("RecordResume", "POST")]
		public Task<PreparedHttpResponse> RecordResume(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.RecordingResume, rq);
		}

		[WebApiRoute("RecordSuspend", "POST")]
		public Task<PreparedHttpResponse> RecordSuspend(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.RecordingSuspend, rq);
		}

		[WebApiRoute("Hold", "POST")]
		public Task<PreparedHttpResponse> Hold(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.Hold, rq);
		}

		[WebApiRoute("Unhold", "POST")]
		public Task<PreparedHttpResponse> Unhold(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.Unhold, rq);
		}

		[WebApiRoute("Deflect", "POST")]
		public Task<PreparedHttpResponse> Deflect(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.Deflect, rq);
		}

		[WebApiRoute("TransferBlind", "POST")]
		public Task<PreparedHttpResponse> TransferBlind(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.TransferBlind, rq);
		}

		/// <summary>
		/// starts consult transfer
		/// </summary>
		[WebApiRoute("TransferConsult", "POST")]
		public Task<PreparedHttpResponse> TransferConsult(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.TransferConsult, rq);
		}

		[WebApiRoute("SendDtmf", "POST")]
		public Task<PreparedHttpResponse> SendDtmf(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.SendDTMF, rq);
		}

		/// <summary>
		/// cancels consult transfer
		/// </summary>
		[WebApiRoute("TransferCancel", "POST")]
		public Task<PreparedHttpResponse> TransferCancel(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.TransferCancel, rq);
		}

		[WebApiRoute("TransferComplete", "POST")]
		public Task<PreparedHttpResponse> TransferComplete(PreparedHttpRequest rq)
		{
			return ExecuteCallAction(CallAction.TransferComplete, rq);
		}

		[WebApiRoute("ConferenceComplete", "POST")]
		public Task<PreparedHttpResponse> ConferenceComplete(PreparedHttpRequest rq)
		{
			// ConferenceComplete maps to CallAction.Conference.
			return ExecuteCallAction(CallAction.Conference, rq);
		}

		/// <summary>
		/// Shared by every call-control route. callId is optional and may reach DoCallAction as
		/// null.
		/// </summary>
		private async Task<PreparedHttpResponse> ExecuteCallAction(CallAction action, PreparedHttpRequest rq)
		{
			var data = rq.GetBodyAsFormData();

			string callId = data["callId"];
			string actionParameter = null;

			// Only the transfer, deflect and DTMF actions take a parameter; for every other action
			// the parameter stays null.
			switch (action)
			{
				case CallAction.TransferBlind:
				case CallAction.TransferVM:
				case CallAction.TransferConsult:
				case CallAction.Deflect:
					actionParameter = data["destination"].ThrowIfNull(() => new MandatoryParameterMissingException("destination"));
					break;
				case CallAction.SendDTMF:
					actionParameter = data["dtmf"].ThrowIfNull(() => new MandatoryParameterMissingException("dtmf"));
					break;
			}

			// No device id is given, so the host picks the device itself.
			await _addinHost.DoCallAction(action, callId, actionParameter, deviceId: null);

			return PreparedHttpResponse.Empty(System.Net.HttpStatusCode.NoContent);
		}

		#endregion

		#region Others

		/// <summary>
		/// Computed anew on each access and filtered lazily, so branding changes apply to the next
		/// enumeration. Matching is by the add-in type's full name, ignoring case.
		/// </summary>
		private IEnumerable<CrmAddinModel> CrmAddinsWithoutProtected
		{
			get
			{
				var protd = Branding.Addin
					.ApiExcludeCrmAddins
					.Value
					.ToSet(StringComparer.OrdinalIgnoreCase);

				return _addinHost.CrmAddins.Where(w => !protd.Contains(w.Type.TypeFullName));
			}
		}

		#endregion


		#region Fields

		/// <summary>
		/// Used only to reach the device that UpdateOrDeleteCall updates or removes calls on.
		/// </summary>
		private readonly ApiAddin               _addin;
		/// <summary>
		/// Host facade that every other handler delegates to. It also supplies the license check,
		/// the current user and the CRM add-in list.
		/// </summary>
		private readonly UC.AddinHost.IAddinHost _addinHost;

		#endregion
	}
}
