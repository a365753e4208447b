/*
 * Carries the data of an update-check request: the culture, the local path, the current versions
 * of the main, updater and instance plugins and of the host, the SDK version, the preview flag,
 * the source URLs and the plugin name.
 */
using System;
using Data.Abstractions;
using Data.Converters;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

namespace Data.DTOs
{
    public class ConsoleAppDataCheckUpdateRequest : IConsoleAppMessageData
    {
        public CultureInfo Culture { get; set; }
        public string LocalPath { get; set; }
        [JsonConverter(typeof(VersionConverter))]
        public Version MainPluginVersion { get; set;  }
        [JsonConverter(typeof(VersionConverter))]
        public Version UpdaterPluginVersion { get; set; }
        [JsonConverter(typeof(VersionConverter))]
        public Version InstancePluginVersion { get; set; }
        public string CurrentSdkVersion { get; set; }
        public bool AllowPreview { get; set; }
        public string UpdaterPathUrl { get; set; }
        [JsonConverter(typeof(VersionConverter))]
        public Version IikoFrontVersion { get; set; }
        public string PluginPathUrl { get; set; }
        public string PluginName { get; set; }
        /// <summary>
        /// The supported SDK versions are kept as plain strings and are not parsed into Version.
        /// </summary>
        public List<string> SupportedSdkVersions { get; set; }   
    }
}
