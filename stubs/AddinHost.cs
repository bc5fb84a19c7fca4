// Stand-in for the UC client that hosts the add-in (the host program, not to be had): keeps what it is told in memory,
// answers from it and raises every change and action as an Event. It licenses no feature unless a test grants one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UC.AddinHost.Models;
using UC.Common;
using UC.Common.Addin;
using UC.Common.Contacts;
using UC.Common.CrmAddin;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Domain;
using UC.Domain.Models;

namespace UC.AddinHost.Models
{
    public class EventModel
    {
        public EventModel(EventType eventType, object data = null)
        {
            EventType = eventType;
            Data = data;
        }

        public EventType EventType { get; }
        public object Data { get; }
    }

    public class RegisterApiAddressEventModel : EventModel
    {
        public RegisterApiAddressEventModel(string apiAddress) : base(EventType.RegisterApiAddress) => ApiAddress = apiAddress;

        public string ApiAddress { get; }
    }
}

namespace UC.AddinHost
{
    public class AddinHostEventEventArgs : EventArgs
    {
        public AddinHostEventEventArgs(EventModel @event, string recipientId)
        {
            Event = @event;
            RecipientId = recipientId;
        }

        public EventModel Event { get; }
        public string RecipientId { get; }
    }

    public record UserProfile(string UserId);

    public class AddinHostConfiguration
    {
        public HashSet<string> HiddenCrmActions { get; } = new HashSet<string>();
    }

    public interface IAddinHost
    {
        event EventHandler<AddinHostEventEventArgs> Event;
        bool CheckFeature(ControlledFeature feature);
        void HandleNewClient(string contextId);
        void AddDevice(DeviceBase device);
        void RemoveDevice(DeviceBase device);
        Task<Call> MakeCall(string destination);
        Task<Call> Pickup(string destination);
        Task DoCallAction(CallAction action, string callId, string parameter = null, string deviceId = null);
        HookState HookState { get; set; }
        Task Unload();
        Task ShowView(string window, string title);
        IEnumerable<CrmAddinModel> CrmAddins { get; }
        Task<IEnumerable<CrmRecordTypeModel>> GetRecordTypesForAddin(CrmAddinModel addin);
        Task<CrmRecordModel> CreateNewRecord(string recordTypeId);
        Task<CrmRecordModel> SaveRecord(string recordId, IEnumerable<KeyValuePair<FieldWellKnownName, object>> fields);
        Task<IEnumerable<CrmAddinSearchResultModel>> SearchCrm(SearchParametersModel parameters, string addinId);
        Task<IEnumerable<CrmRecordModel>> SearchPeers(SearchParametersModel parameters);
        Task<object> DoCrmAction(string actionId, ICallSourceModel callSource);
        AddinHostConfiguration Configuration { get; }
        ContactModel OwnerContactExt { get; }
        UserProfile UserProfile { get; }
        Task<string> GetVersion();
    }

    public class StandInHost : IAddinHost
    {
        private readonly HashSet<ControlledFeature> _licensed = new HashSet<ControlledFeature>();
        private AddinBase _addin;
        private HookState _hookState;
        private int _lastId;

        public event EventHandler<AddinHostEventEventArgs> Event;

        public ConcurrentDictionary<string, Call> Calls { get; } = new ConcurrentDictionary<string, Call>();
        public List<DeviceBase> Devices { get; } = new List<DeviceBase>();
        public List<string> Clients { get; } = new List<string>();
        public List<(string Window, string Title)> ShownViews { get; } = new List<(string, string)>();
        public List<CrmAddinModel> CrmAddinList { get; } = new List<CrmAddinModel>();
        public List<CrmRecordTypeModel> RecordTypes { get; } = new List<CrmRecordTypeModel>();
        public List<CrmAddinActionModel> RecordActions { get; } = new List<CrmAddinActionModel>();
        public List<CrmRecordModel> Records { get; } = new List<CrmRecordModel>();
        public AddinHostConfiguration Configuration { get; } = new AddinHostConfiguration();
        public ContactModel OwnerContactExt { get; } = new ContactModel("owner") { DisplayName = Environment.UserName, DisplayTel = "100" };
        public UserProfile UserProfile { get; } = new UserProfile(Environment.UserName);
        public IEnumerable<CrmAddinModel> CrmAddins => CrmAddinList;

        public void GrantFeature(ControlledFeature feature) => _licensed.Add(feature);

        public bool CheckFeature(ControlledFeature feature) => _licensed.Contains(feature);

        public void Raise(EventModel model, string recipientId = null) => Event?.Invoke(this, new AddinHostEventEventArgs(model, recipientId));

        public Task Load(AddinBase addin, string cfg)
        {
            _addin = addin;
            return addin.Load(cfg);
        }

        public async Task Unload()
        {
            await _addin.Unload();
            Raise(new EventModel(EventType.AddinUnloaded, _addin.Name));
        }

        public void HandleNewClient(string contextId) => Clients.Add(contextId);

        public void AddDevice(DeviceBase device)
        {
            Devices.Add(device);
            if (device.GetFeature(FeatureType.Telephony) is TelephonyFeature telephony)
            {
                telephony.CallHub.CallChanged += OnDeviceCallChanged;
            }
        }

