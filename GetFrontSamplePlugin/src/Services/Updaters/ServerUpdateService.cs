/*
 * Leaves the update check to the console updater. It sends the culture, the local path, the
 * versions of the main plug-in, the updater, the module, the SDK and the front, the URLs and the
 * preview setting, and reads three flags back. The flags are ORed into SettingsHelper, so a later
 * answer never clears an update found earlier. Only the updater's own replacement runs here,
 * through UpdateUpdater.
 */
using System.Linq;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    /// <summary>
    /// UpdaterType Server: the console updater checks and downloads the updates.
    /// </summary>
    internal class ServerUpdateService : UpdateServiceBase
    {
        public ServerUpdateService(IPluginLogger logger, IConsoleAppHandler consoleAppHandler)
            : base(logger, consoleAppHandler)
        {
        }

        /// <summary>
        /// Works under an OnlyServer or All licence.
        /// </summary>
        protected override LicenseType OwnLicenseType => LicenseType.OnlyServer;

        protected override async Task CheckUpdates(IExternalServiceClient client)
        {
            var response = _consoleAppHandler.LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdates,
                new ConsoleAppDataCheckUpdateRequest
                {
                    Culture = IikoHelper.Culture,
                    LocalPath = SettingsHelper.LocalPath,
                    MainPluginVersion = SettingsHelper.MainPluginVersion,
                    UpdaterPluginVersion = UpdaterVersion,
                    InstancePluginVersion = SamplePlugin.InstancePluginVersion,
                    CurrentSdkVersion = IikoHelper.CurrentSdkVersion,
                    AllowPreview = SettingsHelper.AllowPreview,
                    UpdaterPathUrl = SettingsHelper.UpdaterPathUrl,
                    IikoFrontVersion = IikoHelper.IikoVersion,
                    PluginPathUrl = SettingsHelper.PluginPathUrl,
                    PluginName = SettingsHelper.MainPluginName,
                    SupportedSdkVersions = IikoHelper.SupportedSdkVersion?.ToList()
                });
            // With no answer, the check ends early and the flags keep their earlier values.
            if (response == null)
            {
                _logger.Warn("The updater gave no answer");
                return;
            }

            // If an earlier check set the flag to true and this answer says false, true stays.
            SettingsHelper.IsNeedUpdateInstance |= response.IsNeedUpdateInstance;
            SettingsHelper.IsNeedUpdateMainPlugin |= response.IsNeedUpdateMainPlugin;
            // UpdateUpdater checks the rules as well, and returns without any change unless they
            // mark the current updater as deprecated with an UpdateTo version.
            if (response.IsNeedUpdateUpdater)
                await UpdateUpdater(client);
        }
    }
}
