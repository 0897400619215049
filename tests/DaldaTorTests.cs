/*
 * Tests the DaldaTor logging helpers by sending NLog output to an in-memory target and comparing
 * the captured lines with the text each call should produce. A second class points Mono's EventLog
 * at a temporary folder and searches the files written there. NLog's configuration is global, so
 * test parallelization is turned off for the whole assembly.
 */
using DaldaTor;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// NLog's configuration is global: no test runs beside another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CLoggerTests
    {
        /// <summary>
        /// Each captured entry has the form logger|level|message, so the tests can compare whole
        /// lines or split out the level.
        /// </summary>
        private readonly MemoryTarget _target = new MemoryTarget { Layout = "${logger}|${level}|${message}" };
        /// <summary>
        /// This is the logger name the tests expect by default: for example, a friendly name of
        /// "Tests.exe" gives "Tests".
        /// </summary>
        private readonly string _logger = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets an empty target and starts
        /// with both static switches turned on.
        /// </summary>
        public CLoggerTests()
        {
            CLogger.RightLog = CLogger.RightErrorLog = true;
            SimpleConfigurator.ConfigureForTargetLogging(_target, LogLevel.Debug);
        }

        [Fact]
        public void LevelsWriteMethodAndFormattedMessage()
        {
            CLogger.Debug("debug {0}", 1);
            CLogger.Info("info {0}", 2);
            CLogger.Warn("warn {0}", 3);
            CLogger.Error("error {0}", "4");
            CLogger.InfoLog("Named", "named {0}", "5");
            CLogger.ErrorLog("Named", "named error");

            // These expectations show the calling "Class.Method()" put before the text, joined by
            // "|" for Debug and Info and by " : " for Warn and Error; InfoLog and ErrorLog take
            // the logger name first.
            string m = "CLoggerTests.LevelsWriteMethodAndFormattedMessage()";
            Assert.Equal(new[] { $"{_logger}|Debug|{m}|debug 1", $"{_logger}|Info|{m}|info 2", $"{_logger}|Warn|{m} : warn 3",
                $"{_logger}|Error|{m} : error 4", $"Named|Info|{m}|named 5", $"Named|Error|{m} : named error" }, _target.Logs);
        }

        [Fact]
        public void RightsSilenceTheirLevels()
        {
            // Traced: with RightLog off, only Warn gets through; then with RightErrorLog off, only
            // Info does. RightLog therefore gates Debug and Info, and RightErrorLog gates Warn and
            // Error.
            CLogger.RightLog = false;
            CLogger.Debug("debug");
            CLogger.Info("info");
            CLogger.Warn("warn");
            CLogger.RightLog = true;
            CLogger.RightErrorLog = false;
            CLogger.Info("info");
            CLogger.Warn("warn");
            CLogger.Error(new Exception("error"));
            CLogger.RightErrorLog = true;

            Assert.Equal(new[] { "Warn", "Info" }, _target.Logs.Select(l => l.Split('|')[1]));
        }

        [Fact]
        public void ErrorWritesExceptionAndInnerException()
        {
            // The expected text is the outer message, a newline, then "InnerException: " and the
            // inner message.
            CLogger.Error(new Exception("outer", new Exception("inner")));

            Assert.Equal($"{_logger}|Error|CLoggerTests.ErrorWritesExceptionAndInnerException() : outer{Environment.NewLine}InnerException: inner", _target.Logs.Single());
        }

        [Fact]
        public void ParametersWritesProperties()
        {
            // The expected output is the type's Name, which keeps the generic arity marker, then
            // each property as Name=Value followed by ", ", including after the last.
            CLogger.Parameters(new KeyValuePair<string, int>("a", 1));

            Assert.Equal($"{_logger}|Info|CLoggerTests.ParametersWritesProperties()|KeyValuePair`2 : Key=a, Value=1, ", _target.Logs.Single());
        }

        [Fact]
        public void TooFewArgsWriteNothing()
        {
            // Only one argument is given for two placeholders; the test expects no entry to be
            // written and no exception to escape.
            CLogger.Info("{0} {1}", "a");
            CLogger.Warn("{0} {1}", "a");

            Assert.Empty(_target.Logs);
        }

#pragma warning disable CS0618
        [Fact]
        public void ClTraceWriteLineReachesInfo()
        {
            ClTrace.WriteLine("plain");
            ClTrace.WriteLine("{0}-{1}", 1, 2);

            string m = "CLoggerTests.ClTraceWriteLineReachesInfo()";
            // Both WriteLine overloads are expected at Info level, with the format arguments
            // already applied.
            Assert.Equal(new[] { $"{_logger}|Info|{m}|plain", $"{_logger}|Info|{m}|1-2" }, _target.Logs);
        }
#pragma warning restore CS0618
    }

    public class ClTraceEvtTests
    {
        /// <summary>
        /// Adding the process id keeps the event-log store of each test run apart from the others.
        /// </summary>
        private static readonly string _folder = Path.Combine(Path.GetTempPath(), "DaldaTorEventLog" + Process.GetCurrentProcess().Id);

        static ClTraceEvtTests()
        {
            // read by Mono's EventLog when ClTraceEvt is first touched
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _folder);
        }

        /// <summary>
        /// Searches every file under the store recursively and returns true if any of them contains
        /// the text.
        /// </summary>
        private static bool eventLogHolds(string text)
        {
            return Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains(text));
        }

        [Fact]
        public void ErrorsUpToEventLevelReachTheEventLog()
        {
            // GUID texts cannot match entries left by other writes.
            string error = Guid.NewGuid().ToString(), audit = Guid.NewGuid().ToString();

            // The assertions expect the Error entry written with true to reach the event log and
            // the FailureAudit entry to stay out of it.
            CLogger.Error(new Exception(error), true);
            ClTraceEvt.WriteEvt(audit, EventLogEntryType.FailureAudit);

            Assert.True(eventLogHolds(error));
            Assert.False(eventLogHolds(audit));
        }
    }
}
