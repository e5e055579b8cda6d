/*
 * Funnels event-log writes through static helpers that write one entry to the given EventLog. When
 * a write throws, the error goes to the console; a full log is cleared and the write is tried once
 * more, uncaught. The overload with an event id always tries once more, without the id.
 */
using System;
using System.Diagnostics;
using System.Data.SqlClient;


namespace ElbeRo
{
	/// <summary>
	/// Passes the event log error logging into a central class
	/// </summary>
	public static class EvLog
	{
        public static void Log(string log, EventLogEntryType type, System.Diagnostics.EventLog ev)
		{
            try
            {
                ev.WriteEntry(log, type);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                if (IsFull(e))
                {
                    ev.Clear();
                    ev.WriteEntry(log, type);
                }
            }
		}

        public static void Log(string log, EventLogEntryType type, System.Diagnostics.EventLog ev, int id)
		{
            try
            {
                ev.WriteEntry(log, type, id);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                if (IsFull(e))
                    ev.Clear();
                // The retry uses the overload without an event id.
                ev.WriteEntry(log, type);
            }
		}

        // ERROR_LOG_FILE_FULL: only a full log is cleared, to make room for the entry
        private static bool IsFull(Exception e)
        {
            return e is System.ComponentModel.Win32Exception && ((System.ComponentModel.Win32Exception)e).NativeErrorCode == 1502;
        }
	}
}
