using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FrontHost;
using Get.Front.SamplePlugin.Helpers;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.SamplePlugin.Tests
{
    /// <summary>
    /// What the tests start: the terminal stand-in, in this process or as FrontHost.exe, the repository stand-in and a
    /// licence service of the tests' own that accepts.
    /// </summary>
    internal static class Infrastructure
    {
        private static readonly string TestFolder = Path.GetDirectoryName(typeof(Infrastructure).Assembly.Location);
        /// <summary>
        /// Two folders above the test assembly: a test assembly in /r/bin/Debug gives /r, and the
        /// out and stubs paths are built from it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(TestFolder, "..", ".."));

        /// <summary>
        /// Each call makes a new folder named by a 32-digit GUID under the temp path; nothing here
        /// deletes it.
        /// </summary>
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "SamplePlugin.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Binding port 0 makes the system pick a free port; the listener is stopped before
        /// returning, so the caller must bind the port again itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Lets tests write JSON with single quotes: "{'a':1}" becomes {"a":1}. Every apostrophe is
        /// replaced, so a value cannot contain one.
        /// </summary>
        public static string Json(string text) => text.Replace('\'', '"');

        /// <summary>
        /// The writer is disposed before the archive, so the entry's text is flushed before the zip
        /// is written.
        /// </summary>
        public static void Zip(string zipFile, string entryName, string content)
        {
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                writer.Write(content);
        }

        /// <summary>
        /// Reflection on a public static property of SettingsHelper, with null as the target; a
        /// name that does not match gives null from GetProperty and then a NullReferenceException.
        /// </summary>
        public static void Set(string settingName, object value) => typeof(SettingsHelper).GetProperty(settingName).SetValue(null, value);

        /// <summary>
        /// A licence service that accepts every request with the given licence type.
        /// </summary>
        public static HttpListener StartLicenceService(string licenseType, out string url)
        {
            var port = FreePort();
            url = $"http://127.0.0.1:{port}/license";
            var listener = new HttpListener();
            // The prefix covers the whole port, so any path is answered, not only /license.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks until a request arrives; once the caller disposes the
                        // listener it throws, the catch takes it, and IsListening ends the loop.
                        var context = listener.GetContext();
                        // Every request gets 202 Accepted and the body {"Type":"<licenseType>"},
                        // e.g. {"Type":"All"}.
                        context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                        var body = Encoding.UTF8.GetBytes(Json($"{{'Type':'{licenseType}'}}"));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // Stopped.
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Joins the plug-in's code in this process as the terminal does: the host's services in PluginContext, its
        /// logs in a new storage folder, DI built and the terminal's data gathered by IikoHelper.SetProps.
        /// </summary>
        public static Host StartTerminal(string cashServerLog, string partnersUrl, string apiVersion = "V8")
        {
            var host = new Host(Path.GetDirectoryName(typeof(SettingsHelper).Assembly.Location), NewFolder(),
                HostData.Load(Path.Combine(TestFolder, "host.json")));
            // The given text is written as cash-server.log beside the host's log file before
            // SetProps reads the terminal's data.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(host.LogFile), "cash-server.log"), cashServerLog);
            PluginContext.Initialize(host, host, host, null);
            host.Info($"Initialized as {apiVersion} plugin");
            Set(nameof(SettingsHelper.PartnersUrl), partnersUrl);
            DependencyInjectionHelper.Initialize();
            // Resets IikoHelper's private static fields to 0 or null so that SetProps gathers them
            // again in this test instead of keeping values from an earlier one; a renamed field
            // makes GetField return null and this step throw.
            foreach (var field in new[] { "_hwid", "_dealerName", "_currentSdkVersion", "_frontProcessId" })
            {
                var info = typeof(SettingsHelper).Assembly.GetType("Get.Front.SamplePlugin.Helpers.IikoHelper")
                    .GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                info.SetValue(null, info.FieldType == typeof(int) ? (object)0 : null);
            }
            // Wait blocks until the asynchronous gathering ends and rethrows its failures wrapped
            // in an AggregateException.
            IikoHelper.SetProps().Wait();
            return host;
        }

        /// <summary>
        /// A copy of the built plug-in folder (plug-in, module, updater) with the given settings.json.
        /// </summary>
        public static string NewPluginFolder(string settingsJson)
        {
            var source = Path.Combine(Root, "out", "SamplePlugin");
            var target = Path.Combine(NewFolder(), "SamplePlugin");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the leading separator:
                // /r/out/SamplePlugin/instance_1.0/SampleInstance.dll becomes
                // <target>/instance_1.0/SampleInstance.dll.
                var copy = target + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Written after the copy, so it replaces any settings.json from the build output.
            File.WriteAllText(Path.Combine(target, "settings.json"), Json(settingsJson));
            return target;
        }
    }

    /// <summary>
    /// FrontHost.exe, the terminal stand-in, run on a plug-in folder and driven through its console.
    /// </summary>
    internal sealed class FrontHostProcess : IDisposable
    {
        /// <summary>
        /// Lines are added by the output event thread and taken by WaitFor on the test thread.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly StringBuilder _seen = new StringBuilder();
        private readonly Process _process;

        public FrontHostProcess(string pluginFolder)
        {
            StorageFolder = Infrastructure.NewFolder();
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Infrastructure.Root, "out", "FrontHost", "FrontHost.exe")}\" \"{pluginFolder}\" \"{StorageFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is lost; the null
            // Data sent at end of stream is dropped.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Standard error is read but has no handler, so its lines are discarded.
            _process.BeginErrorReadLine();
        }

        public string StorageFolder { get; }

        /// <summary>
        /// Read from disk on each access, so it shows what the plug-in has written up to that
        /// moment.
        /// </summary>
        public string PluginLog => File.ReadAllText(Path.Combine(StorageFolder, "CashServer", "Logs", "plugin-SamplePlugin.log"));

        /// <summary>
        /// Reads the console up to the first line, after those already read, that contains the text.
        /// </summary>
        public void WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The deadline covers the whole wait; Math.Max keeps the timeout at zero once it has
            // passed. Lines before the match are consumed, so waits must follow console order:
            // waiting for A and then B fails on B if B was printed before A.
            while (_lines.TryTake(out var line, TimeSpan.FromTicks(Math.Max(0, (until - DateTime.Now).Ticks))))
            {
                _seen.AppendLine(line);
                if (line.Contains(text))
                    return;
            }
            Assert.Fail($"'{text}' was not shown; the console showed:\n{_seen}");
        }

        public string Seen => _seen.ToString();

        public void Press(string input) => _process.StandardInput.WriteLine(input);

        public int Quit()
        {
            // Both the key and the 60-second limit are checked; the exit code is returned for the
            // test to assert.
            Press("q");
            Assert.True(_process.WaitForExit(60000), "FrontHost did not exit");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kills FrontHost if a test ends before Quit, so no process is left running.
            if (!_process.HasExited)
                _process.Kill();
        }
    }
}
