// Stand-in for Updater.exe, the console updater that the plug-in runs: Updater.exe --data <json>, a ConsoleAppMessageInfo
// request. It prints [INFO]/[WARN]/[ERROR] lines and one Response line for the method asked. CheckUpdates applies the
// rules of PluginPathUrl/rules.json to the versions in the request and downloads what is due into LocalPath;
// UpdateMainPlugin answers at once, then waits for the terminal's process to exit and unpacks the main plug-in zip
// found in LocalPath over the plug-in folder (its lines then go to updater.log there).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.ExternalServiceClients;
using Data.Extentions;
using Data.Helpers;
using Newtonsoft.Json;

namespace Updater
{
    public class ConsoleLogger : ILoggerService
    {
        public void Info(string message) => Console.WriteLine($"[INFO] {message}");
        public void Warn(string message) => Console.WriteLine($"[WARN] {message}");
        public void Error(string message) => Console.WriteLine($"[ERROR] {message}");
        public void Error(Exception exception) => Error(exception.Message);
        public void Error(string message, Exception exception) => Error($"{message}: {exception.Message}");
    }

    public static class Program
    {
        private static readonly ConsoleLogger Logger = new ConsoleLogger();

        public static int Main(string[] args)
        {
            ConsoleAppMessageInfo request;
            try
            {
                request = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(args.Length == 2 && args[0] == "--data" ? args[1] : "");
            }
            catch (Exception e)
            {
                Logger.Error($"Bad request: {e.Message}");
                return 1;
            }

            switch (request?.Data)
            {
                case ConsoleAppDataCheckUpdateRequest data when request.Method == ConsoleAppMethod.CheckUpdates:
                    Answer(request.Method, CheckUpdates(data));
                    return 0;
                case ConsoleAppDataUpdateMainRequest data when request.Method == ConsoleAppMethod.UpdateMainPlugin:
                    Answer(request.Method, new ConsoleAppDataSuccesResponse(true));
                    Console.SetOut(new StreamWriter(Path.Combine(data.LocalPath, "updater.log"), true) { AutoFlush = true });
                    UpdateMainPlugin(data);
                    return 0;
                default:
                    Logger.Error($"Unknown method '{request?.Method}' or data");
                    return 1;
            }
        }

        private static void Answer(ConsoleAppMethod method, IConsoleAppMessageData data) =>
            Console.WriteLine(JsonConvert.SerializeObject(new ConsoleAppMessageInfo(ConsoleAppMessageType.Response, method, data)));

        private static ConsoleAppDataCheckUpdateResponse CheckUpdates(ConsoleAppDataCheckUpdateRequest request)
        {
            var response = new ConsoleAppDataCheckUpdateResponse { Success = true };
            using (var client = new RepositoryExternalServiceClient(Logger))
            {
                var rules = client.GetJson<UpdateRulesInfo>(request.PluginPathUrl + "/rules.json").Result;
                if (rules == null)
                    return new ConsoleAppDataCheckUpdateResponse();

                // A newer module that is not deprecated, a preview only when allowed, for this SDK and main version.
                var instance = (rules.Instance ?? new Dictionary<Version, InstancePluginRuleInfo>())
                    .Where(rule => (request.InstancePluginVersion == null || rule.Key > request.InstancePluginVersion)
                        && !rule.Value.Depricated && (request.AllowPreview || !rule.Value.IsPreview)
                        && string.Equals(rule.Value.SdkVersion, request.CurrentSdkVersion, StringComparison.OrdinalIgnoreCase)
                        && !(request.MainPluginVersion < rule.Value.MinMainPluginVersion)
                        && !(request.MainPluginVersion > rule.Value.MaxMainPluginVersion))
                    .OrderByDescending(rule => rule.Key)
                    .Select(rule => rule.Key)
                    .FirstOrDefault();
                if (instance != null)
                {
                    var name = $"instance_{instance.TransformVersion()}";
                    var path = Path.Combine(request.LocalPath, name);
                    response.IsNeedUpdateInstance = !Directory.Exists(path)
                        && client.TryGetZipFile(request.PluginPathUrl, name + ".zip", request.LocalPath, path).Result;
                }

                var main = SuccessorOf(rules.Main, request.MainPluginVersion);
                response.IsNeedUpdateMainPlugin = main != null
                    && client.TryGetZipFile(request.PluginPathUrl, $"{request.PluginName}_{main.TransformVersion()}.zip", request.LocalPath).Result;
                response.IsNeedUpdateUpdater = SuccessorOf(rules.Updater, request.UpdaterPluginVersion) != null;
            }

            Logger.Info($"Instance: {response.IsNeedUpdateInstance}, main plugin: {response.IsNeedUpdateMainPlugin}, updater: {response.IsNeedUpdateUpdater}");
            return response;
        }

        private static Version SuccessorOf<T>(Dictionary<Version, T> rules, Version version) where T : RuleInfo =>
            version != null && rules != null && rules.TryGetValue(version, out var rule) && rule.Depricated ? rule.UpdateTo : null;

        private static void UpdateMainPlugin(ConsoleAppDataUpdateMainRequest request)
        {
            Logger.Info($"Waiting for the terminal's process {request.FrontProcessId} to exit");
            while (IsRunning(request.FrontProcessId))
                Thread.Sleep(500);

            var unpacked = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ZipFileHalper.ExtractToDirectory(request.LocalPath, new List<string> { request.PluginName + "_" }, unpacked);
            foreach (var file in Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(request.LocalPath, file.Substring(unpacked.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.Delete(unpacked, true);
            Logger.Info($"{request.PluginName} is updated in '{request.LocalPath}'");
        }

        private static bool IsRunning(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
