/*
 * Finds and downloads updates itself from PluginPathUrl. The newest allowed module is unpacked
 * into LocalPath/instance_<version>. A main plug-in that the rules move to a newer version is
 * fetched as MainPluginName_<version>.zip. After that, the updater's own replacement is checked.
 * Only the IsNeedUpdate flags are set here; the restart is left to the base class.
 */
using System.IO;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.Enums;
using Data.Extentions;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    /// <summary>
    /// UpdaterType Repository (AutoRepo): downloads updates from the repository itself.
    /// </summary>
    internal class RepositoryAutoUpdateService : UpdateServiceBase
    {
        public RepositoryAutoUpdateService(IPluginLogger logger, IConsoleAppHandler consoleAppHandler)
            : base(logger, consoleAppHandler)
        {
        }

        /// <summary>
        /// Works under an OnlyAutoRepo or All licence.
        /// </summary>
        protected override LicenseType OwnLicenseType => LicenseType.OnlyAutoRepo;

        protected override async Task CheckUpdates(IExternalServiceClient client)
        {
            var instance = GetNewInstance();
            if (instance != null)
            {
                var instanceName = $"instance_{instance.Value.Key.TransformVersion()}";
                var instancePath = Path.Combine(SettingsHelper.LocalPath, instanceName);
                // When the folder already exists, the download is skipped and the flag is not set
                // again, so an unpacked module is fetched only once.
                if (!Directory.Exists(instancePath)
                    && await client.TryGetZipFile(SettingsHelper.PluginPathUrl, instanceName + ".zip", SettingsHelper.LocalPath, instancePath))
                    SettingsHelper.IsNeedUpdateInstance = true;
            }

            var mainPlugin = GetNewMainPlugin();
            // Once the flag is set, later timer checks skip the download rather than fetching the
            // same zip again.
            if (mainPlugin != null && !SettingsHelper.IsNeedUpdateMainPlugin
                && await client.TryGetZipFile(SettingsHelper.PluginPathUrl, $"{SettingsHelper.MainPluginName}_{mainPlugin.Value.Key.TransformVersion()}.zip", SettingsHelper.LocalPath))
                SettingsHelper.IsNeedUpdateMainPlugin = true;

            await UpdateUpdater(client);
        }
    }
}
