/*
 * Provides a virtual device whose only feature is telephony, with each supported call operation
 * forwarded to the add-in host. Outgoing actions go from the feature to the host's MakeCall or
 * DoCallAction, which identify calls by their HostId. Incoming state arrives through UpdateCall
 * and RemoveCall, which feed the feature's CallHub. Loading and unloading do no work, and
 * keep-alive is refused.
 */
using System;
using System.Threading.Tasks;
using UC.AddinHost;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;


namespace Addin.Api
{
    internal class ApiDevice : DeviceBase
    {
        /// <summary>
        /// The feature is created before AddinHost is set; this works because the feature reads
        /// Device.AddinHost only when an operation runs.
        /// </summary>
        public ApiDevice(IAddinHost addinHost) : base(DeviceType.Virtual)
        {
            _telephonyFeature = new ApiTelephonyFeature(this);

            AddinHost = addinHost;
        }

        /// <summary>
        /// Any feature type other than telephony yields null.
        /// </summary>
        public override IFeature GetFeature(FeatureType type)
        {
            return (type == FeatureType.Telephony) ? _telephonyFeature : null;
        }

        /// <summary>
        /// Throws TerminateKeepAliveException instead of returning a task, with a message that
        /// keep-alive isn't needed for this device.
        /// </summary>
        protected override Task KeepAliveProc(KeepAliveState arg) =>
            throw new TerminateKeepAliveException("Keep-alive is not required for this type of device");

        protected override Task<object> InnerLoad(DeviceLoadInfo cfg) => Task.FromResult<object>(null);

        protected override Task InnerUnload(bool reset) => Task.CompletedTask;

        /// <summary>
        /// Removes from the CallHub the call that the host identifies by this id.
        /// </summary>
        public void RemoveCall(string id)
        {
            _telephonyFeature.CallHub.RemoveCallByHostId(id);
        }


        public override bool IsVirtual => true;


        private readonly ApiTelephonyFeature _telephonyFeature;

        public IAddinHost AddinHost { get; }


        /// <summary>
        /// Builds a CallUpdateInfo from the host's call id and state, turns each number-and-name
        /// pair into a contact, and hands the result to the CallHub.
        /// </summary>
        public void UpdateCall(string callId, CallState state, string callerTel, string callerName, string calledTel,
            string calledName) =>
            _telephonyFeature.CallHub.UpdateCall(new CallUpdateInfo(callId, state)
                {
                    Caller = CreateContact(new ContactInfo(callerTel, callerName)),
                    Called = CreateContact(new ContactInfo(calledTel, calledName))
                }
            );


        private class ApiTelephonyFeature : TelephonyFeature<ApiDevice>
        {
            public ApiTelephonyFeature(ApiDevice device) : base(device)
            {
            }


            /// <summary>
            /// Asks the host to dial the prepared dial string and returns null rather than a Call.
            /// No Call object is built here; UpdateCall is the path by which host-reported calls
            /// enter the CallHub.
            /// </summary>
            protected override async Task<Call> InnerMakeCallAsync(PreparedNumber destination,
                DialingEndpoint dialingEndpoint, string origin = null)
            {
                await Device.AddinHost.MakeCall(destination.DialString);
                return null;
            }

            /// <summary>
            /// Feature-code calls and pickup are rejected with NotSupportedException.
            /// </summary>
            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
                throw new NotSupportedException();

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
                throw new NotSupportedException();

            /// <summary>
            /// Single-call actions pass the call's HostId so the host can find its own call.
            /// </summary>
            protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint) =>
                Device.AddinHost.DoCallAction(CallAction.Answer, call.HostId);

            public override Task Hangup(Call call) =>
                Device.AddinHost.DoCallAction(CallAction.Drop, call.HostId);

            public override Task Hold(Call call) =>
                Device.AddinHost.DoCallAction(CallAction.Hold, call.HostId);

            protected override Task InnerUnhold(Call call) =>
                Device.AddinHost.DoCallAction(CallAction.Unhold, call.HostId);

            public override Task Deflect(Call call, PreparedNumber destination) =>
                Device.AddinHost.DoCallAction(CallAction.Deflect, call.HostId, destination.DialString);

            public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
                Device.AddinHost.DoCallAction(CallAction.TransferBlind, call.HostId, destination.DialString);

            /// <summary>
            /// Consult transfer and conference start send the destination's dial string and, like
            /// InnerMakeCallAsync, return null instead of the new call.
            /// </summary>
            public override async Task<Call> TransferConsult(Call call, PreparedNumber destination,
                DialingEndpoint dialingEndpoint)
            {
                await Device.AddinHost.DoCallAction(CallAction.TransferConsult, call.HostId, destination.DialString);
                return null;
            }

            public override async Task<Call> ConferenceStart(Call call, PreparedNumber destination,
                DialingEndpoint dialingEndpoint)
            {
                await Device.AddinHost.DoCallAction(CallAction.ConferenceStart, call.HostId, destination.DialString);
                return null;
            }

            /// <summary>
            /// Actions on two calls send the held call's HostId first, then a null destination,
            /// then the other call's HostId as the last argument.
            /// </summary>
            public override Task TransferCancel(Call heldcall, Call call) =>
                Device.AddinHost.DoCallAction(CallAction.TransferCancel, heldcall.HostId, null, call.HostId);

            public override Task TransferComplete(Call heldcall, Call call) =>
                Device.AddinHost.DoCallAction(CallAction.TransferComplete, heldcall.HostId, null, call.HostId);

            public override Task Conference(Call heldcall, Call call) =>
                Device.AddinHost.DoCallAction(CallAction.Conference, heldcall.HostId, null, call.HostId);
        }
    }
}
