// Stand-in for the iikoFront plug-in SDK (Resto.Front.Api), written from the plug-in's calls: only the members
// that the plug-in and its module call, plus PluginContext.Initialize, through which the host hands in its services.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The class the host constructs from the plug-in folder and disposes when it stops.</summary>
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        Restaurant GetHostRestaurant();
        TerminalsGroup GetHostTerminalsGroup();
        Terminal GetHostTerminal();
        TerminalSettings GetHostTerminalSettings();
        CafeSession GetCafeSession();
    }

    public interface IIntegrationService
    {
        IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent);
        string GetDataStorageDirectoryPath();
        string GetApplicationVersion();
    }

    public static class PluginContext
    {
        private static Action<string> _shutdown;

        public static IOperationService Operations { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        /// <summary>Set by the host before it constructs the plug-in.</summary>
        public static void Initialize(IOperationService operations, ILog log, IIntegrationService integration, Action<string> shutdown)
        {
            Operations = operations;
            Log = log;
            Integration = integration;
            _shutdown = shutdown;
        }

        /// <summary>Asks the host to stop the plug-in.</summary>
        public static void Shutdown(string reason) => _shutdown?.Invoke(reason);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }

    public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.Data.Common
{
    // The terminal's data as the host answers it.
    public class Restaurant
    {
        public Guid DepartmentId { get; set; }
        public string Name { get; set; }
        public int? CrmId { get; set; }
        public string LegalName { get; set; }
        public Currency Currency { get; set; }
        public string CompanyName { get; set; }
        public string IikoUid { get; set; }
        public string DepartmentCode { get; set; }
    }

    public class Currency
    {
        public string ShortName { get; set; }
    }

    public class TerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ServiceMode { get; set; }
    }

    public class Terminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalSettings
    {
        public bool IsMainTerminal { get; set; }
        public CultureInfo UICulture { get; set; }
    }

    public class CafeSession
    {
        public bool IsClosed { get; set; }
    }
}
