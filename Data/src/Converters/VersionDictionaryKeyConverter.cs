/*
 * Maps a JSON object whose property names are version strings onto a dictionary keyed by Version.
 * Each name is padded to four parts and then parsed, and its value is deserialized as T with the
 * calling serializer. Writing emits each key with Version.ToString.
 */
using System;
using System.Collections.Generic;
using Data.Helpers;
using Newtonsoft.Json;

namespace Data.Converters
{
    public class VersionDictionaryKeyConverter<T> : JsonConverter<Dictionary<Version, T>>
    {
        public override Dictionary<Version, T> ReadJson(
            JsonReader reader,
            Type objectType,
            Dictionary<Version, T> existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            // A fresh dictionary is always returned, so a JSON null or any other non-object token
            // gives an empty dictionary, never null.
            var dictionary = new Dictionary<Version, T>();

            // The reader starts on the object's opening brace, and each Read after that moves to
            // the next property name, or to the closing brace that ends the loop.
            if (reader.TokenType == JsonToken.StartObject)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndObject)
                        break;

                    if (Version.TryParse(VersionHelper.EnsureFullVersionFormat(reader.Value?.ToString()), out var key))
                    {
                        // This steps from the property name onto its value token, which
                        // Deserialize needs as its starting point.
                        reader.Read();
                        var value = serializer.Deserialize<T>(reader);
                        // The indexer is used rather than Add, so when two names parse to the same
                        // Version the later entry overwrites the earlier one instead of throwing.
                        dictionary[key] = value;
                    }
                }
            }

            return dictionary;
        }

        public override void WriteJson(JsonWriter writer, Dictionary<Version, T> value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var kvp in value)
            {
                writer.WritePropertyName(kvp.Key.ToString());
                serializer.Serialize(writer, kvp.Value);
            }
            writer.WriteEndObject();
        }
    }
}
