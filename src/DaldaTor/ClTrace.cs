/*
 * Obsolete compatibility wrapper whose WriteLine overloads forward text to CLogger.Info; because
 * ClTrace is on CLogger's stack-walk exclusion list, the logged method is the caller of ClTrace.
 */
using System;

namespace DaldaTor
{
    [Obsolete("Utiliser à la place CLogger.Info|Warn|Error")]
    public class ClTrace
    {
        public static void StartSysLog(string Ip, string Name)
        {
        }

        public static void StopSysLog()
        {
        }

        public static void WriteSyslog(string text)
        {
        }

        public static void WriteLine(string text)
        {
            CLogger.Info(text);
        }

        public static void WriteLine(string strFormat, params object[] args)
        {
            string s;
            // The text reaches Info's params object[] overload with no arguments, so it is
            // formatted at most once, here.
            if (args.Length == 0) s = strFormat;
            else s = string.Format(strFormat, args);

            CLogger.Info(s);
        }

        public static void SendMail(string strFormat, params object[] args)
        {
        }
    }
}
