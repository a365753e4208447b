/*
 * Converts a payload to another type by serializing it to JSON with default settings and
 * deserializing the text as T, so properties are matched by their JSON names and Version fields go
 * through their VersionConverter attributes.
 */
using Data.Abstractions;
using Newtonsoft.Json;

namespace Data.Extentions
{
    public static class JsonExtensions
    {
        public static T Deserialize<T>(this IConsoleAppMessageData data)
        {
            var json = JsonConvert.SerializeObject(data);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
