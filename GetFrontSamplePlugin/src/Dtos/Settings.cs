/*
 * Holds the plug-in's settings as read from settings.json: text for the URLs, paths, names and the
 * period and time values, and nullable flags so that a flag left out stays apart from one set to
 * false.
 */
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Dtos;

/// <summary>
/// The contents of settings.json; every field may be left out.
/// </summary>
public class Settings
{
    public string UpdaterType { get; set; }
    public string MainPluginName { get; set; }
    public string LocalPath { get; set; }
    public string RulesUrl { get; set; }
    public string PluginPathUrl { get; set; }
    public string UpdaterFullName { get; set; }
    public string UpdaterPathUrl { get; set; }
    public string UpdatePeriodTime { get; set; }
    public bool? AllowPreview { get; set; }
    public bool? IsNeedForceUpdate { get; set; }
    public bool? UpdateWhenCafeSassionClosed { get; set; }
    public string UpdateInTime { get; set; }
    public string CheckLicenseUrl { get; set; }
    public string PartnersUrl { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so settings without this entry still give a usable one.
    /// </summary>
    public Dictionary<string, object> AdditionalInfo { get; set; } = new Dictionary<string, object>();
}
