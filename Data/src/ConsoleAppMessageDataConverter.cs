/*
 * Converts console-app message payloads to and from JSON, using a "type" field that holds the
 * concrete class name as the discriminator. ReadJson loads the whole object, reads that field and
 * binds the object to one of four known DTO classes. WriteJson does the reverse: it writes "type"
 * first and then every public property of the runtime object. Version values are written as plain
 * strings, and the VersionConverter attributes on the DTOs parse them back when reading. The
 * converter is attached through an attribute on ConsoleAppMessageInfo.Data.
 */
using System;
using Data.Abstractions;
using Data.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ConsoleAppMessageDataConverter : JsonConverter<IConsoleAppMessageData>
{
    public override IConsoleAppMessageData ReadJson(JsonReader reader, Type objectType, IConsoleAppMessageData existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        // A JSON null becomes a null payload; reading never gets as far as the discriminator
        // check.
        if (reader.TokenType == JsonToken.Null)
            return null;

        var jObject = JObject.Load(reader);
        // A missing "type" field gives null here, which falls through to the throwing arm, so the
        // message reads "Unknown type: " with nothing after it.
        var typeValue = jObject["type"]?.ToString();

        return typeValue switch
        {
            nameof(ConsoleAppDataCheckUpdateRequest) => jObject.ToObject<ConsoleAppDataCheckUpdateRequest>(serializer),
            nameof(ConsoleAppDataCheckUpdateResponse) => jObject.ToObject<ConsoleAppDataCheckUpdateResponse>(serializer),
            nameof(ConsoleAppDataUpdateMainRequest) => jObject.ToObject<ConsoleAppDataUpdateMainRequest>(serializer),
            nameof(ConsoleAppDataSuccesResponse) => jObject.ToObject<ConsoleAppDataSuccesResponse>(serializer),
            _ => throw new NotSupportedException($"Unknown type: {typeValue}")
        };
    }

    public override void WriteJson(JsonWriter writer, IConsoleAppMessageData value, JsonSerializer serializer)
    {
        // The runtime type's short name is written, for example
        // "ConsoleAppDataCheckUpdateResponse" for the subclass even when the variable is typed as
        // its base, so ReadJson picks the same class again.
        var jObject = new JObject
        {
            ["type"] = value.GetType().Name
        };

        foreach (var prop in value.GetType().GetProperties())
        {
            var isVersionProperty = prop.PropertyType.FullName.Equals(typeof(Version).FullName);

            var propValue = prop.GetValue(value);
            if (isVersionProperty && propValue is not null)
            {
                jObject[prop.Name] = (propValue as Version).ToString();
            }
            else if (propValue is not null)
            {
                // All other non-null values go through the same serializer, so their own
                // attributes, such as StringEnumConverter on enums, still apply.
                jObject[prop.Name] = JToken.FromObject(propValue, serializer);
            }
            else
            {
                // Null properties are written as explicit JSON nulls rather than being left out.
                jObject[prop.Name] = null;
            }
        }

        jObject.WriteTo(writer);
    }
}