        public void RemoveDevice(DeviceBase device)
        {
            if (Devices.Remove(device) && device.GetFeature(FeatureType.Telephony) is TelephonyFeature telephony)
            {
                telephony.CallHub.CallChanged -= OnDeviceCallChanged;
            }
        }

        private void OnDeviceCallChanged(object sender, Call call) => Raise(new EventModel(EventType.CallChanged, call));

        public Task<Call> MakeCall(string destination) => StartCall(destination, CallState.Dialing);

        public Task<Call> Pickup(string destination) => StartCall(destination, CallState.Connected);

        private Task<Call> StartCall(string destination, CallState state)
        {
            var call = new Call(NextId()) { State = state, Caller = new ContactInfo(OwnerContactExt.DisplayTel, OwnerContactExt.DisplayName), Called = new ContactInfo(destination, null) };
            Calls[call.HostId] = call;
            Raise(new EventModel(EventType.CallChanged, call));
            return Task.FromResult(call);
        }

        public Task DoCallAction(CallAction action, string callId, string parameter = null, string deviceId = null)
        {
            var call = Calls.GetValueOrDefault(callId ?? string.Empty) ?? throw new InvalidOperationException("Unknown call: " + callId);
            call.State = action switch
            {
                CallAction.Answer or CallAction.Unhold => CallState.Connected,
                CallAction.Hold or CallAction.TransferConsult or CallAction.ConferenceStart => CallState.OnHold,
                CallAction.Drop or CallAction.Deflect or CallAction.TransferBlind or CallAction.TransferVM or CallAction.TransferComplete => CallState.Disconnected,
                _ => call.State
            };
            Raise(new EventModel(EventType.CallActionDone, new { action, parameter, deviceId, call }));
            return Task.CompletedTask;
        }

        public HookState HookState
        {
            get => _hookState;
            set
            {
                _hookState = value;
                Raise(new EventModel(EventType.HookStateChanged, value));
            }
        }

        public Task ShowView(string window, string title)
        {
            ShownViews.Add((window, title));
            Raise(new EventModel(EventType.ViewShown, new { window, title }));
            return Task.CompletedTask;
        }

        public Task<string> GetVersion() => Task.FromResult(GetType().Assembly.GetName().Version!.ToString());

        public Task<IEnumerable<CrmRecordTypeModel>> GetRecordTypesForAddin(CrmAddinModel addin) =>
            Task.FromResult(RecordTypes.Where(t => t.AddinId == addin.Id));

        public Task<CrmRecordModel> CreateNewRecord(string recordTypeId)
        {
            var type = RecordTypes.FirstOrDefault(t => t.Id == recordTypeId) ?? throw new InvalidOperationException("Unknown record type: " + recordTypeId);
            var record = new CrmRecordModel { Id = NextId(), RecordTypeId = type.Id, AddinId = type.AddinId };
            record.Actions = RecordActions.Select(a => new CrmAddinActionModel { Id = record.Id + "." + a.Id, Name = a.Name, IsActivity = a.IsActivity, ImageSet = a.ImageSet }).ToArray();
            Records.Add(record);
            Raise(new EventModel(EventType.CrmRecordChanged, record));
            return Task.FromResult(record);
        }

        public Task<CrmRecordModel> SaveRecord(string recordId, IEnumerable<KeyValuePair<FieldWellKnownName, object>> fields)
        {
            var record = Records.FirstOrDefault(r => r.Id == recordId) ?? throw new InvalidOperationException("Unknown record: " + recordId);
            foreach (var field in fields)
            {
                record.Fields[field.Key] = field.Value;
            }

            Raise(new EventModel(EventType.CrmRecordChanged, record));
            return Task.FromResult(record);
        }

        public Task<IEnumerable<CrmAddinSearchResultModel>> SearchCrm(SearchParametersModel parameters, string addinId) =>
            Task.FromResult(CrmAddinList.Where(a => addinId == null || a.Id == addinId)
                .Select(a => new CrmAddinSearchResultModel(a, Find(parameters, Records.Where(r => r.AddinId == a.Id)), null))
                .ToArray().AsEnumerable());

        public Task<IEnumerable<CrmRecordModel>> SearchPeers(SearchParametersModel parameters) => Task.FromResult(Find(parameters, Records));

        private static IEnumerable<CrmRecordModel> Find(SearchParametersModel parameters, IEnumerable<CrmRecordModel> records) =>
            records.Where(r => string.IsNullOrEmpty(parameters.Query) ||
                               r.Fields.Values.Any(v => v?.ToString()?.Contains(parameters.Query, StringComparison.OrdinalIgnoreCase) == true))
                .Skip(parameters.Offset).Take(parameters.Count).ToArray();

        public Task<object> DoCrmAction(string actionId, ICallSourceModel callSource)
        {
            var record = Records.FirstOrDefault(r => r.Actions.Any(a => a.Id == actionId)) ?? throw new InvalidOperationException("Unknown action: " + actionId);
            object done = new { action = record.Actions.First(a => a.Id == actionId).Name, recordId = record.Id, call = callSource };
            Raise(new EventModel(EventType.CrmActionDone, done));
            return Task.FromResult(done);
        }

        private string NextId() => Interlocked.Increment(ref _lastId).ToString();
    }
}
