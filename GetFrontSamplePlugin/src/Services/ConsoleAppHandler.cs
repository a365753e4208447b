/*
 * Runs the external updater console program once per request and turns its standard output into
 * log entries and a typed reply. LaunchConsoleAppUpdater serialises a request envelope to JSON,
 * passes it as a single quoted --data argument, then reads output lines until one looks like the
 * response for the same method. Every line, including the response, first goes through
 * LoggingConsoleMessage, which routes tagged lines to the logger and, for the *_MESSAGE tags, also
 * to the front's notification area.
 */
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Get.Front.SamplePlugin.Abstractions;
using Get.Front.SamplePlugin.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Diagnostics;
using System.Text;

namespace Get.Front.SamplePlugin.Services
{
    internal class ConsoleAppHandler : IConsoleAppHandler
    {
        private readonly IPluginLogger _logger;
        public ConsoleAppHandler(IPluginLogger logger)
        {                        
            _logger = logger;
        }

        /// <summary>
        /// Returns default(V) when the output ends without a matching response or when the response
        /// carries no Data, so callers must treat default as no answer.
        /// </summary>
        public V LaunchConsoleAppUpdater<V>(ConsoleAppMethod method, IConsoleAppMessageData obj) where V : IConsoleAppMessageData
        {
            var consoleAppMessageFile = new ConsoleAppMessageInfo(ConsoleAppMessageType.Request, method, obj);
            var processInfo = new ProcessStartInfo
            {
                FileName = SettingsHelper.UpdaterFileFullName,
                RedirectStandardOutput = true                
            };
            // The whole JSON request travels as one command-line argument, which is why it is
            // escaped by QuoteArgument.
            processInfo.Arguments = "--data " + QuoteArgument(JsonConvert.SerializeObject(consoleAppMessageFile));
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            using (var process = Process.Start(processInfo))
            using (var reader = process.StandardOutput)
            {                
                while (!process.StandardOutput.EndOfStream)
                {
                    string message = reader?.ReadLine();
                    if (message != null)
                    {
                        LoggingConsoleMessage(message);
                        // A line is taken as the reply only if it contains both the method name
                        // and the Response type name, each wrapped in double quotes; other lines
                        // are only logged.
                        if (message.Contains($"\"{method}\"") && message.Contains($"\"{ConsoleAppMessageType.Response}\""))
                        {
                            var responseMessage = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(message);
                            if (responseMessage?.Data == null)
                                break;
                            return responseMessage.Data.Deserialize<V>();
                        }
                    }
                    else
                        _logger.Warn("Line is null");
                }                
                _logger.Warn("Process has exited");
                return default;                
            }
        }

        /// <summary>
        /// Quotes a string so the Windows command-line parser reads it back as one unchanged
        /// argument: backslashes are doubled only when they precede a quote or the closing quote,
        /// and each embedded quote gets one extra backslash. For example a\"b becomes "a\\\"b" and
        /// x\ becomes "x\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    // Backslashes are held back until the next character shows whether they need
                    // doubling.
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Tags are matched anywhere in the line, in this order, and removed only together with the
        /// space after them; [INFO] does not match [INFO_MESSAGE] because of its closing bracket.
        /// </summary>
        private void LoggingConsoleMessage(string message)
        {
            if (message.Contains("[INFO]"))
            {
                _logger.Info(message.Replace("[INFO] ", ""));
                return;
            }
            if (message.Contains("[WARN]"))
            {
                _logger.Warn(message.Replace("[WARN] ", ""));
                return;
            }
            if (message.Contains("[ERROR]"))
            {
                _logger.Error(message.Replace("[ERROR] ", ""));
                return;
            }
            if (message.Contains("[INFO_MESSAGE]"))
            {
                message = message.Replace("[INFO_MESSAGE] ", "");
                _logger.Info(message);
                PluginContext.Operations.AddNotificationMessage(message, SettingsHelper.MainPluginName);
                return;
            }
            if (message.Contains("[WARN_MESSAGE]"))
            {
                message = message.Replace("[WARN_MESSAGE] ", "");
                _logger.Warn(message);
                PluginContext.Operations.AddWarningMessage(message, SettingsHelper.MainPluginName);
                return;
            }
            if (message.Contains("[ERROR_MESSAGE]"))
            {
                message = message.Replace("[ERROR_MESSAGE] ", "");
                _logger.Error(message);
                PluginContext.Operations.AddErrorMessage(message, SettingsHelper.MainPluginName);
                return;
            }
            // Untagged lines, including the JSON response line, are logged as info.
            _logger.Info(message);
        }
    }
}
