/*
 * Sets up NLog to write Info-level and higher messages as CSV rows (time, level, message) to a
 * file in the application's base directory. Writes go through an asynchronous wrapper, and the
 * file is archived once it passes 10 MB, keeping up to 15 rolled files. ChangeLogLevel only takes
 * effect after InitializeNLog has created the file target.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using System.IO;

namespace TWS_AddOnService
{
    public class CInit
    {
        /// <summary>
        /// Shared by both methods; it stays null until InitializeNLog assigns it, and
        /// ChangeLogLevel checks for that.
        /// </summary>
        private static FileTarget _logFileTarget = null;

        public static void InitializeNLog(string fileName)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                string log_filename = Path.Combine(path, fileName);

                _logFileTarget = new FileTarget()
                {
                    FileName = log_filename,
                    Layout = new CsvLayout()
                    {
                        Columns =
                        {
                            new CsvColumn("Time", "${longdate}"),
                            new CsvColumn("Level", "${level}"),
                            new CsvColumn("Message", "${message}"),
                        }
                    },
                    ArchiveNumbering = ArchiveNumberingMode.Rolling,
                    MaxArchiveFiles = 15,
                    ArchiveAboveSize = 10485760, // in bytes
                };

                SimpleConfigurator.ConfigureForTargetLogging(new AsyncTargetWrapper(_logFileTarget), LogLevel.Info);
            }
            catch (Exception exc)
            {
                // Errors are only printed to the console, so logging stays unconfigured.
                Console.WriteLine(exc.Message);
            }


        }

        public static void ChangeLogLevel(LogLevel logLevel)
        {
            // Reconfigures with the bare file target, without the asynchronous wrapper used at
            // startup.
            if (_logFileTarget != null)
                SimpleConfigurator.ConfigureForTargetLogging(_logFileTarget, logLevel);
        }
    }
}
