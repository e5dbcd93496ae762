/*
 * Wraps Json.NET: DeserializeJsonAsync turns text into an object and reports success as a flag,
 * and Serialize writes indented JSON through a custom contract resolver.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace RallaVik.DMF.UpdateListView.Utilities
{
    internal static class Serializer
    {
        private sealed class ContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Serializes public instance fields and only those public properties that have a
            /// setter, so computed getters such as AppConfiguration.HasLinkedViewConfig are left
            /// out of the output.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();

                var properties = objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(propInfo => propInfo.CanWrite);

                list.AddRange(properties);

                return list;
            }
        }
        /// <summary>
        /// Success is false both when parsing throws, which is logged, and when the text
        /// deserializes to null, as the literal null does.
        /// </summary>
        internal static async Task<(bool Success, T Object)> DeserializeJsonAsync<T>(string jsonData) where T : class
        {
            try
            {
                var obj = JsonConvert.DeserializeObject<T>(jsonData);
                return (obj != null, obj);
            }
            catch (Exception ex)
            {
                await Logging.LogExceptionAsync(ex);
                return (false, default(T));
            }
        }
        internal static string Serialize(object obj)
        {
            // Members whose value is null are left out of the output.
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new ContractResolver()
            };

            return JsonConvert.SerializeObject(obj, Formatting.Indented, jsonSerializerSettings);
        }
    }
}
