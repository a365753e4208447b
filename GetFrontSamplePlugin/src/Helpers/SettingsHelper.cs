/*
 * Holds the plugin's settings as static properties with built-in defaults, and lets an optional
 * settings.json next to the assembly override them. CheckAndOverrideSettings changes only the
 * values the file supplies in a usable form; all others keep their current values.
 * DependencyInjectionHelper.Initialize reads UpdaterType when it builds the container, so the
 * override has to run before it. The IsNeed flags other than IsNeedForceUpdate are runtime state
 * changed by code rather than by the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Get.Front.SamplePlugin.Dtos;
using Data.Enums;
using Newtonsoft.Json;

namespace Get.Front.SamplePlugin.Helpers;

public static class SettingsHelper
{
    public const int LicenseId = 0;
    private const string SettingsFileName = "settings.json";

    public static string MainPluginName { get; private set; } = "SamplePlugin";
    public static string LocalPath { get; private set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    public static Version MainPluginVersion { get; private set; } = Assembly.GetExecutingAssembly().GetName().Version;
    public static string PluginPathUrl { get; private set; } = "https://repo.example/Plugins/iiko/SamplePlugin";
    /// <summary>
    /// Built from the default PluginPathUrl during static initialization, so a PluginPathUrl from
    /// the file does not move it; RulesUrl has to be overridden on its own.
    /// </summary>
    public static string RulesUrl { get; private set; } = PluginPathUrl + "/rules.json";
    public static string UpdaterPathUrl { get; private set; } = "https://repo.example/Plugins/Updater";
    public static string PartnersUrl { get; private set; } = "https://partners.iiko.ru/service.html";
    /// <summary>
    /// Built from the default LocalPath, so a LocalPath override from the file does not change it;
    /// UpdaterFullName overrides it separately.
    /// </summary>
    public static string UpdaterFileFullName { get; private set; } = LocalPath + "/Updater.exe";
    public static TimeSpan UpdatePeriodTime { get; private set; } = TimeSpan.FromHours(1);
    public static UpdaterType UpdaterType { get; private set; } = UpdaterType.Repository;
    public static string CheckLicenseUrl { get; private set; }
    public static bool AllowPreview { get; private set; }

    public static bool IsNeedReboot { get; private set; }
    public static bool IsNeedUpdateMainPlugin { get; set; }
    public static bool IsNeedUpdateInstance { get; set; }
    public static bool IsNeedForceUpdate { get; private set; }

    public static bool UpdateWhenCafeSassionClosed { get; private set; }
    public static DateTime? UpdateInTime { get; private set; }
    
    public static Dictionary<string, object> AdditionalInfo { get; private set; }

    public static void CheckAndOverrideSettings()
    {
        // The file is looked up under the default LocalPath, before any LocalPath override in it
        // applies.
        var path = LocalPath + $"/{SettingsFileName}";
        if (!File.Exists(path)) return;

        var text = File.ReadAllText(path);
        // A file holding just "null" deserializes to null and changes nothing, while malformed
        // JSON makes Json.NET throw out of this method.
        var settings = JsonConvert.DeserializeObject<Settings>(text);
        if (settings == null) return;

        // This Enum.TryParse overload is case-sensitive, so "server" leaves the type unchanged
        // while "Server" selects it; numeric strings parse too, even ones outside the defined
        // values.
        if (!string.IsNullOrWhiteSpace(settings.UpdaterType) && Enum.TryParse(settings.UpdaterType, out UpdaterType updType))
        {
            UpdaterType = updType;
        }

        if (!string.IsNullOrWhiteSpace(settings.MainPluginName))
        {
            MainPluginName = settings.MainPluginName;
        }

        if (!string.IsNullOrWhiteSpace(settings.LocalPath))
        {
            LocalPath = settings.LocalPath;
        }

        if (!string.IsNullOrWhiteSpace(settings.RulesUrl))
        {
            RulesUrl = settings.RulesUrl;
        }

        if (!string.IsNullOrWhiteSpace(settings.PluginPathUrl))
        {
            PluginPathUrl = settings.PluginPathUrl;
        }

        if (!string.IsNullOrWhiteSpace(settings.UpdaterFullName))
        {
            UpdaterFileFullName = settings.UpdaterFullName;
        }

        if (!string.IsNullOrWhiteSpace(settings.UpdaterPathUrl))
        {
            UpdaterPathUrl = settings.UpdaterPathUrl;
        }

        if (!string.IsNullOrWhiteSpace(settings.UpdatePeriodTime))
        {
            // An unparsable value keeps the current period; a bare number is read as days, so "2"
            // gives two days and "01:30:00" gives 90 minutes.
            UpdatePeriodTime = TimeSpan.TryParse(settings.UpdatePeriodTime, out var t) ? t : UpdatePeriodTime;
        }

        // Only a value present in the file changes these three flags; an absent one keeps the
        // current value, false at start.
        if (settings.AllowPreview.HasValue)
        {
            AllowPreview = settings.AllowPreview.Value;
        }

        if (settings.IsNeedForceUpdate.HasValue)
        {
            IsNeedForceUpdate = settings.IsNeedForceUpdate.Value;
        }

        if (settings.UpdateWhenCafeSassionClosed.HasValue)
        {
            UpdateWhenCafeSassionClosed = settings.UpdateWhenCafeSassionClosed.Value;
        }

        if (!string.IsNullOrWhiteSpace(settings.UpdateInTime))
        {
            // Parsed with the current culture; unparsable text keeps the existing value, which
            // starts as null.
            UpdateInTime = DateTime.TryParse(settings.UpdateInTime, out var t) ? t : UpdateInTime;
        }

        if (!string.IsNullOrWhiteSpace(settings.CheckLicenseUrl))
        {
            CheckLicenseUrl = settings.CheckLicenseUrl;
        }

        // An absent or empty AdditionalInfo resets the property to null.
        if (settings.AdditionalInfo.Any())
        {
            AdditionalInfo = settings.AdditionalInfo;
        }
        else
        {
            AdditionalInfo = null;
        }

        if (!string.IsNullOrWhiteSpace(settings.PartnersUrl))
        {
            PartnersUrl = settings.PartnersUrl;
        }
    }

    public static void ChangeIsNeedRebootProp()
    {
        // Flips the flag rather than setting it, so two calls return it to its previous value.
        IsNeedReboot = !IsNeedReboot;
    }
}
