// Stand-in for the UC client's device framework (UC.Common.Device, not to be had): a device with a telephony feature and its call hub.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device.Features;
using UC.Common.Exceptions;

namespace UC.Common.Core
{
    public class KeepAliveState
    {
    }
}

namespace UC.Common.Device
{
    public enum DeviceType { Virtual }

    public enum FeatureType { Telephony }

    public interface IFeature
    {
    }

    public class DeviceLoadInfo
    {
        public string Id { get; set; }
        public string DeviceName { get; set; }
    }

    public abstract class DeviceBase
    {
        protected DeviceBase(DeviceType type)
        {
        }

        public string Id { get; private set; }
        public virtual bool IsVirtual => false;

        public virtual IFeature GetFeature(FeatureType type) => null;

        public async Task Load(DeviceLoadInfo info)
        {
            Id = info.Id;
            await InnerLoad(info);
            try
            {
                await KeepAliveProc(new KeepAliveState());
            }
            catch (TerminateKeepAliveException)
            {
            }
        }

        public Task Unload(bool reset) => InnerUnload(reset);

        public ContactInfo CreateContact(ContactInfo info) => info;

        protected abstract Task KeepAliveProc(KeepAliveState state);
        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);
        protected abstract Task InnerUnload(bool reset);
    }
}

namespace UC.Common.Device.Features
{
    public record PreparedNumber(string DialString);

    public class DialingEndpoint
    {
    }

    public class Call
    {
        public Call(string hostId) => HostId = hostId;

        public string HostId { get; }
        public CallState State { get; set; }
        public ContactInfo Caller { get; set; }
        public ContactInfo Called { get; set; }
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string hostId, CallState state)
        {
            HostId = hostId;
            State = state;
        }

        public string HostId { get; }
        public CallState State { get; }
        public ContactInfo Caller { get; set; }
        public ContactInfo Called { get; set; }
    }

    public class CallHub
    {
        private readonly ConcurrentDictionary<string, Call> _calls = new ConcurrentDictionary<string, Call>();

        public event EventHandler<Call> CallChanged;

        public IReadOnlyList<Call> Calls => _calls.Values.ToList();

        public void UpdateCall(CallUpdateInfo info)
        {
            var call = _calls.GetOrAdd(info.HostId, id => new Call(id));
            call.State = info.State;
            call.Caller = info.Caller ?? call.Caller;
            call.Called = info.Called ?? call.Called;
            CallChanged?.Invoke(this, call);
        }

        public void RemoveCallByHostId(string hostId)
        {
            if (_calls.TryRemove(hostId, out var call))
            {
                call.State = CallState.Disconnected;
                CallChanged?.Invoke(this, call);
            }
        }
    }

    public abstract class TelephonyFeature : IFeature
    {
        public CallHub CallHub { get; } = new CallHub();

        public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint) => InnerMakeCallAsync(destination, dialingEndpoint);

        public Task Answer(Call call, DialingEndpoint dialingEndpoint) => InnerAnswer(call, dialingEndpoint);

        public Task Unhold(Call call) => InnerUnhold(call);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);
        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);
        protected abstract Task InnerUnhold(Call call);
        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task Hangup(Call call);
        public abstract Task Hold(Call call);
        public abstract Task Deflect(Call call, PreparedNumber destination);
        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> TransferConsult(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> ConferenceStart(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task TransferCancel(Call heldcall, Call call);
        public abstract Task TransferComplete(Call heldcall, Call call);
        public abstract Task Conference(Call heldcall, Call call);
    }

    public abstract class TelephonyFeature<T> : TelephonyFeature where T : DeviceBase
    {
        protected TelephonyFeature(T device) => Device = device;

        public T Device { get; }
    }
}
