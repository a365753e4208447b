/*
 * Holds the update-rules document: rule tables for the main plugin, the updater and the instance
 * plugin, keyed by version, along with SDK info and the license service URL.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Data.Converters;

namespace Data.DTOs
{
    public class UpdateRulesInfo
    {
        [JsonProperty("main")]
        [JsonConverter(typeof(VersionDictionaryKeyConverter<MainPluginRuleInfo>))]
        public Dictionary<Version, MainPluginRuleInfo> Main { get; set; }
        [JsonProperty("updater")]
        [JsonConverter(typeof(VersionDictionaryKeyConverter<UpdaterRuleInfo>))]
        public Dictionary<Version, UpdaterRuleInfo> Updater { get; set; }
        [JsonProperty("instance")]
        [JsonConverter(typeof(VersionDictionaryKeyConverter<InstancePluginRuleInfo>))]
        public Dictionary<Version, InstancePluginRuleInfo> Instance { get; set; }
        [JsonProperty("sdkInfo")]
        public SdkInfo SdkInfo { get; set; }
        [JsonProperty("licenseServiceUrl")]
        public string LicenseServiceUrl { get; set; }
    }
}
