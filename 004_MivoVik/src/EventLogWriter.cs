/*
 * Writes messages to the Windows event log under the source "SR-" plus the current session type,
 * but only when the static report level equals the level passed in. If the write fails, the error
 * goes to Logger instead.
 */
using System;
using System.Diagnostics;

namespace MivoVik
{
	public class EventLogWriter {
		public static string EventViewerReportLevel = "None";
		public static SourceEventType currentSession = SourceEventType.General;

		public static void WriteToEventViewer(string msgToEventlog, EventLogEntryType typeEvent, string ReportLevel){
			if (EventViewerReportLevel == ReportLevel) {
				try {
					EventLog.WriteEntry("SR-" + currentSession, msgToEventlog, typeEvent);
				}
				catch (Exception e) {
					Logger.EventLogWriterError("Write to event viewer was denied , exception :" + e.Message);
				}
			}
		}
		public static void SetSourceEventType(SourceEventType source){
			currentSession = source;
		}
	}
}
