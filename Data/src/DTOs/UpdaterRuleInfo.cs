/*
 * Describes an updater rule whose minRefVersion and maxRefVersion keys are read into the two
 * bounds below and parsed by VersionConverter.
 */
using System;
using Data.Converters;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class UpdaterRuleInfo : RuleInfo
    {
        [JsonProperty("minRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MinMainPluginVersion { get; set; }
        [JsonProperty("maxRefVersion")]
        [JsonConverter(typeof(VersionConverter))]
        public Version MaxMainPluginVersion { get; set; }
    }
}
