/*
 * Adds an SDK version string to the shared rule fields.
 */
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class PluginRuleInfo : RuleInfo
    {
        [JsonProperty("sdkVersion")]
        public string SdkVersion { get; set; }
    }
}
