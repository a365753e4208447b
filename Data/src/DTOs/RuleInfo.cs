/*
 * Holds the rule fields shared by every plugin kind: a deprecation flag, a target version, the
 * versions that must update, and a preview flag.
 */
using System;
using System.Collections.Generic;
using Data.Converters;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class RuleInfo
    {
        [JsonProperty("depricated")]
        public bool Depricated { get; set; }
        [JsonProperty("updateTo")]
        [JsonConverter(typeof(VersionConverter))]
        public Version UpdateTo { get; set; }
        /// <summary>
        /// VersionsListConverter accepts either an array or a single string, and it drops entries
        /// that fail to parse.
        /// </summary>
        [JsonProperty("forcedFor")]
        [JsonConverter(typeof(VersionsListConverter))]
        public List<Version> ForcedFor { get; set; }
        [JsonProperty("isPreview")]
        public bool IsPreview { get; set; }
    }
}
