/*
 * End-to-end tests for the add-on service and CPluginManager that use shell-script plug-ins, so
 * they need a Unix-like system with Mono, chmod, kill and /proc. The helpers poll for a condition
 * with a timeout, read files that other processes may still be writing, and create executable
 * scripts named .exe. The tests cover four cases: the service passing its argument to plug-ins and
 * ending them when it stops, relaunch after a plug-in exits, a missing Plugins folder, and the CSV
 * file written by NLog.
 */
using DaldaTor;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TWS_AddOn;
using TWS_AddOnService;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        private static readonly string _baseFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Checks every 100 ms; the test fails through the assertion once 60 seconds pass without
        /// the condition becoming true.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();

            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A missing file reads as empty, and the share flags let the read succeed while another
        /// process still holds the file open for writing.
        /// </summary>
        private static string read(string file)
        {
            if (!File.Exists(file))
                return "";

            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        private static void writePlugin(string folder, string name, string script)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), "#!/bin/sh\n" + script + "\n");
            // Waiting for chmod ensures the run bit is set before any caller tries to start the
            // script.
            Process.Start("chmod", "+x " + Path.Combine(folder, name)).WaitForExit();
        }

        [Fact]
        public void ServiceStartsPluginsAndStopsThem()
        {
            // A fresh folder holding copies of the service and its two libraries becomes the
            // service's base directory, so its Plugins folder and log file are created there.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string args = Path.Combine(folder, "args.txt"), log = Path.Combine(folder, "Log_AddOnService.txt"), lockFile = Path.Combine(folder, "service.lock");

            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "TWS_AddOnService.exe", "DaldaTor.dll", "NLog.dll" })
                File.Copy(Path.Combine(_baseFolder, file), Path.Combine(folder, file));
            // The script records its first argument and its own pid; exec keeps that pid for
            // sleep, so the recorded pid is the live plug-in until it is killed.
            writePlugin(Path.Combine(folder, "Plugins"), "plugin.exe", "echo \"$1 $$\" > " + args + "\nexec sleep 300");

            // With --no-daemon, mono-service stays in the foreground and writes its pid to the
            // lock file named by -l, which the test later reads to stop it.
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock TWS_AddOnService.exe SRV-TEST") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                // The trailing newline shows that the plug-in's line is complete before it is
                // split.
                waitFor(() => read(args).EndsWith("\n") && read(lockFile) != "" && read(log).Contains("Start on TWS server SRV-TEST"));
                string[] plugin = read(args).Trim().Split(' ');
                Assert.Equal("SRV-TEST", plugin[0]);

                // Killing the pid from the lock file stops the service; once it has exited, the
                // plug-in's /proc entry must be gone as well.
                Process.Start("kill", read(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(60000));
                Assert.False(Directory.Exists("/proc/" + plugin[1]));
            }
            finally
            {
                // Keeps a failed assertion from leaving the service running.
                if (!service.HasExited)
                    service.Kill();
            }
        }

        [Fact]
        public void PluginThatExitsIsStartedAgain()
        {
            // CPluginManager looks under the application base directory, so the plug-ins go into
            // the test's own Plugins folder; deleting runs.txt makes the count start from zero.
            string plugins = Path.Combine(_baseFolder, "Plugins"), runs = Path.Combine(_baseFolder, "runs.txt");
            File.Delete(runs);
            // This plug-in appends one line and exits, so the watchdog relaunches it after about
            // two seconds.
            writePlugin(plugins, "once.exe", "echo \"$1\" >> " + runs);
            // no run bit: fails to start, the others start all the same
            File.WriteAllText(Path.Combine(plugins, "broken.exe"), "");

            CPluginManager manager = new CPluginManager("SRV-RELAUNCH");
            try
            {
                manager.Launch();
                // Two appended lines give "SRV-RELAUNCH\nSRV-RELAUNCH\n", which splits into three
                // pieces, so more than two pieces means at least one relaunch happened.
                waitFor(() => read(runs).Split('\n').Length > 2);
            }
            finally
            {
                manager.Stop();
                // Deleting the folder matters because MissingPluginsFolderStartsNothing expects no
                // Plugins folder in this same base directory.
                Directory.Delete(plugins, true);
            }
            Assert.StartsWith("SRV-RELAUNCH\nSRV-RELAUNCH\n", read(runs));
        }

        [Fact]
        public void MissingPluginsFolderStartsNothing()
        {
            MemoryTarget target = new MemoryTarget { Layout = "${message}" };
            SimpleConfigurator.ConfigureForTargetLogging(target, LogLevel.Debug);

            CPluginManager manager = new CPluginManager("SRV-NONE");
            manager.Launch();
            manager.Stop();

            // Exactly one entry is expected: Launch's warning. Stop, with no watchdog and no
            // plug-ins, adds nothing.
            Assert.Equal(new[] { "CPluginManager.Launch() : No plug-in in " + Path.Combine(_baseFolder, "Plugins") }, target.Logs);
        }

        [Fact]
        public void InitializeNLogWritesCsvInBaseFolder()
        {
            string log = Path.Combine(_baseFolder, "Log_Tests.txt");
            File.Delete(log);

            // The assertions expect a CSV header, then the Info line; the first Debug line is
            // dropped until ChangeLogLevel lowers the level to Debug.
            CInit.InitializeNLog("Log_Tests.txt");
            CLogger.Info("info line");
            CLogger.Debug("hidden line");
            LogManager.Flush();
            CInit.ChangeLogLevel(LogLevel.Debug);
            CLogger.Debug("debug line");

            string[] lines = read(log).Trim().Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.Equal("Time,Level,Message", lines[0]);
            Assert.EndsWith(",Info,ServiceTests.InitializeNLogWritesCsvInBaseFolder()|info line", lines[1]);
            Assert.EndsWith(",Debug,ServiceTests.InitializeNLogWritesCsvInBaseFolder()|debug line", lines[2]);
        }
    }
}
