/*
 * Starts every executable found in a Plugins folder under the application base directory, passing
 * each one the TWS server name as its only argument. A background watchdog thread then polls the
 * started processes every RelaunchDelay milliseconds and starts again any that has exited. Stop
 * signals the shared stop event, waits for the watchdog to end, and only then kills the plug-ins
 * that are still running. Both threads read and write the same path-to-process dictionary.
 */
using DaldaTor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TWS_AddOn
{
    public class CPluginManager
    {
        #region Fields

        // pause before a plug-in that exited is started again, in ms
        private const int RelaunchDelay = 2000;

        /// <summary>
        /// Given to each plug-in as its single command-line argument.
        /// </summary>
        private readonly string _twsServerName;
        /// <summary>
        /// Keyed by the full path returned by Directory.GetFiles; each value is the latest process
        /// started for that path.
        /// </summary>
        private readonly Dictionary<string, Process> _plugins = new Dictionary<string, Process>();
        /// <summary>
        /// A manual-reset event stays signaled once Set, so the watchdog loop ends at its next wait
        /// and does not resume.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _watchdog = null;

        #endregion Fields

        public CPluginManager(string twsServerName)
        {
            _twsServerName = twsServerName;
        }

        #region Methods

        public void Launch()
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
                // A missing folder is treated the same as an empty one instead of letting GetFiles
                // throw.
                string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.exe") : new string[0];

                if (files.Length == 0)
                {
                    CLogger.Warn("No plug-in in {0}", folder);
                    // Returning here leaves _watchdog null, which Stop's null-conditional Join
                    // allows for.
                    return;
                }

                foreach (string file in files)
                    startPlugin(file);

                _watchdog = new Thread(watch) { IsBackground = true };
                _watchdog.Start();
            }
            catch (Exception exc)
            {
                CLogger.Error(exc);
            }
        }

        public void Stop()
        {
            // The watchdog is joined before any kill, so it cannot relaunch a plug-in while this
            // loop is ending them.
            _stopEvent.Set();
            _watchdog?.Join();

            foreach (KeyValuePair<string, Process> plugin in _plugins)
            {
                // Each plug-in has its own try, so one failed kill is logged and the rest are
                // still stopped.
                try
                {
                    if (!plugin.Value.HasExited)
                    {
                        plugin.Value.Kill();
                        plugin.Value.WaitForExit();
                        CLogger.Info("Plug-in {0} stopped", Path.GetFileName(plugin.Key));
                    }
                }
                catch (Exception exc)
                {
                    CLogger.Error(exc);
                }
            }
        }

        private void startPlugin(string file)
        {
            try
            {
                Process process = Process.Start(new ProcessStartInfo(file, _twsServerName) { UseShellExecute = false });
                // Only a successful start records the file, so a file that fails on its first
                // start is never retried; a failed relaunch leaves the exited process in place,
                // and it is retried on the next poll.
                _plugins[file] = process;
                CLogger.Info("Plug-in {0} started, process id {1}", Path.GetFileName(file), process.Id);
            }
            catch (Exception exc)
            {
                CLogger.Error(exc);
            }
        }

        private void watch()
        {
            // WaitOne returns false after each 2000 ms timeout, so the loop polls; it returns true
            // as soon as Stop sets the event, which ends the thread.
            while (!_stopEvent.WaitOne(RelaunchDelay))
            {
                // Iterating over a copy of the keys means that replacing an entry in startPlugin
                // does not disturb the enumeration.
                foreach (string file in new List<string>(_plugins.Keys))
                {
                    if (_plugins[file].HasExited)
                    {
                        CLogger.Warn("Plug-in {0} exited with code {1}, relaunch", Path.GetFileName(file), _plugins[file].ExitCode);
                        startPlugin(file);
                    }
                }
            }
        }

        #endregion Methods
    }
}
