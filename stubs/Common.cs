// Stand-in for the UC client's UC.Common framework (not to be had): small working replacements written from their callers in src/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UC.Common
{
    public enum ControlledFeature { Api, SupportsHttpGateway }

    public enum EventType { AudioVideoCommunicationsChanged, RegisterApiAddress, CallChanged, CallActionDone, HookStateChanged, ViewShown, AddinUnloaded, CrmRecordChanged, CrmActionDone }

    public enum CallState { Ringing, Dialing, Connected, OnHold, Disconnected }

    public enum CallDirection { Incoming, Outgoing }

    public enum CallAction
    {
        Answer, Drop, Hold, Unhold, Deflect, TransferBlind, TransferVM, TransferConsult,
        TransferCancel, TransferComplete, ConferenceStart, Conference, SendDTMF, RecordingResume, RecordingSuspend
    }

    public enum HookState { OnHook, OffHook }

    public static class UcEnvironment
    {
        public static string PartnerApiAddress { get; set; }
        public static bool IsPartnerMode { get; set; }
    }
}

namespace UC.Common.Addin
{
    public abstract class AddinBase
    {
        protected AddinBase(string name, string description) => Name = name;

        public string Name { get; }

        public abstract Task Load(string cfg);
        public abstract Task Unload();
    }
}

namespace UC.Common.Analytics
{
    public class Analyst
    {
        public static Analyst Current { get; } = new Analyst();

        public ConcurrentQueue<string> TrackedEvents { get; } = new ConcurrentQueue<string>();

        public void TrackEvent(string name) => TrackedEvents.Enqueue(name);
    }
}

namespace UC.Common.Branding
{
    public class BrandingValue<T>
    {
        public BrandingValue(T value) => Value = value;

        public T Value { get; set; }
    }

    public static class Branding
    {
        public static class Addin
        {
            public static BrandingValue<string[]> ApiWhitelist { get; } = new BrandingValue<string[]>(Array.Empty<string>());
            public static BrandingValue<string[]> ApiExcludeCrmAddins { get; } = new BrandingValue<string[]>(Array.Empty<string>());
            public static BrandingValue<bool> ApiRequireApplicationId { get; } = new BrandingValue<bool>(false);
            public static BrandingValue<bool> ApiRequireLoginBoolean { get; } = new BrandingValue<bool>(false);
        }
    }
}

namespace UC.Common.Preferences
{
    public readonly record struct PreferencesKey(string Name)
    {
        public static explicit operator PreferencesKey(string name) => new PreferencesKey(name);
    }

    public class StringSetEventArgs : EventArgs
    {
        public StringSetEventArgs(string key) => Key = key;

        public string Key { get; }
    }

    public class Preferences
    {
        public static Preferences Default { get; } = new Preferences();

        private readonly ConcurrentDictionary<string, string> _strings = new ConcurrentDictionary<string, string>();

        public event EventHandler<StringSetEventArgs> StringSet;

        public string GetString(PreferencesKey key) => _strings.TryGetValue(key.Name, out var value) ? value : null;

        public void SetString(PreferencesKey key, string value)
        {
            _strings[key.Name] = value;
            StringSet?.Invoke(this, new StringSetEventArgs(key.Name));
        }
    }
}

namespace UC.Common.Platform
{
    public enum DialogStyle { YesNo }

    public enum DialogResult { Yes, No }

    public class Platform
    {
        public static Platform Current { get; } = new Platform();

        public Task<DialogResult> ShowQuestionDialog(string title, string text, DialogStyle style)
        {
            Console.WriteLine($"{title}: {text} [y/N]");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return Task.FromResult(answer is "y" or "yes" ? DialogResult.Yes : DialogResult.No);
        }
    }
}

namespace UC.Common.Exceptions
{
    public class HttpResponseException : Exception
    {
        public HttpResponseException(HttpStatusCode statusCode, string message) : base(message) => StatusCode = statusCode;

        public HttpStatusCode StatusCode { get; }
    }

    public class TerminateKeepAliveException : Exception
    {
        public TerminateKeepAliveException(string message) : base(message)
        {
        }
    }
}

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static string SerializeToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        public static string SerializeToJson(this object value, JsonSerializerSettings settings) => JsonConvert.SerializeObject(value, settings);

        public static T DeserializeFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static bool TryDeserializeJson<T>(this string json, out T value)
        {
            value = default;
            try
            {
                value = json == null ? default : JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
            }

            return value != null;
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static void Raise(this EventHandler handler, object sender) => handler?.Invoke(sender, EventArgs.Empty);

        public static T ThrowIfNull<T>(this T value, Func<Exception> exception) where T : class => value ?? throw exception();

        public static T ThrowIfNull<T>(this T value, string name) where T : class => value ?? throw new ArgumentNullException(name);

        public static T ToEnum<T>(this string value) where T : struct, Enum => Enum.Parse<T>(value, true);

        public static bool TryToEnum<T>(this string value, out T result) where T : struct, Enum =>
            Enum.TryParse(value, true, out result) && Enum.IsDefined(result);

        public static T To<T>(this string value) => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

        public static TResult If<T, TResult>(this T value, Func<T, bool> condition, Func<T, TResult> then, Func<T, TResult> otherwise) =>
            condition(value) ? then(value) : otherwise(value);

        public static HashSet<T> ToSet<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer) => new HashSet<T>(items, comparer);

        public static string StripSuffix(this string value, string suffix, StringComparison comparison) =>
            value.EndsWith(suffix, comparison) ? value.Substring(0, value.Length - suffix.Length) : value;
    }
}

namespace UC.Common.Misc
{
    public class ConditionalIgnoreContractResolver : DefaultContractResolver
    {
        private readonly Func<MemberInfo, bool> _ignore;

        public ConditionalIgnoreContractResolver(Func<MemberInfo, bool> ignore) => _ignore = ignore;

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Ignored |= _ignore(member);
            return property;
        }
    }
}

namespace UC.Common.Utils
{
    public static class DateTimeUtils
    {
        public static long DateTimeToUnixTimestampSeconds(DateTime value) => new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeSeconds();
    }
}

namespace UC.Common.Graphics.Primitives
{
    public readonly record struct UcSizeF(float Width, float Height);
}

namespace UC.Common.CrmAddin
{
    public enum FieldWellKnownName { FirstName, LastName, Company, Email, PhoneBusiness, PhoneMobile }
}

namespace UC.Common.Contacts
{
    public record ContactInfo(string Tel, string Name);
}
