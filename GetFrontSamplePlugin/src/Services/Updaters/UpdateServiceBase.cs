using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    /// <summary>
    /// What the two real update services share: rules.json, the licence check that gates them, the periodic
    /// check, the restart rules, the updater's own update and the hand-over of a main plug-in update.
    /// </summary>
    internal abstract class UpdateServiceBase : IUpdateService
    {
        private const string RulesFileName = "rules.json";

        protected readonly IPluginLogger _logger;
        protected readonly IConsoleAppHandler _consoleAppHandler;
        private UpdateRulesInfo _rules;
        private bool _isLicensed;
        private Timer _timer;

        protected UpdateServiceBase(IPluginLogger logger, IConsoleAppHandler consoleAppHandler)
        {
            _logger = logger;
            _consoleAppHandler = consoleAppHandler;
        }

        /// <summary>
        /// The licence type that, beside All, lets this service work.
        /// </summary>
        protected abstract LicenseType OwnLicenseType { get; }

        /// <summary>
        /// Looks for updates once the rules are loaded; sets the IsNeedUpdate flags of SettingsHelper.
        /// </summary>
        protected abstract Task CheckUpdates(IExternalServiceClient client);

        protected static Version UpdaterVersion => File.Exists(SettingsHelper.UpdaterFileFullName)
            && Version.TryParse(VersionHelper.EnsureFullVersionFormat(FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName).FileVersion), out var version)
                ? version
                : null;

        public async Task<bool> TryInit()
        {
            using (var client = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                if (!await TryLoadRules(client))
                    return false;
                _isLicensed = await CheckLicense(client);
            }

            if (!_isLicensed)
            {
                _logger.Warn($"{SettingsHelper.MainPluginName} is not licensed for {OwnLicenseType}");
                return false;
            }

            _timer = new Timer(OnTimer, null, SettingsHelper.UpdatePeriodTime, SettingsHelper.UpdatePeriodTime);
            return true;
        }

        public async Task CheckUpdates()
        {
            if (!_isLicensed)
            {
                _logger.Warn($"{SettingsHelper.MainPluginName} is not licensed: updates are not checked");
                return;
            }

            using (var client = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                await TryLoadRules(client);
                await CheckUpdates(client);
            }

            if (SettingsHelper.IsNeedUpdateInstance)
                RestartIfDue(GetNewInstance()?.Value, SamplePlugin.InstancePluginVersion);
            if (SettingsHelper.IsNeedUpdateMainPlugin)
                RestartIfDue(GetNewMainPlugin()?.Value, SettingsHelper.MainPluginVersion);
        }

        /// <summary>
        /// A module is supported when the rules hold its version for the terminal's SDK and the main plug-in's
        /// version lies in its range.
        /// </summary>
        public bool SupportCurrentSDK(Version instancePluginVersion)
        {
            InstancePluginRuleInfo rule = null;
            return _rules?.Instance?.TryGetValue(instancePluginVersion, out rule) == true
                && string.Equals(rule.SdkVersion, IikoHelper.CurrentSdkVersion, StringComparison.OrdinalIgnoreCase)
                && (rule.MinMainPluginVersion == null || SettingsHelper.MainPluginVersion >= rule.MinMainPluginVersion)
                && (rule.MaxMainPluginVersion == null || SettingsHelper.MainPluginVersion <= rule.MaxMainPluginVersion);
        }

        /// <summary>
        /// Hands a pending main plug-in update to the console updater, which applies it once the terminal exits.
        /// </summary>
        public void SartUpdateMainPlugin()
        {
            var response = _consoleAppHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(ConsoleAppMethod.UpdateMainPlugin,
                new ConsoleAppDataUpdateMainRequest
                {
                    Culture = IikoHelper.Culture,
                    FrontProcessId = IikoHelper.FrontProcessId,
                    LocalPath = SettingsHelper.LocalPath,
                    PluginName = SettingsHelper.MainPluginName
                });
            _logger.Info($"Main plugin update {(response?.Success == true ? "is started" : "is not started")}");
        }

        /// <summary>
        /// The newest module that may replace the loaded one: newer, not deprecated, a preview only with
        /// AllowPreview, and supported.
        /// </summary>
        protected KeyValuePair<Version, InstancePluginRuleInfo>? GetNewInstance()
        {
            var current = SamplePlugin.InstancePluginVersion;
            return _rules?.Instance?
                .Where(x => (current == null || x.Key > current) && !x.Value.Depricated
                    && (!x.Value.IsPreview || SettingsHelper.AllowPreview) && SupportCurrentSDK(x.Key))
                .OrderByDescending(x => x.Key)
                .Select(x => (KeyValuePair<Version, InstancePluginRuleInfo>?)x)
                .FirstOrDefault();
        }

        /// <summary>
        /// The version that a deprecated main plug-in moves to, with its rule when the rules hold one.
        /// </summary>
        protected KeyValuePair<Version, MainPluginRuleInfo>? GetNewMainPlugin()
        {
            MainPluginRuleInfo rule = null;
            if (_rules?.Main?.TryGetValue(SettingsHelper.MainPluginVersion, out rule) != true || !rule.Depricated || rule.UpdateTo == null)
                return null;
            _rules.Main.TryGetValue(rule.UpdateTo, out var newRule);
            return new KeyValuePair<Version, MainPluginRuleInfo>(rule.UpdateTo, newRule);
        }

        /// <summary>
        /// Replaces a deprecated updater with the version its rule names, from UpdaterPathUrl.
        /// </summary>
        protected async Task UpdateUpdater(IExternalServiceClient client)
        {
            var version = UpdaterVersion;
            UpdaterRuleInfo rule = null;
            if (version == null || _rules?.Updater?.TryGetValue(version, out rule) != true || !rule.Depricated || rule.UpdateTo == null)
                return;

            var zipFileName = $"Updater_{rule.UpdateTo.TransformVersion()}.zip";
            if (!await client.TryGetZipFile(SettingsHelper.UpdaterPathUrl, zipFileName, SettingsHelper.LocalPath))
                return;

            File.Delete(SettingsHelper.UpdaterFileFullName);
            ZipFileHalper.ExtractToDirectory(Path.Combine(SettingsHelper.LocalPath, zipFileName), Path.GetDirectoryName(SettingsHelper.UpdaterFileFullName));
            _logger.Info($"Updater {version} is replaced by {rule.UpdateTo}");
        }

        /// <summary>
        /// A pending update restarts the plug-in at once when it is forced; otherwise once the time of day has
        /// reached UpdateInTime and, where asked, the cafe session is closed; else the next check tries again.
        /// </summary>
        private void RestartIfDue(RuleInfo newRule, Version currentVersion)
        {
            var isForced = SettingsHelper.IsNeedForceUpdate || (currentVersion != null && newRule?.ForcedFor?.Contains(currentVersion) == true);
            var isDue = (SettingsHelper.UpdateInTime == null || DateTime.Now.TimeOfDay >= SettingsHelper.UpdateInTime.Value.TimeOfDay)
                && (!SettingsHelper.UpdateWhenCafeSassionClosed || PluginContext.Operations.GetCafeSession().IsClosed);
            if ((isForced || isDue) && !SettingsHelper.IsNeedReboot)
            {
                _logger.Warn("An update is pending: the plugin restarts");
                SettingsHelper.ChangeIsNeedRebootProp();
            }
        }

        private async Task<bool> TryLoadRules(IExternalServiceClient client)
        {
            var rules = await client.GetJson<UpdateRulesInfo>(SettingsHelper.RulesUrl, Path.Combine(SettingsHelper.LocalPath, RulesFileName));
            if (rules == null)
            {
                _logger.Warn($"Cannot load rules from '{SettingsHelper.RulesUrl}'");
                return false;
            }

            _rules = rules;
            return true;
        }

        private async Task<bool> CheckLicense(IExternalServiceClient client)
        {
            var request = new LicenseRequest()
                .AddRmsInfo(IikoHelper.CrmId, IikoHelper.IikoUid, IikoHelper.IikoVersion.ToString(), IikoHelper.CompanyName, IikoHelper.DealerName, IikoHelper.Hwid)
                .AddRestourantInfo(IikoHelper.RestaurantId, IikoHelper.RestaurantName, IikoHelper.DepartmentCode, IikoHelper.LegalName, IikoHelper.Currency)
                .AddGroupInfo(IikoHelper.GroupId, IikoHelper.GroupName, IikoHelper.GroupServiceMode)
                .AddTerminalInfo(IikoHelper.TerminalId, IikoHelper.TerminalName, IikoHelper.IsMainTerminal, IikoHelper.CultureName)
                .AddPluginInfo(SettingsHelper.MainPluginName, SettingsHelper.LicenseId, IikoHelper.CurrentSdkVersion,
                    SettingsHelper.MainPluginVersion?.ToString(), UpdaterVersion?.ToString(), SamplePlugin.InstancePluginVersion?.ToString())
                .AddAdditionalInfo(SettingsHelper.AdditionalInfo);

            var (status, response) = await client.TryCheckLicense(SettingsHelper.CheckLicenseUrl ?? _rules.LicenseServiceUrl, request);
            return status == HttpStatusCode.Accepted && (response?.Type == LicenseType.All || response?.Type == OwnLicenseType);
        }

        private async void OnTimer(object state)
        {
            try
            {
                await CheckUpdates();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
