/*
 * Writes each message to the console and to the Windows event log under the "TordaRia" source; the
 * static constructor registers that source if it is missing, and null messages are dropped
 * silently.
 */
using System;
using System.Diagnostics;

namespace TordaRia
{
    static class Logger
    {
		private static EventLog eventlog;

		public const string Source = "TordaRia";


		public const string Log = "";

		static Logger()
		{
			eventlog = new EventLog();
			// Creating a source requires administrative rights, so without them the first use of
			// Logger can throw.
			if (!EventLog.SourceExists(Source))
			{
				EventLog.CreateEventSource(Source, Log);
			}
			eventlog.Source = Source;

			eventlog.Log = Log;
		}

		internal static void Error(string msg)
		{
			if (msg != null)
			{
                Console.WriteLine(msg);

                eventlog.WriteEntry(msg, EventLogEntryType.Error);

			}
		}

		internal static void Info(string msg)
		{
			if (msg != null)
            {
                Console.WriteLine(msg);

                eventlog.WriteEntry(msg, EventLogEntryType.Information);
			}
		}

       
    }
}
