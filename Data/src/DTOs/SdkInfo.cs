/*
 * Holds the SDK revision number and its download URL.
 */
using Newtonsoft.Json;
using Data.Converters;

namespace Data.DTOs
{
    public class SdkInfo
    {
        [JsonProperty("revision")]
        public long Revision { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
