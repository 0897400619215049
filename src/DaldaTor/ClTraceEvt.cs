/*
 * Writes entries to a Windows event log that is configured once, in the static constructor, from
 * the appSettings keys EventLog, EventSource and EventLevel. Each WriteEvt call maps the entry
 * type to a level and writes only when that level does not exceed the configured one. When no log
 * name is configured, or setup failed, the EventLog instance stays null and calls write nothing.
 * Setup and write failures are reported through ClTrace.WriteLine, which logs them at Info level
 * via CLogger.
 */
using System;
using System.Diagnostics;

namespace DaldaTor
{
	public class ClTraceEvt
	{
		/// <summary>
		/// Instance EventLog
		/// </summary>
		private static EventLog m_EvtLog = null;

		private static String	Source = null;
		private static String	Name   = null;
		/// <summary>
		/// Highest entry level that is written: 0 Information, 1 Warning, 2 Error, 3 FailureAudit.
		/// A missing, non-numeric or out-of-range setting gives 0.
		/// </summary>
		private static int		Level  = 0;

		static ClTraceEvt()		
		{
			// Constructeur statique
			try
			{
				Name   = System.Configuration.ConfigurationSettings.AppSettings["EventLog"];
				Source = System.Configuration.ConfigurationSettings.AppSettings["EventSource"];

                String str = System.Configuration.ConfigurationSettings.AppSettings["EventLevel"];
				if (str == null) Level = 0; else
				{
					try
					{
						Level = Convert.ToInt32(str);	
					}
					catch
					{
						Level = 0;
					}
				}

				if (Name != null)
				{
					// Without an EventSource setting, the log name is also used as the source
					// name.
					if (Source == null) Source = Name;

					// Création de l'event log
					if(!EventLog.SourceExists(Source))
						EventLog.CreateEventSource(Source, Name);

					m_EvtLog        = new EventLog();
					m_EvtLog.Source = Source;
				}
			}
			catch(Exception e)
			{	// Suppresion des exceptions			
				ClTrace.WriteLine("ERROR: {0}",e.Message);
			}
		}

		public static void WriteEvt(string strFormat, EventLogEntryType type, params object[] args)
		{
            String	str;
			int		level = 0;

			try
			{
				switch(type)
				{
					case EventLogEntryType.Information: level = 0; break;
					case EventLogEntryType.Warning:     level = 1; break;
					case EventLogEntryType.Error:       level = 2; break;
					case EventLogEntryType.FailureAudit: level = 3; break;
				}
				// For example, with Level 1, Information and Warning entries are written but Error
				// entries are dropped; SuccessAudit has no case and so counts as level 0.
				if (level <= Level)
				{
					// Formatte la chaine
					str = string.Format(strFormat, args);

					// Log event
					if(m_EvtLog != null) 
                        m_EvtLog.WriteEntry(str, type);
				}
			}
			catch(Exception e)
			{	// Suppresion des exceptions
				ClTrace.WriteLine("ERROR: {0}",e.Message);
			}
		}

		public static void WriteEvt(string strFormat, EventLogEntryType type, int id, byte[] data, params object[] args)
		{
			String	str;
			int		level = 0;

			try
			{
				switch(type)
				{
					case EventLogEntryType.Information: level = 0; break;
					case EventLogEntryType.Warning:     level = 1; break;
					case EventLogEntryType.Error:       level = 2; break;
					case EventLogEntryType.FailureAudit: level = 3; break;
				}
				if (level <= Level)
				{
					// Formatte la chaine
					str = string.Format(strFormat, args);

                    // Log event
					if (m_EvtLog != null) 
                        m_EvtLog.WriteEntry(str, type, id, 0, data);
				}
			}
			catch(Exception e)
			{	// Suppresion des exceptions
				ClTrace.WriteLine("ERROR: {0}",e.Message);
			}
		}
	}
}
