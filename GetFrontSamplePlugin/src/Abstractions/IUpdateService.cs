/*
 * Describes a disposable update service: an async init attempt, an update check, a main plugin
 * update start and an SDK version support test.
 */
using System;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin.Abstractions;

public interface IUpdateService : IDisposable
{
    Task<bool> TryInit();
    Task CheckUpdates();
    void SartUpdateMainPlugin();
    bool SupportCurrentSDK(System.Version instancePluginVersion);
}
