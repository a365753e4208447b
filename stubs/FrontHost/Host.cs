// Stand-in for the iikoFront terminal's side of the plug-in SDK: answers the host data from a JSON file, writes
// PluginContext.Log to <storage>/CashServer/Logs/plugin-<folder>.log and prints buttons, popups and notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class HostData
    {
        public string ApiVersion { get; set; }
        public List<string> SupportedApiVersions { get; set; }
        public string ApplicationVersion { get; set; }
        public string Hwid { get; set; }
        public Restaurant Restaurant { get; set; }
        public TerminalsGroup TerminalsGroup { get; set; }
        public Terminal Terminal { get; set; }
        public TerminalSettings TerminalSettings { get; set; }
        public CafeSession CafeSession { get; set; }

        public static HostData Load(string path) => JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path));
    }

    public class Host : IOperationService, IIntegrationService, ILog, IViewManager, IReceiptPrinter
    {
        private readonly List<KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>> _buttons =
            new List<KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>>();
        private readonly HostData _data;
        private readonly string _pluginDir;
        private readonly string _storageDir;
        private IFrontPlugin _plugin;

        public Host(string pluginDir, string storageDir, HostData data)
        {
            _pluginDir = Path.GetFullPath(pluginDir);
            _storageDir = Path.GetFullPath(storageDir);
            _data = data;
            LogFile = Path.Combine(_storageDir, "CashServer", "Logs", $"plugin-{Path.GetFileName(_pluginDir)}.log");
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
        }

        public string LogFile { get; }

        /// <summary>
        /// Hands the SDK's services to the plug-in, then constructs the IFrontPlugin class of the plug-in folder.
        /// </summary>
        public void Start(Action<string> shutdown)
        {
            Info($"Initialized as {_data.ApiVersion} plugin");
            PluginContext.Initialize(this, this, this, shutdown);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var path = Path.Combine(_pluginDir, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            var pluginType = Directory.GetFiles(_pluginDir, "*.dll")
                .SelectMany(dll => Assembly.LoadFrom(dll).GetExportedTypes())
                .First(type => typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract);
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        public void Stop() => _plugin?.Dispose();

        public void PrintButtons()
        {
            lock (_buttons)
                for (var i = 0; i < _buttons.Count; i++)
                    Console.WriteLine($"  [{i + 1}] {_buttons[i].Key}");
        }

        public void Press(int number)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (_buttons)
            {
                if (number < 1 || number > _buttons.Count)
                {
                    Console.WriteLine($"No button {number}");
                    return;
                }
                callback = _buttons[number - 1].Value;
            }
            callback((this, this));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            var button = new KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>(caption, callback);
            lock (_buttons)
                _buttons.Add(button);
            Console.WriteLine($"Button added: {caption}");
            return new Subscription(() => { lock (_buttons) _buttons.Remove(button); });
        }

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"Notification [{source}]: {message}");
        public void AddWarningMessage(string message, string source) => Console.WriteLine($"Warning [{source}]: {message}");
        public void AddErrorMessage(string message, string source) => Console.WriteLine($"Error [{source}]: {message}");
        /// <summary>
        /// Only prints a line and returns at once, whereas the terminal's ShowOkPopup shows a
        /// dialog and returns after the user closes it.
        /// </summary>
        public void ShowOkPopup(string title, string message) => Console.WriteLine($"Popup: {title} / {message}");

        public Restaurant GetHostRestaurant() => _data.Restaurant;
        public TerminalsGroup GetHostTerminalsGroup() => _data.TerminalsGroup;
        public Terminal GetHostTerminal() => _data.Terminal;
        public TerminalSettings GetHostTerminalSettings() => _data.TerminalSettings;
        /// <summary>
        /// Returns the session from the host data as it was loaded, so IsClosed stays the same for
        /// the whole run, unlike the terminal's, which follows the session being opened and closed.
        /// </summary>
        public CafeSession GetCafeSession() => _data.CafeSession;

        /// <summary>
        /// Ignores includeCurrent and returns the list from the host data unchanged, whereas the
        /// terminal uses the flag to decide whether its own API version is in the list.
        /// </summary>
        public IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent) => _data.SupportedApiVersions;
        public string GetDataStorageDirectoryPath() => Path.Combine(_storageDir, "CashServer", "PluginConfigs", Path.GetFileName(_pluginDir));
        public string GetApplicationVersion() => _data.ApplicationVersion;

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            lock (LogFile)
                File.AppendAllText(LogFile, $"[{DateTime.Now}][{level}][Main] {message}{Environment.NewLine}");
        }

        private sealed class Subscription : IDisposable
        {
            private Action _dispose;
            public Subscription(Action dispose) => _dispose = dispose;
            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}
