/*
 * End-to-end tests that start FrontHost.exe on a fresh copy of the built plug-in folder, press
 * console keys and assert on the console lines and the plug-in log. The presses match the menu as
 * the tests read it: 1 Restart, 2 Check updates, 3 Update settings, 4 Выполнить. Most tests use
 * settings with UpdaterType None; the others serve rules and zips through RepositoryServer.Program
 * on a free port.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using static Get.Front.SamplePlugin.Tests.Infrastructure;

namespace Get.Front.SamplePlugin.Tests
{
    /// <summary>
    /// The jobs, through FrontHost.exe as a person runs them: start, the buttons, restart and stop.
    /// </summary>
    public class JobTests
    {
        private const string NoUpdates = "{'UpdaterType':'None','PartnersUrl':'http://127.0.0.1:9/partners'}";

        [Fact]
        public void Start_WithoutUpdates_LoadsTheModuleAndShowsStarted()
        {
            using (var front = new FrontHostProcess(NewPluginFolder(NoUpdates)))
            {
                // The buttons are awaited in the order the console prints them, and the
                // notification only after them; a different order would make WaitFor miss lines it
                // has already consumed.
                front.WaitFor("Button added: SamplePlugin: Restart");
                front.WaitFor("Button added: SamplePlugin: Check updates");
                front.WaitFor("Button added: SamplePlugin: Update settings");
                front.WaitFor("Button added: SamplePlugin: Выполнить");
                front.WaitFor("Notification [SamplePlugin]: SamplePlugin Started!");
                // The text is matched exactly as the plug-in writes it, spelling included.
                Assert.Contains("Using instsnce[1.0.0.0] from 'instance_1.0'", front.PluginLog);
            }
        }

        [Fact]
        public void Execute_RunsTheModule()
        {
            using (var front = new FrontHostProcess(NewPluginFolder(NoUpdates)))
            {
                // The key is pressed only after the fourth button is listed, so the menu entry
                // exists when FrontHost reads it.
                front.WaitFor("[4] SamplePlugin: Выполнить");
                front.Press("4");
                // The module's Execute shows its name and assembly version, here 1.0.0.0.
                front.WaitFor("Notification [SampleInstance]: SampleInstance 1.0.0.0 is executed");
            }
        }

        [Fact]
        public void CheckUpdates_WithoutUpdates_ShowsSuccess()
        {
            using (var front = new FrontHostProcess(NewPluginFolder(NoUpdates)))
            {
                front.WaitFor("[4] SamplePlugin: Выполнить");
                front.Press("2");
                // With UpdaterType None the check still ends in a success popup.
                front.WaitFor("Popup: Check updates / Success");
            }
        }

        [Fact]
        public void UpdateSettings_ReadsTheFileAgain()
        {
            var pluginFolder = NewPluginFolder(NoUpdates);
            using (var front = new FrontHostProcess(pluginFolder))
            {
                front.WaitFor("[4] SamplePlugin: Выполнить");
                // The broken file is written after startup, so only the press of 3 reads it.
                File.WriteAllText(Path.Combine(pluginFolder, "settings.json"), "{ broken");
                front.Press("3");
                // The [3] line awaited at startup was already consumed together with [4], so this
                // match is the menu printed again after the press, which shows that the press has
                // been handled.
                front.WaitFor("[3] SamplePlugin: Update settings");
                Assert.DoesNotContain("Popup", front.Seen);
                Assert.Contains("JsonReaderException", front.PluginLog);

                // Valid settings again, so the next press of 3 ends in success.
                File.WriteAllText(Path.Combine(pluginFolder, "settings.json"), Json(NoUpdates));
                front.Press("3");
                front.WaitFor("/ Success");
            }
        }

        [Fact]
        public void Restart_DisposesThePluginAndTheTerminalStartsItAgain()
        {
            using (var front = new FrontHostProcess(NewPluginFolder(NoUpdates)))
            {
                front.WaitFor("SamplePlugin Started!");
                front.Press("1");
                front.WaitFor("Popup: Restart / Success");
                // Restart disposes the plug-in and FrontHost loads it again, so a second Started
                // notification follows.
                front.WaitFor("The plug-in went down");
                front.WaitFor("SamplePlugin Started!");
                Assert.Equal(0, front.Quit());
                Assert.Contains("[WARN][Main] Is reboot", front.PluginLog);
                // The restart is logged as a warning, while the text REBOOT! is not logged.
                Assert.DoesNotContain("REBOOT!", front.PluginLog);
            }
        }

        [Fact]
        public void Stop_DisposesThePlugin()
        {
            using (var front = new FrontHostProcess(NewPluginFolder(NoUpdates)))
            {
                front.WaitFor("SamplePlugin Started!");
                Assert.Equal(0, front.Quit());
                Assert.Contains("Dispose plugin.", front.PluginLog);
            }
        }

        [Theory]
        [InlineData("Repository")]
        [InlineData("Server")]
        public void Start_WithTheRefusingLicenceService_StaysAtThreeButtons(string updaterType)
        {
            var port = FreePort();
            var url = $"http://127.0.0.1:{port}";
            // The using blocks dispose in reverse order, so FrontHost is stopped before the
            // server.
            using (RepositoryServer.Program.Start(Path.Combine(Root, "stubs", "RepositoryServer", "www"), port))
            using (var front = new FrontHostProcess(NewPluginFolder($"{{'UpdaterType':'{updaterType}','PluginPathUrl':'{url}/Plugins/SamplePlugin'," +
                $"'RulesUrl':'{url}/Plugins/SamplePlugin/rules.json','PartnersUrl':'{url}/partners','CheckLicenseUrl':'{url}/license'}}")))
            {
                front.WaitFor("[3] SamplePlugin: Update settings");
                front.Press("2");
                front.WaitFor("Popup: Check updates / Success");
                Assert.Equal(0, front.Quit());
                // Without a licence the fourth button, Выполнить, is never added.
                Assert.DoesNotContain("Выполнить", front.Seen);
                var log = front.PluginLog;
                Assert.Contains("HWID '5F3A-22B1-90CC-7D41'", log);
                Assert.Contains("dealer 'Sample dealer'", log);
                Assert.Contains("Response [Forbidden]", log);
                Assert.Contains("is not licensed: updates are not checked", log);
                Assert.DoesNotContain("Process has exited", log);
            }
        }

        [Fact]
        public void Stop_WithAPendingMainPluginUpdate_HandsItToTheUpdater()
        {
            var repository = NewFolder();
            // The rules mark main 1.0 as deprecated with update to 1.1, and list instance 1.0 for
            // SDK v8; the zip is named after the plug-in and version 1.1 so that the update check
            // can find it.
            File.WriteAllText(Path.Combine(repository, "rules.json"), Json("{'main':{'1.0':{'depricated':true,'updateTo':'1.1'}}," +
                "'instance':{'1.0':{'sdkVersion':'v8'}}}"));
            Zip(Path.Combine(repository, "SamplePlugin_1.1.zip"), "SamplePlugin-1.1.txt", "1.1");
            var port = FreePort();
            var url = $"http://127.0.0.1:{port}";
            using (RepositoryServer.Program.Start(repository, port))
            using (StartLicenceService("All", out var licenceUrl))
            {
                var pluginFolder = NewPluginFolder($"{{'UpdaterType':'Repository','PluginPathUrl':'{url}','RulesUrl':'{url}/rules.json'," +
                    $"'PartnersUrl':'{url}/partners','CheckLicenseUrl':'{licenceUrl}','UpdateWhenCafeSassionClosed':true}}");
                using (var front = new FrontHostProcess(pluginFolder))
                {
                    front.WaitFor("SamplePlugin Started!");
                    // The pending main update has already been downloaded into the plug-in folder
                    // while the plug-in runs.
                    Assert.True(File.Exists(Path.Combine(pluginFolder, "SamplePlugin_1.1.zip")));
                    Assert.Equal(0, front.Quit());
                    Assert.Contains("Dispose plugin - main plugin update started.", front.PluginLog);
                    Assert.Contains("Main plugin update is started", front.PluginLog);
                }

                // The entry of SamplePlugin_1.1.zip is expected unpacked into the plug-in folder
                // after FrontHost exits.
                var unpacked = Path.Combine(pluginFolder, "SamplePlugin-1.1.txt");
                // The unpacking runs outside FrontHost after it has exited, so the file is polled
                // for: 60 tries of 500 ms give up to 30 seconds.
                for (var i = 0; i < 60 && !File.Exists(unpacked); i++)
                    Thread.Sleep(500);
                Assert.True(File.Exists(unpacked), "The updater did not unpack the main plug-in");
            }
        }
    }
}
