/*
 * Used when no updater is configured: initialisation always succeeds, checks and main plug-in
 * updates do nothing, and every module version counts as supported, so the loaded module is kept.
 */
using System;
using System.Threading.Tasks;
using Get.Front.SamplePlugin.Abstractions;

namespace Get.Front.SamplePlugin.Services.Updaters
{
    /// <summary>
    /// UpdaterType None: no updates; every module is accepted.
    /// </summary>
    internal class StubUpdateService : IUpdateService
    {
        public Task<bool> TryInit() => Task.FromResult(true);

        public Task CheckUpdates() => Task.CompletedTask;

        public void SartUpdateMainPlugin()
        {
        }

        public bool SupportCurrentSDK(Version instancePluginVersion) => true;

        public void Dispose()
        {
        }
    }
}
