/*
 * Lists the license types, written and read by name, where Forbidden has the value -1 and None the
 * value 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Data.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LicenseType
    {
        Forbidden = -1,
        None = 0,
        All = 1,
        OnlyAutoRepo = 2,
        OnlyServer = 3
    }
}
