/*
 * A settable call record exposed through ICallSourceModel; until its properties are assigned, a
 * new instance reports a completed, disconnected call with no contacts or extra data.
 */
using System;
using UC.Common;
using UC.Domain;
using UC.Domain.Models;

namespace Addin.Api
{
    internal class CallSource : ICallSourceModel
    {
        public ContactModel? CallerContact { get; set; }
        public ContactModel? CalledContact { get; set; }
        public CallDirection Direction { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime StartTimeUtc { get; set; }

        public CallState CallState { get; set; } = CallState.Disconnected;
        /// <summary>
        /// Holds null until a caller assigns it.
        /// </summary>
        public string Id { get; set; } = null!;
        public bool Completed { get; set; } = true;
        public string? ExtraData { get; set; }
    }
}
