/*
 * Finds and loads the newest usable instance assembly with MEF and exposes a menu action that runs
 * it. TryStartInstance asks GetMaxVersionInstanceInfo for the chosen folder and version, then
 * LoadPlugin installs an assembly resolver for that folder, composes the folder's exports into
 * Instances and calls Init on each. The scan also records the choice in InstancePath,
 * InstanceVersion and the static SamplePlugin.InstancePluginVersion, and the resolver reads
 * InstancePath each time it runs. The container, catalog and menu button are kept in one list that
 * Dispose releases.
 */
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Data.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Get.Front.SamplePlugin.Services
{    
    [Serializable]
    internal class MefPluginInstanceHandler : IPluginInstanceHandler
    {
        private readonly List<IDisposable> _subscriptions;
        private readonly IPluginLogger _logger;
        private readonly IUpdateService _updateService;        
        private AggregateCatalog _catalog;
        private CompositionContainer _container;

        public MefPluginInstanceHandler(
            IPluginLogger logger,
            IUpdateService updateService)
        {
            _subscriptions = new List<IDisposable>();
            _logger = logger;
            _updateService = updateService;                        
        }

        /// <summary>
        /// Filled by ComposeParts in LoadPlugin with every IPluginInstance export found in the
        /// chosen folder; null before that.
        /// </summary>
        [ImportMany]
        public IEnumerable<IPluginInstance> Instances { get; set; }
        
        public string InstancePath { get; set; }
        
        public Version InstanceVersion { get; set; }        

        /// <summary>
        /// Never returns false: when no instance qualifies it throws, and its message contains
        /// REBOOT!.
        /// </summary>
        public bool TryStartInstance()
        {
            KeyValuePair<string, Version>? maxVersionAssemblyInfo = GetMaxVersionInstanceInfo();
            if (maxVersionAssemblyInfo != null)
                LoadPlugin(maxVersionAssemblyInfo.Value);
            else
                throw new InvalidOperationException("Instance is null. REBOOT!");
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                SettingsHelper.MainPluginName + ": Выполнить", Execute));
            return true;
        }

        public KeyValuePair<string, Version>? GetMaxVersionInstanceInfo()
        {
            KeyValuePair<string, Version>? maxVersionAssemblyInfo = null;
            var dlls = new List<string>();
            // The case-insensitive match runs on the full path returned by GetDirectories, not
            // just the folder name.
            var foldersToLoad = Directory.GetDirectories(SettingsHelper.LocalPath).Where(x => x.ToLower().Contains("instance"));
            if (foldersToLoad == null || !foldersToLoad.Any())
                return null;
            foreach (var folder in foldersToLoad)
                dlls.AddRange(Directory.GetFiles(folder, "*.dll"));
            foreach (var dll in dlls)
            {
                // A DLL whose version info cannot be read or parsed is logged and skipped, so one
                // bad file does not stop the scan.
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(dll);
                    var version = new Version(VersionHelper.EnsureFullVersionFormat(versionInfo.FileVersion));                    
                    var folder = Path.GetDirectoryName(dll);
                    var folderName = Path.GetFileName(folder);
                    _logger.Warn($"Folder '{folderName}' contains assembly '{versionInfo.ProductName}'[{version}]");
                    if (versionInfo.ProductName.ToLower().Contains("instance"))
                    {
                        // Strictly greater: when two folders hold the same version, the first one
                        // enumerated is kept.
                        if ((maxVersionAssemblyInfo == null) || (maxVersionAssemblyInfo.Value.Value < version))
                        {
                            if (_updateService.SupportCurrentSDK(version))
                            {
                                // These are assigned exactly when a new maximum is taken, so after
                                // the loop they hold the winner's values.
                                InstanceVersion = version;
                                SamplePlugin.InstancePluginVersion = version;
                                InstancePath = folder;
                                maxVersionAssemblyInfo = new KeyValuePair<string, Version>(folder, version);
                            }                            
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Error check assembly {dll}: {e.Message}");
                }
            }
            return maxVersionAssemblyInfo;
        }        

        private void LoadPlugin(KeyValuePair<string, Version> maxVersionAssembly)
        {            
            // Dependencies of the instance are looked up by simple name as <name>.dll in
            // InstancePath; returning null leaves resolution to other handlers or the default
            // failure.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);
                var possibleAssemblyPath = Path.Combine(InstancePath, assemblyName.Name + ".dll");
                if (File.Exists(possibleAssemblyPath))
                    return Assembly.LoadFile(possibleAssemblyPath);
                return null;
            };

            _logger.Info($"Using instsnce[{maxVersionAssembly.Value}] from '{Path.GetFileName(InstancePath)}'");

            // Only the chosen folder is cataloged, so exports in other instance folders are never
            // composed.
            var catalog = new DirectoryCatalog(maxVersionAssembly.Key);
            _catalog = new AggregateCatalog(catalog);
            _container = new CompositionContainer(_catalog);
            AttributedModelServices.ComposeParts(_container, this);            
            // The container and catalog join the subscription list so Dispose releases them.
            _subscriptions.Add(_container);
            _subscriptions.Add(_catalog);
            
            if (Instances != null)
                foreach (var instance in Instances)
                    instance.Init();
        }

        /// <summary>
        /// Runs every loaded instance in order; an exception from one stops the rest and is logged.
        /// </summary>
        public void Execute((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                if (Instances != null)
                    foreach (var instance in Instances)
                        instance.Execute();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }        

        #region GarbageCollector

        /// <summary>
        /// Releases the menu button, the container and the catalog in the order they were added.
        /// </summary>
        public void Dispose()
        {
            _subscriptions?.ForEach(s => s?.Dispose());
        }

        #endregion GarbageCollector
    }
}
