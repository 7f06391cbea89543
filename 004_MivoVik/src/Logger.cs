#region Using Directives

using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

#endregion

namespace MivoVik
{
	public class Logger
	{
		#region Fields

		private static readonly ILog Log4NetLogger ;
		private static Logger instance = new Logger();
		private const string LOGGER_NAME = "SR Log";
		private static FileInfo file = null;

		#endregion

		#region Constructor

		/// <summary>
		/// Resolves a config path without a backslash against the entry assembly's folder.
		/// ConfigureAndWatch reloads the settings when that file changes.
		/// </summary>
		static Logger()
		{
			Log4NetLogger = LogManager.GetLogger(LOGGER_NAME);
			string filename = System.Configuration.ConfigurationManager.AppSettings["LogConfigurationFile"];

			if (filename == null || filename.IndexOf('\\') == -1)
			{
				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();

				if (assembly != null && assembly.Location != null)
					filename = string.Format(@"{0}\{1}", Path.GetDirectoryName(assembly.Location), filename);
				else
					filename = string.Empty;
			}
			try
			{
				file = new FileInfo(filename);
				XmlConfigurator.ConfigureAndWatch(file);
			}
			catch { } //cannot find file - use the configuration provided in the app.config.
		}

		#endregion

		#region Public methods

		public static void ChangeLogFile(string currentLog)
		{
			// Shuts log4net down first so the current log file is released before File.Move.
			LogManager.Shutdown();
			string newName;
			string lastAccessTime;
			var lastAccessDate = File.GetLastAccessTime(currentLog);
			lastAccessDate = lastAccessDate.ToLocalTime();
			lastAccessTime = lastAccessDate.ToString("d-M-y_H_m_ss_ffff");
			// Names the moved file after its last access time, placed in the same folder.
			newName = string.Format(@"{0}\{1}.txt", Directory.GetParent(currentLog), lastAccessTime);
			try
			{
				// A failed move is ignored, and logging resumes.
				File.Move(currentLog, newName);
			}
			catch { }
			// Reuses the config file found in the static constructor.
			XmlConfigurator.ConfigureAndWatch(file);
		}

		public static void StopLogger()
		{
			LogManager.Shutdown();
		}

		public static void StartLogger()
		{
			XmlConfigurator.ConfigureAndWatch(file);
		}

		public void Close()
		{
			LogManager.Shutdown();
		}

		/// <summary>
		/// Writes an Info message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		/// <param name="additionalInfo"> Additional information </param>
		public static void Info(object message, Exception t, NameValueCollection additionalInfo)
		{
			// Info overloads pass the message through as is, without the caller prefix that
			// FormatMessage adds to the other levels.
			Log4NetLogger.Info(message, t);
		}

		/// <summary>
		/// Writes an Info message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		public static void Info(object message, Exception t)
		{
			Log4NetLogger.Info(message, t);
			Publish(t);
		}

		/// <summary>
		/// Writes an Info message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public static void Info(object message)
		{
			Log4NetLogger.Info(message);
		}

		/// <summary>
		/// Writes a debug message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		/// <param name="additionalInfo"> Additional information </param>
		public static void Debug(object message, Exception t, NameValueCollection additionalInfo)
		{
			Log4NetLogger.Debug(FormatMessage(message),t);
		}

		/// <summary>
		/// Writes a debug message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		public static void Debug(object message, Exception t)
		{
			Log4NetLogger.Debug(FormatMessage(message), t);
			Publish(t);
		}

		/// <summary>
		/// Writes a debug message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public static void Debug(object message)
		{
			Log4NetLogger.Debug(FormatMessage(message));
		}

		/// <summary>
		/// Writes a warning message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		/// <param name="additionalInfo"> Additional information </param>
		public static void Warn(object message, Exception t, NameValueCollection additionalInfo)
		{
			Log4NetLogger.Warn(FormatMessage(message), t);
		}

		/// <summary>
		/// Writes a warning message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		public static void Warn(object message, Exception t)
		{
			Log4NetLogger.Warn(FormatMessage(message), t);
			Publish(t);
		}

		/// <summary>
		/// Writes a warning message to the log.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public static void Warn(object message)
		{
			Log4NetLogger.Warn(FormatMessage(message));
		}

		/// <summary>
		/// Writes a fatal message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		/// <param name="additionalInfo"> Additional information </param>
		public static void Fatal(object message, Exception t, NameValueCollection additionalInfo)
		{
			// t must not be null, because its Message is read before anything is logged.
			EventLogWriter.WriteToEventViewer(message + "\n Exception definition" + t.Message, EventLogEntryType.Error, "Error");
			Log4NetLogger.Fatal(FormatMessage(message), t);
		}

		/// <summary>
		/// Writes a fatal message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		public static void Fatal(object message, Exception t)
		{
			EventLogWriter.WriteToEventViewer(message + "\n Exception definition" + t.Message,  EventLogEntryType.Error, "Error");
			Log4NetLogger.Fatal(FormatMessage(message), t);
			Publish(t);
		}

		/// <summary>
		/// Writes a fatal message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public static void Fatal(object message)
		{
			EventLogWriter.WriteToEventViewer("Message:\n" + message, EventLogEntryType.Error, "Error");
			Log4NetLogger.Fatal(FormatMessage(message));
		}

		/// <summary>
		/// Writes an error message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		/// <param name="additionalInfo"> Additional information </param>
		public static void Error(object message, Exception t, NameValueCollection additionalInfo)
		{
			EventLogWriter.WriteToEventViewer("Message:\n" + message + "\n\nException:\n" + t.Message, EventLogEntryType.Error, "Error");
			Log4NetLogger.Error(FormatMessage(message), t);
		}

		/// <summary>
		/// Writes an error message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t"> The Exception to log</param>
		public static void Error(object message, Exception t)
		{
			EventLogWriter.WriteToEventViewer("Message:\n" + message + "\n\nException:\n" + t.Message, EventLogEntryType.Error, "Error");
			Log4NetLogger.Error(FormatMessage(message), t);
			Publish(t);
		}

		/// <summary>
		/// Writes an error message to the log and the event viewer.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public static void Error(object message)
		{
			EventLogWriter.WriteToEventViewer("Message:\n" + message, EventLogEntryType.Error, "Error");
			Log4NetLogger.Error(FormatMessage(message));
		}

		/// <summary>
		/// Logs without touching the event log, so EventLogWriter can report its own failures.
		/// </summary>
		public static void EventLogWriterError(object message)
		{
			Log4NetLogger.Error(FormatMessage(message));
		}

		#endregion

		#region Helpers

		private static void Publish(Exception t)
		{
		}

		private static string FormatMessage(object msg)
		{
			// Skipping two frames drops FormatMessage and the public Logger method, so frame 0 is
			// the caller. It must be called directly from a Logger entry point, or the wrong
			// method is named.
			var st = new StackTrace(2);
			var mb = st.GetFrame(0).GetMethod();

			return String.Format("{0}.{1}: {2}", mb.DeclaringType.Name, mb.Name, msg);
		}

		#endregion
	}
}
