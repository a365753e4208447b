/*
 * Runs RepositoryAutoUpdateService and ServerUpdateService against a local repository server and a
 * per-test licence service. It checks the SettingsHelper flags they set, the files they put in the
 * local folder and the lines they write to the host log. The constructor serves a repository
 * folder, starts a terminal with one session, resets every setting the services read, and puts
 * instance_1.1.zip in the repository. Tests then write rules.json and start a licence service for
 * a licence type, then call TryInit before CheckUpdates. ServerUpdateService tests put a shell
 * script in place of the updater, and the script records the request it receives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Get.Front.SamplePlugin.Helpers;
using Get.Front.SamplePlugin.Services;
using Get.Front.SamplePlugin.Services.Updaters;
using Resto.Front.Api;
using Xunit;
using static Get.Front.SamplePlugin.Tests.Infrastructure;

namespace Get.Front.SamplePlugin.Tests
{
    /// <summary>
    /// The two real update services: refused by the repository stand-in, and behind a licence service of the tests.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private const string Session = "Front is started with /ParentProcessId=100\nLicense crm id: 1234\nHardware id: TEST-HWID\n";
        /// <summary>
        /// Both entries target v8, and 1.1 is newer than the current instance version 1.0 set in
        /// the constructor.
        /// </summary>
        private const string NewerModule = "{'instance':{'1.0':{'sdkVersion':'v8'},'1.1':{'sdkVersion':'v8'}}}";
        private readonly string _repository = NewFolder();
        private readonly string _local = NewFolder();
        private readonly IikoSdkPluginLoggingService _logger = new IikoSdkPluginLoggingService();
        private readonly HttpListener _server;
        private readonly FrontHost.Host _host;
        /// <summary>
        /// Licence assigns this, so it stays null in tests that never call Licence, and Dispose
        /// closes it with ?. for that reason.
        /// </summary>
        private HttpListener _licence;

        public UpdateServiceTests()
        {
            var port = FreePort();
            var url = $"http://127.0.0.1:{port}";
            _server = RepositoryServer.Program.Start(_repository, port);
            _host = StartTerminal(Session, url + "/partners");
            // SettingsHelper members are read statically, so each setting is reset here to keep
            // values from carrying over between tests; LocalPath and the updater paths point into
            // this test's own folder.
            foreach (var (name, value) in new (string, object)[]
            {
                ("LocalPath", _local), ("RulesUrl", url + "/rules.json"), ("PluginPathUrl", url), ("UpdaterPathUrl", url),
                ("CheckLicenseUrl", url + "/license"), ("UpdaterFileFullName", Path.Combine(_local, "Updater.exe")),
                ("AllowPreview", false), ("IsNeedForceUpdate", false), ("UpdateInTime", null), ("UpdateWhenCafeSassionClosed", false),
                ("IsNeedReboot", false), ("IsNeedUpdateInstance", false), ("IsNeedUpdateMainPlugin", false)
            })
                Set(name, value);
            // The current instance is 1.0, so a 1.1 entry in the rules counts as the newer module.
            SamplePlugin.InstancePluginVersion = new Version(1, 0, 0, 0);
            // The archive for module 1.1 is expected to unpack into instance_1.1 under the local
            // folder, which NewModuleFolder names.
            Zip(Path.Combine(_repository, "instance_1.1.zip"), "SampleInstance.txt", "1.1");
        }

        private string Log => File.ReadAllText(_host.LogFile);

        private string NewModuleFolder => Path.Combine(_local, "instance_1.1");

        /// <summary>
        /// Rules go into the served folder, so the services fetch them over HTTP, and a test can
        /// rewrite them between two CheckUpdates calls.
        /// </summary>
        private void Rules(string json) => File.WriteAllText(Path.Combine(_repository, "rules.json"), Json(json));

        private void Licence(string licenseType)
        {
            // CheckLicenseUrl is pointed at the new service. Without it, TryInit's licence check
            // gets the Forbidden answer seen in the first test.
            _licence = StartLicenceService(licenseType, out var url);
            Set(nameof(SettingsHelper.CheckLicenseUrl), url);
        }

        /// <summary>
        /// A shell script in the updater's place that keeps the request it gets and prints the given lines.
        /// </summary>
        private string Updater(string lines)
        {
            var script = Path.Combine(_local, "Updater.sh");
            // The script writes its second argument to request.json beside itself and then runs
            // the given lines. The service is expected to read their output.
            File.WriteAllText(script, "#!/bin/sh\necho \"$2\" > \"$(dirname \"$0\")/request.json\"\n" + lines);
            // The script is started by path, so it must be executable, and the test waits for
            // chmod to finish before using it.
            Process.Start("chmod", $"+x \"{script}\"").WaitForExit();
            Set(nameof(SettingsHelper.UpdaterFileFullName), script);
            return Path.Combine(_local, "request.json");
        }

        [Fact]
        public async Task Refused_TryInitIsFalse_AndNothingIsChecked()
        {
            Rules(NewerModule);
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                // No licence service has been started, so TryInit is refused. CheckUpdates is
                // still called, and the assertions after the block expect it to download nothing.
                Assert.False(await service.TryInit());
                await service.CheckUpdates();
            }
            Assert.Contains("Response [Forbidden]", Log);
            Assert.Contains("is not licensed: updates are not checked", Log);
            Assert.False(Directory.Exists(NewModuleFolder));

            // OnlyServer is expected to be refused by the repository service, and OnlyAutoRepo
            // below to be refused by the server service.
            Licence("OnlyServer");
            using (var service = new RepositoryAutoUpdateService(_logger, null))
                Assert.False(await service.TryInit());

            var request = Updater("");
            Licence("OnlyAutoRepo");
            using (var service = new ServerUpdateService(_logger, new ConsoleAppHandler(_logger)))
            {
                Assert.False(await service.TryInit());
                await service.CheckUpdates();
            }
            // If request.json is absent, the updater script never ran.
            Assert.False(File.Exists(request));
        }

        [Fact]
        public async Task Repository_DownloadsANewerModule_AndRestarts()
        {
            Rules(NewerModule);
            Licence("OnlyAutoRepo");
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                Assert.True(await service.TryInit());
                await service.CheckUpdates();
            }
            Assert.True(File.Exists(Path.Combine(NewModuleFolder, "SampleInstance.txt")));
            // The rules file is expected to be copied locally as well as the module being
            // unpacked.
            Assert.True(File.Exists(Path.Combine(_local, "rules.json")));
            Assert.True(SettingsHelper.IsNeedUpdateInstance);
            // With no update time and no cafe-session condition, a downloaded module is expected
            // to ask for a restart at once.
            Assert.True(SettingsHelper.IsNeedReboot);
        }

        [Fact]
        public async Task Repository_OffersAPreviewOnlyWhenAllowed()
        {
            Rules("{'instance':{'1.0':{'sdkVersion':'v8'},'1.1':{'sdkVersion':'v8','isPreview':true}}}");
            Licence("All");
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                Assert.True(await service.TryInit());
                await service.CheckUpdates();
                // With AllowPreview false, the preview 1.1 is skipped. The same service takes it
                // once the setting changes, so the setting is read on each CheckUpdates.
                Assert.False(Directory.Exists(NewModuleFolder));

                Set(nameof(SettingsHelper.AllowPreview), true);
                await service.CheckUpdates();
                Assert.True(Directory.Exists(NewModuleFolder));
            }
        }

        [Fact]
        public async Task SupportCurrentSDK_NeedsTheSdkAndTheMainVersionRange()
        {
            // Only 1.0 is expected to be supported. 1.1 needs SDK v9; 1.2 allows at most main
            // version 0.9; 1.3 needs at least 1.1; 2.0 has no entry. Since 1.0 passes a 1.0 to 1.0
            // range, the main version must be 1.0.
            Rules("{'instance':{'1.0':{'sdkVersion':'v8','minRefVersion':'1.0','maxRefVersion':'1.0'},'1.1':{'sdkVersion':'v9'}," +
                "'1.2':{'sdkVersion':'v8','maxRefVersion':'0.9'},'1.3':{'sdkVersion':'v8','minRefVersion':'1.1'}}}");
            Licence("All");
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                Assert.True(await service.TryInit());
                Assert.True(service.SupportCurrentSDK(new Version(1, 0, 0, 0)));
                Assert.False(service.SupportCurrentSDK(new Version(1, 1, 0, 0)));
                Assert.False(service.SupportCurrentSDK(new Version(1, 2, 0, 0)));
                Assert.False(service.SupportCurrentSDK(new Version(1, 3, 0, 0)));
                Assert.False(service.SupportCurrentSDK(new Version(2, 0, 0, 0)));
            }
        }

        [Fact]
        public async Task Repository_DownloadsTheSuccessorOfADeprecatedMainPlugin()
        {
            // Main version 1.0 is marked for replacement by 1.1. The test expects the
            // SamplePlugin_1.1.zip archive to be copied locally unpacked and
            // IsNeedUpdateMainPlugin to be set.
            Rules("{'main':{'1.0':{'depricated':true,'updateTo':'1.1'}}}");
            Zip(Path.Combine(_repository, "SamplePlugin_1.1.zip"), "SamplePlugin.txt", "1.1");
            Licence("All");
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                Assert.True(await service.TryInit());
                await service.CheckUpdates();
            }
            Assert.True(File.Exists(Path.Combine(_local, "SamplePlugin_1.1.zip")));
            Assert.True(SettingsHelper.IsNeedUpdateMainPlugin);
        }

        [Fact]
        public async Task PendingUpdate_RestartsWhenForced_OrWhenTheTimeAndTheCafeSessionAllow()
        {
            Rules(NewerModule);
            Licence("All");
            // This is the last tick of today, so the update time has not yet come, and the first
            // check must not restart unless something forces it.
            Set(nameof(SettingsHelper.UpdateInTime), DateTime.Today.AddDays(1).AddTicks(-1));
            using (var service = new RepositoryAutoUpdateService(_logger, null))
            {
                async Task AssertRestart(bool expected)
                {
                    // IsNeedReboot is cleared before each check so the assertion sees only what
                    // that call set. IsNeedUpdateInstance is expected every time because 1.1 is
                    // newer.
                    Set(nameof(SettingsHelper.IsNeedReboot), false);
                    await service.CheckUpdates();
                    Assert.True(SettingsHelper.IsNeedUpdateInstance);
                    Assert.Equal(expected, SettingsHelper.IsNeedReboot);
                }

                Assert.True(await service.TryInit());
                await AssertRestart(false);
                Set(nameof(SettingsHelper.IsNeedForceUpdate), true);
                await AssertRestart(true);
                Set(nameof(SettingsHelper.IsNeedForceUpdate), false);
                // forcedFor lists the current version 1.0, and that is expected to force the
                // restart although IsNeedForceUpdate is false again.
                Rules("{'instance':{'1.0':{'sdkVersion':'v8'},'1.1':{'sdkVersion':'v8','forcedFor':['1.0']}}}");
                await AssertRestart(true);

                Rules(NewerModule);
                // Midnight today has already passed, so only the cafe-session condition holds the
                // restart back until the session is marked closed.
                Set(nameof(SettingsHelper.UpdateInTime), DateTime.Today);
                Set(nameof(SettingsHelper.UpdateWhenCafeSassionClosed), true);
                await AssertRestart(false);
                PluginContext.Operations.GetCafeSession().IsClosed = true;
                await AssertRestart(true);
            }
        }

        [Fact]
        public async Task Server_TakesTheUpdaterFlags_AndLogsItsLines()
        {
            // The output mixes two tagged lines with one JSON response line. The test expects the
            // tags logged again with [Main], WARN_MESSAGE shown as WARN, and
            // IsNeedUpdateMainPlugin taken from the response.
            var request = Updater("echo '[INFO] Checking'\necho '[WARN_MESSAGE] Look at the repository'\necho '" +
                Json("{'type':'Response','method':'CheckUpdates','data':{'type':'ConsoleAppDataCheckUpdateResponse','IsNeedUpdateMainPlugin':true}}") + "'");
            // The rules are empty, while the updater's response sets IsNeedUpdateMainPlugin, which
            // the test expects to find set.
            Rules("{}");
            Licence("OnlyServer");
            using (var service = new ServerUpdateService(_logger, new ConsoleAppHandler(_logger)))
            {
                Assert.True(await service.TryInit());
                await service.CheckUpdates();
            }
            Assert.True(SettingsHelper.IsNeedUpdateMainPlugin);
            Assert.False(SettingsHelper.IsNeedUpdateInstance);
            // The request the script saved is expected to carry the terminal's SDK version and the
            // plugin name.
            Assert.Contains("\"CurrentSdkVersion\":\"v8\"", File.ReadAllText(request));
            Assert.Contains("\"PluginName\":\"SamplePlugin\"", File.ReadAllText(request));
            Assert.Contains("[INFO][Main] Checking", Log);
            Assert.Contains("[WARN][Main] Look at the repository", Log);
        }

        [Fact]
        public async Task Server_WithoutAResponse_ChangesNothing()
        {
            // The script prints only an ERROR line and no response, so the flags are expected to
            // stay unset and the missing answer to be logged.
            Updater("echo '[ERROR] The repository is out of reach'");
            Rules("{}");
            Licence("All");
            using (var service = new ServerUpdateService(_logger, new ConsoleAppHandler(_logger)))
            {
                Assert.True(await service.TryInit());
                await service.CheckUpdates();
            }
            Assert.False(SettingsHelper.IsNeedUpdateMainPlugin);
            Assert.Contains("[ERROR][Main] The repository is out of reach", Log);
            Assert.Contains("The updater gave no answer", Log);
        }

        public void Dispose()
        {
            _server.Close();
            _licence?.Close();
        }
    }
}
