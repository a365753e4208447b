/*
 * In-process tests of the rules the jobs rest on: reading settings.json, choosing the module
 * folder, the JSON messages exchanged with the updater console, argument quoting and version
 * formats. They set SettingsHelper's static properties and may start the plug-in inside this
 * process through StartTerminal, so that state carries over to later tests in the same run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using Get.Front.SamplePlugin.Services.Updaters;
using Newtonsoft.Json;
using Xunit;
using static Get.Front.SamplePlugin.Tests.Infrastructure;

namespace Get.Front.SamplePlugin.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: settings, the module choice, the console protocol and the versions.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Settings_MayLeaveFieldsOut_AndKeepWhatTheyCannotParse()
        {
            var folder = NewFolder();
            // LocalPath points at a new folder, so CheckAndOverrideSettings reads the
            // settings.json written there.
            Set(nameof(SettingsHelper.LocalPath), folder);
            var file = Path.Combine(folder, "settings.json");
            File.WriteAllText(file, Json("{'UpdatePeriodTime':'02:30:00','UpdaterType':'Server','AdditionalInfo':{'shop':7}}"));
            SettingsHelper.CheckAndOverrideSettings();
            Assert.Equal(TimeSpan.FromHours(2.5), SettingsHelper.UpdatePeriodTime);
            Assert.Equal(UpdaterType.Server, SettingsHelper.UpdaterType);
            // Json.NET reads a JSON integer into an object as a long, so 7 comes back as 7L.
            Assert.Equal(7L, SettingsHelper.AdditionalInfo["shop"]);

            File.WriteAllText(file, Json("{'UpdatePeriodTime':'abc','UpdaterType':'AutoRepo'}"));
            SettingsHelper.CheckAndOverrideSettings();
            // An unparseable time keeps the earlier 2.5 hours, while AutoRepo is read as
            // Repository and the missing AdditionalInfo becomes null.
            Assert.Equal(TimeSpan.FromHours(2.5), SettingsHelper.UpdatePeriodTime);
            Assert.Equal(UpdaterType.Repository, SettingsHelper.UpdaterType);
            Assert.Null(SettingsHelper.AdditionalInfo);
        }

        [Fact]
        public void ModuleChoice_TakesAnInstanceAssemblyThatTheUpdateServiceSupports()
        {
            // Initializes PluginContext and DI before any handler is built.
            StartTerminal("", "http://127.0.0.1:9/partners");
            var folder = NewFolder();
            Set(nameof(SettingsHelper.LocalPath), folder);
            var logger = new IikoSdkPluginLoggingService();
            // An empty LocalPath yields no module.
            Assert.Null(new MefPluginInstanceHandler(logger, new StubUpdateService()).GetMaxVersionInstanceInfo());

            var module = Path.Combine(Root, "out", "SamplePlugin", "instance_1.0", "SampleInstance.dll");
            // Only instance_1.0 should be found: other_1.0 holds the same module without the
            // instance_ prefix, and instance_json holds the Json.NET assembly in place of a
            // module.
            foreach (var (subfolder, assembly) in new[] { ("other_1.0", module), ("instance_1.0", module), ("instance_json", typeof(JsonConvert).Assembly.Location) })
            {
                Directory.CreateDirectory(Path.Combine(folder, subfolder));
                File.Copy(assembly, Path.Combine(folder, subfolder, Path.GetFileName(assembly)));
            }

            var found = new MefPluginInstanceHandler(logger, new StubUpdateService()).GetMaxVersionInstanceInfo();
            // The result pairs the folder path with the module version read as 1.0.0.0.
            Assert.Equal(new KeyValuePair<string, Version>(Path.Combine(folder, "instance_1.0"), new Version(1, 0, 0, 0)), found);
            // Without rules the repository service supports no module.
            Assert.Null(new MefPluginInstanceHandler(logger, new RepositoryAutoUpdateService(logger, null)).GetMaxVersionInstanceInfo());
        }

        [Fact]
        public void ConsoleProtocol_CarriesItsPayloadsThroughJson()
        {
            var request = new ConsoleAppMessageInfo(ConsoleAppMessageType.Request, ConsoleAppMethod.CheckUpdates, new ConsoleAppDataCheckUpdateRequest
            {
                Culture = new CultureInfo("ru-RU"),
                MainPluginVersion = new Version(1, 2, 0, 0),
                SupportedSdkVersions = new List<string> { "v8" },
                AllowPreview = true
            });
            var read = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(JsonConvert.SerializeObject(request));
            // The payload comes back as its own request class, not as a base type.
            var data = Assert.IsType<ConsoleAppDataCheckUpdateRequest>(read.Data);
            Assert.Equal(ConsoleAppMethod.CheckUpdates, read.Method);
            Assert.Equal("ru-RU", data.Culture.Name);
            Assert.Equal(new Version(1, 2, 0, 0), data.MainPluginVersion);
            // A version left unset stays null after the round trip.
            Assert.Null(data.InstancePluginVersion);
            Assert.Equal(new[] { "v8" }, data.SupportedSdkVersions);
            Assert.True(data.AllowPreview);

            var response = new ConsoleAppMessageInfo(ConsoleAppMessageType.Response, ConsoleAppMethod.CheckUpdates,
                new ConsoleAppDataCheckUpdateResponse { IsNeedUpdateInstance = true });
            // Deserialize turns the read data into the response type; flags that were not set come
            // back false.
            var flags = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(JsonConvert.SerializeObject(response)).Data
                .Deserialize<ConsoleAppDataCheckUpdateResponse>();
            Assert.True(flags.IsNeedUpdateInstance);
            Assert.False(flags.IsNeedUpdateMainPlugin);
            // A data type name that is not known makes reading throw NotSupportedException or a
            // type derived from it.
            Assert.ThrowsAny<NotSupportedException>(() => JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(Json("{'data':{'type':'Other'}}")));
        }

        [Fact]
        public void QuoteArgument_EscapesQuotesAndTheBackslashesBeforeThem()
        {
            var quote = typeof(ConsoleAppHandler).GetMethod("QuoteArgument", BindingFlags.NonPublic | BindingFlags.Static);
            // Backslashes before a quote are doubled and the quote is escaped: a\"b becomes
            // "a\\\"b".
            Assert.Equal("\"a\\\\\\\"b\"", quote.Invoke(null, new object[] { "a\\\"b" }));
            // A trailing backslash is doubled, so it does not escape the closing quote: a\ becomes
            // "a\\".
            Assert.Equal("\"a\\\\\"", quote.Invoke(null, new object[] { "a\\" }));
            // A backslash not before a quote stays single, and the argument is still wrapped in
            // quotes.
            Assert.Equal("\"a\\b c\"", quote.Invoke(null, new object[] { "a\\b c" }));
        }

        [Fact]
        public void Versions_AreReadInFullAndWrittenShort()
        {
            var rules = JsonConvert.DeserializeObject<UpdateRulesInfo>(Json(
                "{'instance':{'1.1':{'sdkVersion':'v8','forcedFor':'1.0','maxRefVersion':'2'}},'main':{'1.0.3':{'forcedFor':['0.9','x']}}}"));
            var instance = rules.Instance[new Version(1, 1, 0, 0)];
            // A single string for forcedFor is read as a list of one version, and 1.0 is widened
            // to 1.0.0.0.
            Assert.Equal(new[] { new Version(1, 0, 0, 0) }, instance.ForcedFor);
            // maxRefVersion '2' fills MaxMainPluginVersion as 2.0.0.0.
            Assert.Equal(new Version(2, 0, 0, 0), instance.MaxMainPluginVersion);
            // The entry 'x' cannot be read as a version and is left out of the list.
            Assert.Equal(new[] { new Version(0, 9, 0, 0) }, rules.Main[new Version(1, 0, 3, 0)].ForcedFor);
            // Keys are written back in full, so 1.1 serializes as 1.1.0.0.
            Assert.Contains("\"1.1.0.0\":", JsonConvert.SerializeObject(rules));
            Assert.Equal("1.2", new Version(1, 2, 0, 0).TransformVersion());
            Assert.Equal("1.2.3.0", new Version(1, 2, 3, 0).TransformVersion());
            Assert.Equal("1.2.0.0", VersionHelper.EnsureFullVersionFormat("1.2"));
        }
    }
}
