/*
 * Static logging facade over NLog: each Debug, Info, Warn and Error entry point formats an
 * optional composite message, prefixes it with the calling method found by walking the stack past
 * the logging classes, and sends it to a named NLog logger. Loggers are cached per name in a
 * shared dictionary under a lock; when no name is given, the name is derived from the application
 * domain's friendly name. Two static switches gate output, one for Debug and Info and one for Warn
 * and Error. Each logging path ends in a try block whose catch discards the exception, so logging
 * does not throw into the caller. Error calls can also copy their text to the Windows event log
 * through ClTraceEvt.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DaldaTor
{
    public class CLogger
    {
        #region Fields

        /// <summary>
        /// Gates Debug and Info output, including Parameters, which logs through Info; static,
        /// shared by all threads, and set without locking.
        /// </summary>
        private static bool _rightLog = true;
        /// <summary>
        /// Gates Warn and Error output, including the optional event-log copy, independently of
        /// _rightLog.
        /// </summary>
        private static bool _rightErrorLog = true;
        /// <summary>
        /// Cache of NLog loggers keyed by logger name; read and written only inside
        /// lock(typeof(CLogger)) in getCurrentLogger(string).
        /// </summary>
        private static Dictionary<string, Logger> _loggers = new Dictionary<string, Logger>();

        #endregion Fields

        #region Properties

        public static bool RightLog
        {
            get { return _rightLog; }
            set { _rightLog = value; }
        }

        public static bool RightErrorLog
        {
            get { return _rightErrorLog; }
            set { _rightErrorLog = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Logs one Info line per non-null argument, giving its type name and each public
        /// property's value. For example, an object of type Point with X=1 and Y=2 gives "Point :
        /// X=1, Y=2, " with a trailing separator. Null arguments are skipped. The try wraps the
        /// whole loop, so an exception while reading any property, such as an indexer read with no
        /// index, silently stops logging for that argument and all later ones.
        /// </summary>
        public static void Parameters(params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    foreach (object o in parameters)
                    {
                        if (o != null)
                        {
                            Type t = o.GetType();

                            string s = t.Name + " : ";

                            foreach (PropertyInfo p in t.GetProperties())
                                s += p.Name + "=" + p.GetValue(o, null) + ", ";

                            // Binds to the params object[] overload of Info with no arguments, so
                            // the text is not passed through string.Format and braces in property
                            // values are kept as they are.
                            Info(s);
                        }
                    }
                }
            }
            catch { }
        }

        public static void Debug()
        {
            // The empty logger name makes getCurrentLogger fall back to the logger derived from
            // the application domain name.
            DebugLog(string.Empty, string.Empty, new string[0]);
        }

        /// <summary>
        /// Niveau "debogage" de log
        /// </summary>
        public static void Debug(string message, String[] args)
        {
            // A string[] argument binds here rather than to the params object[] overload, and its
            // items fill the {0}, {1} placeholders through DebugLog.
            try
            {
                DebugLog(string.Empty, message, args);
            }
            catch { }
        }

        /// <summary>
        /// Niveau "debogage" de log
        /// </summary>
        public static void Debug(string message, params object[] args)
        {
            try
            {
                if (RightLog)
                {
                    string method = getCurrentMethod();

                    Logger logger = getCurrentLogger();

                    // Formats only when arguments are present, so a message with literal braces is
                    // written unchanged when logged without arguments; e.g. ("{0} rows", 5) gives
                    // "5 rows".
                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    // The output has the shape "Class.Method()|text", with the caller found by
                    // getCurrentMethod.
                    logger.Debug(method + "|" + _message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Niveau "debogage" de log
        /// </summary>
        public static void DebugLog(string loggerName, string message, params string[] args)
        {
            try
            {
                if (RightLog)
                {
                    string method = getCurrentMethod();

                    // An empty or blank loggerName falls back to the logger derived from the
                    // application domain name.
                    Logger logger = getCurrentLogger(loggerName);

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    logger.Debug(method + "|" + _message);
                }
            }
            catch { }
        }

        public static void Info()
        {
            InfoLog(string.Empty, string.Empty, new string[0]);
        }

        /// <summary>
        /// Niveau "information" de log
        /// </summary>
        public static void Info(string message, String[] args)
        {
            try
            {
                InfoLog(string.Empty, message, args);
            }
            catch { }
        }

        /// <summary>
        /// Niveau "information" de log
        /// </summary>
        public static void Info(string message, params object[] args)
        {
            try
            {
                if (RightLog)
                {
                    string method = getCurrentMethod();

                    Logger logger = getCurrentLogger();

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    logger.Info(method + "|" + _message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Niveau "information" de log
        /// </summary>
        public static void InfoLog(string loggerName, string message, params string[] args)
        {
            try
            {
                if (RightLog)
                {
                    string method = getCurrentMethod();

                    Logger logger = getCurrentLogger(loggerName);

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    logger.Info(method + "|" + _message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Niveau "avertissement" de log
        /// </summary>
        public static void Warn(string message, params object[] args)
        {
            try
            {
                if (RightErrorLog)
                {
                    string method = getCurrentMethod();

                    Logger logger = getCurrentLogger();

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    // Warnings and errors use " : " between the method and the text, unlike the
                    // "|" used by Debug and Info.
                    logger.Warn(method + " : " + _message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Niveau "avertissement" de log
        /// </summary>
        public static void WarnLog(string loggerName, string message, params string[] args)
        {
            try
            {
                if (RightErrorLog)
                {
                    string method = getCurrentMethod();

                    Logger logger = getCurrentLogger(loggerName);

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    logger.Warn(method + " : " + _message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void Error(Exception exception)
        {
            // Passing false as a bool binds to the overload that takes isEventLog, so nothing is
            // written to the event log.
            ErrorLog(null, exception, null, false);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void Error(Exception exception, bool isEventLog)
        {
            ErrorLog(null, exception, null, isEventLog);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void ErrorLog(string loggerName, Exception exception)
        {
            ErrorLog(loggerName, exception, null, new string[0]);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void Error(string message, params string[] args)
        {
            ErrorLog(null, null, message, args);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void ErrorLog(string loggerName, string message, params string[] args)
        {
            ErrorLog(loggerName, null, message, args);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void Error(Exception exception, string message, params string[] args)
        {
            ErrorLog(null, exception, message, args);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void ErrorLog(string loggerName, Exception exception, string message, params string[] args)
        {
            ErrorLog(loggerName, exception, message, false, args);
        }

        /// <summary>
        /// Niveau "erreur" de log
        /// </summary>
        public static void ErrorLog(string loggerName, Exception exception, string message, bool isEventLog = false, params string[] args)
        {
            try
            {
                if (RightErrorLog)
                {
                    if (exception != null)
                        message = (string.IsNullOrEmpty(message)) ? GetExceptionMessage(exception) : message + Environment.NewLine + GetExceptionMessage(exception);

                    string method = getCurrentMethod();

                    Logger logger = null;

                    if (string.IsNullOrEmpty(loggerName))
                        logger = getCurrentLogger();
                    else
                        logger = getCurrentLogger(loggerName);

                    string _message = (args != null && args.Length > 0) ? string.Format(message, args) : message;

                    logger.Error(method + " : " + _message);

                    // When requested, the same text plus the exception's source and stack trace is
                    // written as an Error entry through ClTraceEvt, which applies its own level
                    // filter.
                    if (isEventLog)
                        ClTraceEvt.WriteEvt(method + " : " + _message + Environment.NewLine + exception.Source + Environment.NewLine + exception.StackTrace, EventLogEntryType.Error);
                }
            }
            catch { }
        }

        /// <summary>
        /// Joins the message, the first inner exception's message only (deeper nesting is not
        /// walked), the source and the stack trace, each on its own line and each omitted when
        /// empty; a null exception gives an empty string.
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            string message = "";

            if (ex != null)
            {
                message = ex.Message;

                if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
                    message += Environment.NewLine + "InnerException: " + ex.InnerException.Message;

                if (!string.IsNullOrEmpty(ex.Source))
                    message += Environment.NewLine + "Source: " + ex.Source;

                if (!string.IsNullOrEmpty(ex.StackTrace))
                    message += Environment.NewLine + "StackTrace: " + ex.StackTrace;
            }

            return message;
        }

        /// <summary>
        /// Derives a logger name from the application domain's friendly name, with every ".exe" in
        /// it removed.
        /// </summary>
        private static Logger getCurrentLogger()
        {
            lock (typeof(CLogger))
            {
                string loggerName = AppDomain.CurrentDomain.FriendlyName;

                loggerName = loggerName.Replace(".exe", "");

                // Pour les applications SELDAREX, on extrait le nom du service pour le logger
                Match match = Regex.Match(loggerName, "(SELDAREX_[a-zA-Z0-9]+)-");

                // For a name like "SELDAREX_Billing-Host", group 1 captures "SELDAREX_Billing". A
                // failed match leaves group 1 with no captures, so names without that prefix and a
                // following hyphen are used whole.
                if (match != null && match.Groups.Count > 1 && match.Groups[1].Captures.Count > 0)
                    loggerName = match.Groups[1].Captures[0].Value;

                // Calling the named overload re-enters lock(typeof(CLogger)) on the same thread,
                // which Monitor allows because its locks are reentrant.
                return getCurrentLogger(loggerName);
            }
        }

        /// <summary>
        /// Returns one cached Logger per name, creating it with LogManager.GetLogger on first use.
        /// A blank name delegates to the parameterless overload, which calls back here with the
        /// derived name.
        /// </summary>
        private static Logger getCurrentLogger(string loggerName)
        {
            if (string.IsNullOrWhiteSpace(loggerName))
                return getCurrentLogger();

            lock (typeof(CLogger))
            {
                if (!_loggers.ContainsKey(loggerName))
                {
                    Logger l = LogManager.GetLogger(loggerName);

                    _loggers.Add(loggerName, l);
                }

                return _loggers[loggerName];
            }
        }

        /// <summary>
        /// Returns "Class.Method()" for the first stack frame outside the logging classes. Frame 0
        /// is this method and frame 1 is the logging method that called it, so the walk starts at 2
        /// and continues while the frame's declaring type is CLogger, ClTrace or CExceptionManager.
        /// For example, user code → Error(message) → ErrorLog(4 args) → ErrorLog(5 args) → here
        /// skips frames 2 and 3 and reports the user method at frame 4.
        /// </summary>
        private static string getCurrentMethod()
        {
            string[] exclusions = new string[]{ "CLogger", "ClTrace", "CExceptionManager"};

            StackFrame sf = null;
            int step = 2;

            do
            {
                sf = new StackFrame(step);
                step++;
            }
            while (exclusions.Contains(sf.GetMethod().DeclaringType.Name));

            MethodBase mb = sf.GetMethod();

            return mb.DeclaringType.Name + "." + mb.Name + "()";
        }

        #endregion Methods
    }
}
