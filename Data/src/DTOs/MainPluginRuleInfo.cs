/*
 * Describes a main-plugin update rule whose minRefVersion and maxRefVersion keys are read into the
 * two bounds below and parsed by VersionConverter.
 */
using System;
using Data.Converters;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class MainPluginRuleInfo : PluginRuleInfo
    {
        [JsonProperty("minRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MinInstancePluginVersion { get; set; }
        [JsonProperty("maxRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MaxInstancePluginVersion { get; set; }
    }
}
