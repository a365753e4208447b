/*
 * Describes a disposable plugin instance with name, path and version text, an initialized flag,
 * and Init and Execute steps.
 */
using System;

namespace Get.Front.SamplePlugin.Abstractions;

public interface IPluginInstance : IDisposable
{
    string Name { get; }
    string InstancePath { get; }
    string FullName { get; }
    string Version { get; }
    bool IsInitialized { get; }
    void Init();
    void Execute();
}
