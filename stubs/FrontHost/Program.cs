// Stand-in for the iikoFront terminal, a console program: FrontHost.exe <plugin folder> [storage folder] [host data json].
// Like the terminal, its own process writes the cash-server log lines that the plug-in reads (crm id, HWID,
// /ParentProcessId) and runs the plug-in in a process of its own, which it starts again when the plug-in goes down
// (the Restart button ends in REBOOT!). A typed number presses that button; q disposes the plug-in and quits.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FrontHost
{
    public static class Program
    {
        private static volatile Process _plugin;
        private static volatile bool _quitting;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: FrontHost.exe <plugin folder> [storage folder] [host data json]");
                return 2;
            }
            if (args[0] == "--plugin")
                return RunPlugin(args[1], args[2], args[3]);

            var appBase = AppDomain.CurrentDomain.BaseDirectory;
            var pluginDir = Path.GetFullPath(args[0]);
            var storageDir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(appBase, "storage"));
            var hostDataFile = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(appBase, "host.json"));
            WriteCashServerLog(storageDir, HostData.Load(hostDataFile));

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "q")
                    Send(line);
                _quitting = true;
                Send("q");
            }) { IsBackground = true }.Start();

            while (true)
            {
                _plugin = Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location,
                    $"--plugin \"{pluginDir}\" \"{storageDir}\" \"{hostDataFile}\"") { UseShellExecute = false, RedirectStandardInput = true });
                if (_quitting)
                    Send("q");
                _plugin.WaitForExit();
                if (_quitting || _plugin.ExitCode == 0)
                    return 0;
                Console.WriteLine($"The plug-in went down (exit code {_plugin.ExitCode}), starting it again");
            }
        }

        private static void Send(string line)
        {
            try
            {
                _plugin?.StandardInput.WriteLine(line);
            }
            catch (IOException)
            {
                // The plug-in's process is going down; the next one gets the next line.
            }
        }

        private static void WriteCashServerLog(string storageDir, HostData data)
        {
            var logFile = Path.Combine(storageDir, "CashServer", "Logs", "cash-server.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            File.AppendAllLines(logFile, new[]
            {
                $"{DateTime.Now:yyyy-MM-dd HH.mm.ss} Front is started with /ParentProcessId={Process.GetCurrentProcess().Id} /Culture={data.TerminalSettings.UICulture}",
                $"License crm id: {data.Restaurant.CrmId}",
                $"Hardware id: {data.Hwid}"
            });
        }

        private static int RunPlugin(string pluginDir, string storageDir, string hostDataFile)
        {
            var host = new Host(pluginDir, storageDir, HostData.Load(hostDataFile));
            Console.WriteLine($"Starting the plug-in of '{pluginDir}', its log: {host.LogFile}");
            host.Start(reason =>
            {
                Console.WriteLine($"The plug-in shut down: {reason}");
                Environment.Exit(0);
            });
            Console.WriteLine("Buttons (type a number to press one, q to stop):");
            host.PrintButtons();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "q")
            {
                if (int.TryParse(line.Trim(), out var number))
                    host.Press(number);
                host.PrintButtons();
            }

            host.Stop();
            Console.WriteLine("The plug-in is stopped");
            return 0;
        }
    }
}
