/*
 * Hosts a plugin that loads settings, builds a dependency container, checks for updates and then
 * loads the newest compatible instance assembly through an instance handler. The constructor runs
 * that chain in order and stops early when the updater does not initialise; any exception in it is
 * logged and the plugin shuts itself down. Everything that must be released (menu buttons, the
 * updater, the instance handler and a 5-second timer) goes into one subscription list, which both
 * Dispose and the timer's reboot path dispose. The reboot path throws an exception whose message
 * contains REBOOT!, and the two global exception handlers do not log such exceptions.
 */
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Properties;
using Get.Front.SamplePlugin.Services;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Get.Front.SamplePlugin
{
    [Serializable]
    [PluginLicenseModuleId(36031418)]
    public class SamplePlugin : IFrontPlugin
    {
        /// <summary>
        /// Owns every disposable the plugin creates, in creation order; both Dispose and TimerEvent
        /// dispose the whole list.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        private readonly IUpdateService _updater;
        private readonly IPluginInstanceHandler _pluginInstanceHandler;
        private readonly IPluginLogger _logger;

        public SamplePlugin()
        {
            try
            {
                // Hooked first so exceptions raised on other threads during startup also reach the
                // handlers, which call _logger?. because it is still null at this point.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                _subscriptions = new List<IDisposable>
                {                    
                    PluginContext.Operations.AddButtonToPluginsMenu(SettingsHelper.MainPluginName + ": " + Resource.Restart, SetIsNeedReboot),
                    PluginContext.Operations.AddButtonToPluginsMenu(SettingsHelper.MainPluginName + ": " + Resource.CheckUpdates, CheckUpdates),
                    PluginContext.Operations.AddButtonToPluginsMenu(SettingsHelper.MainPluginName + ": " + Resource.UpdateSettings, UpdateSettings)
                };
                
                // Settings first: UpdaterType picks the update service when DI is built.
                SettingsHelper.CheckAndOverrideSettings();
                DependencyInjectionHelper.Initialize();
                IikoHelper.SetProps().Wait();

                _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
                _updater = DependencyInjectionHelper.GetService<IUpdateService>();
                // The updater is owned by the subscription list, so Dispose and the reboot path
                // dispose it too.
                _subscriptions.Add(_updater);

                // When TryInit returns false, the plugin stays loaded with only its menu buttons:
                // no update check, no instance and no timer.
                if (_updater.TryInit().GetAwaiter().GetResult())
                {
                    _updater.CheckUpdates().GetAwaiter().GetResult();

                    _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
                    _subscriptions.Add(_pluginInstanceHandler);
                    // With MefPluginInstanceHandler, TryStartInstance either returns true or
                    // throws, and a throw lands in the catch below.
                    if (_pluginInstanceHandler.TryStartInstance())
                    {
                        // First due 5 seconds after start and then every 5 seconds; each tick
                        // polls the reboot flag in TimerEvent.
                        _subscriptions.Add(new Timer(TimerEvent, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
                        PluginContext.Operations.AddNotificationMessage(SettingsHelper.MainPluginName + " " + Resource.Started + "!", SettingsHelper.MainPluginName ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                // PluginContext.Log is used because _logger may not have been resolved when the
                // failure happened.
                PluginContext.Log.Error($"{ex}");
                PluginContext.Shutdown(ex.Message);
            }
        }

        /// <summary>
        /// Re-reads settings and confirms through the view manager in Item1; errors are only
        /// logged, so no popup appears on failure.
        /// </summary>
        private void UpdateSettings((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.CheckAndOverrideSettings();                
                tuple.Item1.ShowOkPopup(Resource.UpdateSettings, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Blocks the menu callback until the update check completes, then shows the success popup.
        /// </summary>
        private void CheckUpdates((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {                              
                _updater.CheckUpdates().Wait();
                tuple.Item1.ShowOkPopup(Resource.CheckUpdates, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// TimerEvent polls SettingsHelper.IsNeedReboot every 5 seconds and calls this same
        /// ChangeIsNeedRebootProp after acting on the flag.
        /// </summary>
        private void SetIsNeedReboot((IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.ChangeIsNeedRebootProp();
                tuple.Item1.ShowOkPopup(Resource.Restart, Resource.Success);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void TimerEvent(object state)
        {
            if (SettingsHelper.IsNeedReboot)
            {
                // Disposes the timer itself, the updater, the instance handler and the menu
                // buttons before throwing.
                _subscriptions?.ForEach(x => x?.Dispose());
                SettingsHelper.ChangeIsNeedRebootProp();
                PluginContext.Log.Warn("Is reboot");
                // The REBOOT! text makes both global handlers below skip logging this exception.
                throw new InvalidOperationException("REBOOT!");
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (!e.Exception.Message.Contains("REBOOT!"))
                _logger?.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!((Exception)e.ExceptionObject).Message.Contains("REBOOT!"))
                _logger?.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// The main-plugin update is started before the subscription list is disposed, because
        /// _updater is itself in that list.
        /// </summary>
        public void Dispose()
        {            
            _logger?.Warn("Dispose plugin" + (SettingsHelper.IsNeedUpdateMainPlugin  ? " - main plugin update started." : "."));

            if(SettingsHelper.IsNeedUpdateMainPlugin)
                _updater.SartUpdateMainPlugin();

            _subscriptions?.ForEach(x => x?.Dispose());
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Set by MefPluginInstanceHandler whenever its scan picks a new highest instance version;
        /// null until then.
        /// </summary>
        public static Version InstancePluginVersion = null;
    }
}
