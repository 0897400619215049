/*
 * Runs the watchdog either as a Windows service or, when started interactively, as a console
 * program that waits for a key before stopping. Both paths share start and stop: start reads the
 * TWS server name on a background task and launches a plugin manager, and stop halts it if one
 * exists.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using TWS_AddOn;
using DaldaTor;

namespace TWS_AddOnService
{

    class Program
    {

        /// <summary>
        /// Runs before Main, so logging is configured before the first CLogger call.
        /// </summary>
        static Program()
        {
            CInit.InitializeNLog("Log_AddOnService.txt");
        }

        public const string ServiceName = "TWS AddOn Watchdog Service";

        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                CLogger.Info("Start Service *******************");
                using (var service = new Service())
                    ServiceBase.Run(service);
            }
            else
            {
                CLogger.Info("Start UserInteractive *******************");

                start(args);

                Console.WriteLine("Waiting...");
                Console.ReadKey(true);

                stop();
            }
        }
        


        /// <summary>
        /// Set by the background task in start; it stays null if that task threw or has not reached
        /// this point, which stop tolerates.
        /// </summary>
        private static CPluginManager _pluginManager = null;


        private static void start(string[] args)
        {
            // Runs on a background task, so OnStart returns promptly; an exception here, such as a
            // missing server name, is not rethrown to the caller.
            Task.Factory.StartNew(() =>
            {
                string TWSServerName;

                // if you debug mode in VS, the args cannot be passing to this method, so take it with below code
                if (args?.Length == 0)
                {
                    args = Environment.GetCommandLineArgs();
                    // GetCommandLineArgs puts the program path at index 0, so a length of 1 means
                    // no server name was given.
                    if (args?.Length == 1)
                    {
                        throw new Exception("You must pass TWS Server name in parameter");
                    }
                    TWSServerName = args[1];
                }
                else
                {
                    TWSServerName = args[0];
                }

                CLogger.Info("Start on TWS server " + TWSServerName);
                _pluginManager = new CPluginManager(TWSServerName);
                _pluginManager.Launch();
            });

        }

        private static void stop()
        {
            _pluginManager?.Stop();
            CLogger.Info("Service Stopped ******************");
        }

        #region Worker Class
        public class Service : ServiceBase
        {
            public Service()
            {
                ServiceName = Program.ServiceName;
            }

            protected override void OnStart(string[] args)
            {
                start(args);
            }

            protected override void OnStop()
            {
                CLogger.Info("Stopping Service");
                stop();
            }
        }
        #endregion

    }
}
