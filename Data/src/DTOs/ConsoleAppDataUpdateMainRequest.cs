/*
 * Carries the data of a main-plugin update request: the culture, a front process id, the local
 * path and the plugin name.
 */
using Data.Abstractions;
using Newtonsoft.Json;
using System.Globalization;

namespace Data.DTOs
{
    public class ConsoleAppDataUpdateMainRequest : IConsoleAppMessageData
    {
        public CultureInfo Culture { get; set; }
        public int FrontProcessId { get; set; }
        public string LocalPath { get; set; }
        public string PluginName { get; set; }
    }
}
