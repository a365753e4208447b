/*
 * Reads and writes a single Version as a JSON string. On reading, short forms are padded to four
 * parts before parsing, and any text that cannot be parsed becomes null.
 */
using System;
using Data.Helpers;
using Newtonsoft.Json;

namespace Data.Converters
{
    public class VersionConverter : JsonConverter<Version>
    {
        public override Version ReadJson(JsonReader reader, Type objectType, Version existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            string raw = VersionHelper.EnsureFullVersionFormat(reader.Value?.ToString());
            if (Version.TryParse(raw, out var version))
            {
                return version;
            }
            // Unparseable input, such as "abc" or a version with five parts, yields null instead
            // of throwing.
            return null;
        }

        public override void WriteJson(JsonWriter writer, Version value, JsonSerializer serializer)
        {
            // A null Version is written as a JSON null.
            writer.WriteValue(value?.ToString());
        }
    }
}
