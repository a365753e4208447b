/*
 * Describes a disposable handler that holds an instance path and version, tries a start, and
 * reports the highest-version instance as a nullable name-and-version pair.
 */
using System;
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Abstractions;

public interface IPluginInstanceHandler : IDisposable
{
    string InstancePath { get; set; }
    Version InstanceVersion { get; set; }
    bool TryStartInstance();
    KeyValuePair<string, Version>? GetMaxVersionInstanceInfo();
}
