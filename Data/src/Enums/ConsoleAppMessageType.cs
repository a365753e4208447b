/*
 * Marks a message as a request or a response, written to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Data.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConsoleAppMessageType
    {
        Request = 1,
        Response = 2
    }
}
