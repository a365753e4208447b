/*
 * Holds a start and an end version, each padded and parsed, with null for text that cannot be
 * parsed.
 */
using System;
using Newtonsoft.Json;
using Data.Converters;

namespace Data.DTOs
{
    public class SdkVersionInfo
    {
        [JsonProperty("start")]
        [JsonConverter(typeof(VersionConverter))]
        public Version Start { get; set; }
        [JsonProperty("end")]
        [JsonConverter(typeof(VersionConverter))]
        public Version End { get; set; }
    }
}
