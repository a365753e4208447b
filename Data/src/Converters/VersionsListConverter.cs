/*
 * Reads a list of versions from either a JSON array of strings or a single string, padding each
 * entry to four parts and dropping any that fail to parse. Writing always emits an array of
 * strings.
 */
using System;
using System.Collections.Generic;
using Data.Helpers;
using Newtonsoft.Json;

namespace Data.Converters
{
    public class VersionsListConverter : JsonConverter<List<Version>>
    {
        public override List<Version> ReadJson(JsonReader reader, Type objectType, List<Version> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The result is never null: a JSON null or any other token type returns an empty list.
            var result = new List<Version>();

            if (reader.TokenType == JsonToken.StartArray)
            {
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                        break;

                    if (Version.TryParse(VersionHelper.EnsureFullVersionFormat(reader.Value?.ToString()),
                        out var version))
                    {
                        result.Add(version);
                    }
                }
            }
            else if (reader.TokenType == JsonToken.String)
            {
                if (Version.TryParse(VersionHelper.EnsureFullVersionFormat(reader.Value?.ToString()),
                    out var version))
                {
                    result.Add(version);
                }
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, List<Version> value, JsonSerializer serializer)
        {
            // Null elements in the list are written as JSON nulls.
            writer.WriteStartArray();
            foreach (var version in value)
                writer.WriteValue(version?.ToString());
            writer.WriteEndArray();
        }
    }
}
