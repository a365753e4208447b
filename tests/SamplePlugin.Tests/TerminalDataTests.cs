/*
 * Checks what IikoHelper reports after a terminal is started with given log text and a partners
 * URL: SDK version, hardware id, front process id and dealer name. Each test may place a partners
 * page in the served folder, starts the terminal, then reads the helper's static properties and
 * the host's log file. The constructor serves a fresh folder on a free port before each test, and
 * Dispose closes that server.
 */
using System;
using System.IO;
using System.Net;
using Get.Front.SamplePlugin.Helpers;
using Xunit;
using static Get.Front.SamplePlugin.Tests.Infrastructure;

namespace Get.Front.SamplePlugin.Tests
{
    /// <summary>
    /// IikoHelper.SetProps on logs written the way the terminal writes them, and the partners page.
    /// </summary>
    public class TerminalDataTests : IDisposable
    {
        /// <summary>
        /// These two sessions differ only in start time, process id and hardware id, so when both
        /// are in one log the expected 200 and NEW-HWID show which session was taken.
        /// </summary>
        private const string OldSession = "2026-12-12 09.00.00 Front is started with /ParentProcessId=100 /Culture=ru-RU\nLicense crm id: 1234\nHardware id: OLD-HWID\n";
        private const string NewSession = "2026-12-13 09.00.00 Front is started with /ParentProcessId=200 /Culture=ru-RU\nLicense crm id: 1234\nHardware id: NEW-HWID\n";
        private readonly string _folder = NewFolder();
        private readonly string _partnersUrl;
        private readonly HttpListener _server;

        public TerminalDataTests()
        {
            var port = FreePort();
            _partnersUrl = $"http://127.0.0.1:{port}/partners";
            _server = RepositoryServer.Program.Start(_folder, port);
            // Tests put 1234.html here, matching the crm id 1234 in both sessions and the
            // /partners path of _partnersUrl.
            Directory.CreateDirectory(Path.Combine(_folder, "partners"));
        }

        [Fact]
        public void LogScan_TakesTheNewestSession()
        {
            File.WriteAllText(Path.Combine(_folder, "partners", "1234.html"), "<html><h1>Dealer one</h1><h1>Dealer two</h1></html>");
            StartTerminal(OldSession + "Cash server is ready\n" + NewSession + "Cash server is ready\n", _partnersUrl);
            // No SDK version is passed to StartTerminal here, yet v8 is expected; the next test
            // passes v5 and expects that instead.
            Assert.Equal("v8", IikoHelper.CurrentSdkVersion);
            Assert.Equal("NEW-HWID", IikoHelper.Hwid);
            Assert.Equal(200, IikoHelper.FrontProcessId);
            // The page has two h1 headings, and the first heading's text is expected.
            Assert.Equal("Dealer one", IikoHelper.DealerName);
        }

        [Fact]
        public void LogScan_FindsASessionAtTheStartOfTheFile_AndTheLowerCaseSdkLine()
        {
            // TrimEnd drops the final newline, so the session is the whole log with nothing before
            // or after it.
            StartTerminal(NewSession.TrimEnd('\n'), _partnersUrl, "v5");
            Assert.Equal("v5", IikoHelper.CurrentSdkVersion);
            Assert.Equal("NEW-HWID", IikoHelper.Hwid);
            Assert.Equal(200, IikoHelper.FrontProcessId);
        }

        [Fact]
        public void LogScan_WithoutEntries_LeavesThemUnset_AndNoDealerIsAsked()
        {
            var host = StartTerminal("Cash server is ready\n", _partnersUrl);
            Assert.Null(IikoHelper.Hwid);
            Assert.Equal(0, IikoHelper.FrontProcessId);
            Assert.Null(IikoHelper.DealerName);
            // With no hardware id, the dealer lookup is expected to stop with this log line, which
            // leaves DealerName null.
            Assert.Contains("Cannot get dealer info - hwid is null", File.ReadAllText(host.LogFile));
        }

        [Fact]
        public void DealerName_IsEmptyWithoutH1_AndUnsetWithoutAPage()
        {
            File.WriteAllText(Path.Combine(_folder, "partners", "1234.html"), "<html><p>No heading</p></html>");
            var host = StartTerminal(NewSession, _partnersUrl);
            // A page with no h1 gives an empty string, while a missing page below gives null, so
            // the two outcomes can be told apart.
            Assert.Equal("", IikoHelper.DealerName);
            Assert.Contains("Not a single node", File.ReadAllText(host.LogFile));

            File.Delete(Path.Combine(_folder, "partners", "1234.html"));
            host = StartTerminal(NewSession, _partnersUrl);
            Assert.Null(IikoHelper.DealerName);
            Assert.Contains("Status code 'NotFound'", File.ReadAllText(host.LogFile));
        }

        public void Dispose() => _server.Close();
    }
}
