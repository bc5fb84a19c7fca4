/*
 * Holds process-wide values that the static constructor builds once: one TokenKeeper, so every use
 * of Shared.TokenKeeper issues and checks tokens against the same store, and one set of JSON
 * serializer settings.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UC.Common.Misc;
using UC.Domain.Misc;

namespace Addin.Api
{
    internal static class Shared
    {
        static Shared()
        {
            TokenKeeper = new TokenKeeper();

            // Output is indented, and members whose value is null are left out.
            SerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new ConditionalIgnoreContractResolver(
                                        info =>
                                        {
                                            // Returns true for a member carrying JsonIgnore or
                                            // JsonApiIgnore, and false otherwise.
                                            var attributes = info.GetCustomAttributes().ToArray();
                                            if (attributes.OfType<JsonIgnoreAttribute>().Any())
                                            {
                                                return true;
                                            }

                                            if (attributes.OfType<JsonApiIgnoreAttribute>().Any())
                                            {
                                                return true;
                                            }

                                            return false;
                                        })

            };

            // Enums are written as their names rather than their numeric values.
            SerializerSettings.Converters.Add(new StringEnumConverter());
        }

        internal static TokenKeeper TokenKeeper { get; }

        internal static JsonSerializerSettings SerializerSettings { get; }
    }
}
