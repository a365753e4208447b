// Stand-in for a module of the plug-in: the one IPluginInstance export that the plug-in loads through MEF from its
// instance_<v> folder; Execute shows a notification.
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;

namespace SampleInstance
{
    [Export(typeof(IPluginInstance))]
    public class SampleInstance : IPluginInstance
    {
        public string Name => "SampleInstance";
        public string InstancePath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public string FullName => Assembly.GetExecutingAssembly().FullName;
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public bool IsInitialized { get; private set; }

        public void Init() => IsInitialized = true;

        public void Execute() => PluginContext.Operations.AddNotificationMessage($"{Name} {Version} is executed", Name);

        public void Dispose() => IsInitialized = false;
    }
}
