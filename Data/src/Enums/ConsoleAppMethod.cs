/*
 * Names the console-app operation, written to JSON by name, such as "CheckUpdates".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Data.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConsoleAppMethod
    { 
        None,
        CheckUpdates,
        UpdateMainPlugin,
    }
}
