using System;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Resources;

namespace ForeignMigratorCore.Logger
{
	// configured per domain, not application
	/// <summary>The static class provides level-based events logging using the 
	/// log sources.</summary>
	public class Logger
	{
		/// <summary>Is firing when error occurs.</summary>
		public static event ErrorEventHandler OnError
		{
			add { currentSession.m_ErrorHandler += value; }
			remove { currentSession.m_ErrorHandler -= value; }
		}

		/// <summary>Is firing when warning occurs.</summary>
		public static event ErrorEventHandler OnWarning
		{
			add { currentSession.m_WarningHandler += value; }
			remove { currentSession.m_WarningHandler -= value; }
		}

		private class Session : IDisposable
		{
			public ErrorEventHandler m_ErrorHandler = null;
			public ErrorEventHandler m_WarningHandler = null;

			private IList m_errors = null;
			private IList m_warnings = null;

			public IList Errors
			{
				get
				{
					// Ленивая инициализация
					if (m_errors == null)
					{
						m_errors = new ArrayList();
					}

					return m_errors;
				}
			}

			public IList Warnings
			{
				get
				{
					// Ленивая инициализация
					if (m_warnings == null)
					{
						m_warnings = new ArrayList();
					}

					return m_warnings;
				}
			}

			public void CopyTo(Session session)
			{
				// Копируем Errors
				if (m_errors != null)
				{
					foreach (Exception err in m_errors)
					{
						session.Errors.Add(err);
					}
				}

				// Копируем Warnings
				if (m_warnings != null)
				{
					foreach (Exception err in m_warnings)
					{
						session.Warnings.Add(err);
					}
				}
			}

			#region IDisposable Members

			public void Dispose()
			{
				cleanupErrorHandler();
				cleanupWarningHandler();

				cleanupErrors();
				cleanupWarnings();

				GC.SuppressFinalize(this);
			}

			private void cleanupWarnings()
			{
				if (m_warnings != null)
				{
					m_warnings.Clear();
					m_warnings = null;
				}
			}

			private void cleanupErrors()
			{
				if (m_errors != null)
				{
					m_errors.Clear();
					m_errors = null;
				}
			}

			private void cleanupWarningHandler()
			{
				if (m_WarningHandler != null)
				{
					foreach (Delegate i in m_WarningHandler.GetInvocationList())
					{
						ErrorEventHandler eventHandler = (ErrorEventHandler)i;
						m_WarningHandler -= eventHandler;
					}

					m_WarningHandler = null;
				}
			}

			private void cleanupErrorHandler()
			{
				if (m_ErrorHandler != null)
				{
					foreach (Delegate i in m_ErrorHandler.GetInvocationList())
					{
						ErrorEventHandler eventHandler = (ErrorEventHandler)i;
						m_ErrorHandler -= eventHandler;
					}
					m_ErrorHandler = null;
				}
			}
			#endregion IDisposable Members
		}

		/// <summary>Inner static class.</summary>
		private class SessionList
		{
			#region Public methods

			public static void OpenSession()
			{
				openSession(Guid.NewGuid());
			}

			public static void CloseSession()
			{
				lock (typeof(SessionList))
				{
					if (m_sessionList.Count == 1) return;
					Session session = currentSession;

					m_sessions.Remove(m_currentSessionId);
					m_sessionList.RemoveAt(m_sessionList.Count - 1);
					m_currentSessionId = (Guid)m_sessionList[m_sessionList.Count - 1];

					session.CopyTo(currentSession);
					session.Dispose();
				}
			}

			#endregion Public methods

			#region Public properties

			static public Session CurrentSession
			{
				get
				{
					lock (typeof(SessionList))
					{
						return getSession(m_currentSessionId);
					}
				}
			}

			#endregion Public properties

			#region Private methods

			private static void openSession(Guid sessionId)
			{
				lock (typeof(SessionList))
				{
					m_sessions.Add(sessionId, new Session());
					m_sessionList.Add(sessionId);
					m_currentSessionId = sessionId;
				}
			}

			private static Session getSession(Guid sessionId)
			{
				Session session;
				lock (m_sessions)
				{
					session = (Session)m_sessions[sessionId];
				}

				return session;
			}

			#endregion Private methods

			#region Private fields

			private static readonly Guid m_rootSessionId = new Guid("{603B4DAC-3519-41ea-8EDB-C0ACB494BF1E}");
			private static Guid m_currentSessionId;
			private static Hashtable m_sessions = new Hashtable();
			private static IList m_sessionList = new ArrayList();

			#endregion Private fields

			static SessionList()
			{
				openSession(m_rootSessionId);
			}
		}

		/// <summary>Inner static class.</summary>
		private class EventProcessor
		{
			static public bool Process(ErrorEventHandler eventHandler, Exception ex)
			{
				if (eventHandler == null) return false;

				ErrorEventArgs eventArgs = new ErrorEventArgs(ex);
				foreach (Delegate i in eventHandler.GetInvocationList())
				{
					ErrorEventHandler function = (ErrorEventHandler)i;
					try
					{
						function(null, eventArgs);
						if (eventArgs.Canceled)
						{
							return true;
						}
					}
					catch
					{
						// Ignore any exceptions
					}
				}

				return false;
			}

			static public void Register(IList eventList, Exception ex)
			{
				eventList.Add(ex);
			}

			static public void ProcessRegistered(ErrorEventHandler eventHandler, IList eventList)
			{
				foreach (Exception ex in eventList)
				{
					if (!Process(eventHandler, ex))
					{
						// Process interrupted
						throw ex;
					}
				}
			}

			static public void ResetRegistred(IList eventlist)
			{
				eventlist.Clear();
			}
		}

		#region Private fields
		static IList m_writers = new ArrayList();

		#endregion Private fields

		static Session currentSession
		{
			get
			{
				return SessionList.CurrentSession;
			}
		}

		#region Manage log writers

		/// <summary>Adds a log using the specified log writer. If a log with the same 
		/// name already exists, an exception is thrown. If a writer of the same type
		/// is already added, that writer is returned instead.</summary>
		/// <param name="writer">Writer that writes a log.</param>
		public static AbstractLogWriter AddLogWriter(AbstractLogWriter writer)
		{
			if (writer == null) throw new ArgumentNullException("writer");

			lock (m_writers)
			{
				if (GetLogWriter(writer.Name) != null)
				{
					throw new ArgumentException("Writer with name \"" + writer.Name + "\" alredy exists");
				}

				Type writerType = writer.GetType();
				foreach (AbstractLogWriter existingWriter in m_writers) {
					if (existingWriter.GetType() == writerType) {
						return existingWriter;
					}
				}

				m_writers.Add(writer);

				return writer;
			}
		}

		/// <summary>Gets log writers of the specified type.</summary>
		/// <param name="logWriterType">Type of writer that writes a log.</param>
		public static AbstractLogWriter[] GetLogWriters(Type logWriterType)
		{
			if (logWriterType == null) return new AbstractLogWriter[0];

			lock (m_writers)
			{
				ArrayList foundWriters = new ArrayList();
				foreach (AbstractLogWriter writer in m_writers)
				{
					if (writer.GetType().Equals(logWriterType))
					{
						foundWriters.Add(writer);
					}
				}
				return (AbstractLogWriter[])foundWriters.ToArray(typeof(AbstractLogWriter));
			}
		}

		/// <summary>Gets a log writer by log name.</summary>
		/// <param name="name">Log name.</param>
		/// <returns>Log writer for log with specified name.</returns>
		public static AbstractLogWriter GetLogWriter(string name)
		{
			lock (m_writers)
			{
				foreach (AbstractLogWriter writer in m_writers)
				{
					if (writer.Name == name)
					{
						return writer;
					}
				}
			}

			return null;
		}

		/// <summary>Removes a log using the specified log writer type. Removes only existing log writers.</summary>
		/// <param name="logWriterType">Type of writer that writes a log.</param>
		public static void RemoveLogWriter(Type logWriterType)
		{
			if (logWriterType == null) return;

			lock (m_writers)
			{
				// Безопаснее удалять с конца
				for (int i = m_writers.Count - 1; i >= 0; i--)
				{
					if (m_writers[i].GetType() == logWriterType)
					{
						m_writers.RemoveAt(i);
						return;
					}
				}
			}
		}

		#endregion Manage log writers

		#region Error handling and calculating
		
		/// <summary>Opens new session, to provide temporary storage of errors.</summary>
		public static void OpenSession()
		{
			SessionList.OpenSession();
		}

		/// <summary>Closes opened session and copies errors to upper layer (if exists).</summary>
		public static void CloseSession()
		{
			SessionList.CloseSession();
		}

		/// <summary>
		/// Processes caught error. OnError-Function can decide if error should be shown.
		/// </summary>
		public static void ProcessError(Exception ex)
		{
			if (!EventProcessor.Process(currentSession.m_ErrorHandler, ex))
			{
				throw ex;
			}
		}

		/// <summary>
		/// Registers error in the current session. To process registered errors use 
		/// ProcessRegisteredErrors.
		/// </summary>
		public static void RegisterError(Exception ex)
		{
			EventProcessor.Register(currentSession.Errors, ex);
		}

		/// <summary>
		/// Processes errors, registered using RegisterError.
		/// </summary>
		public static void ProcessRegisteredErrors()
		{
			EventProcessor.ProcessRegistered(currentSession.m_ErrorHandler, currentSession.Errors);
		}

		/// <summary>
		/// Removes all registred errors.
		/// </summary>
		public static void ResetRegistredErrors()
		{
			EventProcessor.ResetRegistred(currentSession.Errors);
		}

		/// <summary>
		/// Processes caught warnings. OnWarning-Function can decide if warning should be shown.
		/// </summary>
		public static void ProcessWarning(Exception ex)
		{
			if (!EventProcessor.Process(currentSession.m_WarningHandler, ex))
			{
				throw ex;
			}
		}

		/// <summary>
		/// Registers warning in session. To process warnings use ProcessRegisteredWarnings.
		/// </summary>
		public static void RegisterWarning(Exception ex)
		{
			EventProcessor.Register(currentSession.Warnings, ex);
		}

		/// <summary>
		/// Processes warnings, registered using RegisterWarning.
		/// </summary>
		public static void ProcessRegisteredWarnings()
		{
			EventProcessor.ProcessRegistered(currentSession.m_WarningHandler, currentSession.Warnings);
		}

		/// <summary>
		/// Removes all registered warnings in current session.
		/// </summary>
		public static void ResetRegistredWarnings()
		{
			EventProcessor.ResetRegistred(currentSession.Warnings);
		}

		#endregion Error handling and calculating

		#region %----===< LOGGING >===----%

		/// <summary>Writes events using specified message and details.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Log(LogLevel level, string message, string details)
		{
			lock (m_writers)
			{
				foreach (AbstractLogWriter writer in m_writers)
				{
					// Если лог не пишется - продолжаем работу программы
					try
					{
						writer.WriteLog(level, message, details);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}

		/// <summary>Writes events that was caught.</summary>
		/// <param name="logData">Event caught.</param>
		public static void Log(LogData logData)
		{
			lock (m_writers)
			{
				foreach (AbstractLogWriter writer in m_writers)
				{
					// Если лог не пишется - продолжаем работу программы
					try
					{
						writer.WriteLog(logData);
					}
					catch (Exception)
					{
						// ignore
					}
				}
			}
		}

		/// <summary>Logs ignored error with error details message as a warning.</summary>
		public static void IgnoreError(string description, Exception ex)
		{
			// логируем все ошибки, которые игнорируются
			if (ex != null)
				Warning(string.Format("Exception ignored: {0} ( {1} )", description, ex.ToString()), GetExceptionMessage(ex));
			else
				Warning(string.Format("Exception ignored: {0}", description), null);
		}

		/// <summary>Logs ignored error with error details message as a warning.</summary>
		public static void IgnoreError(Exception ex)
		{
			IgnoreError(string.Empty, ex);
		}

		/// <summary>Writes debug events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Debug(string message, string details)
		{
			Log(LogLevel.DEBUG, message, details);
		}

		/// <summary>Writes debug events.</summary>
		/// <param name="message">Event text.</param>
		public static void Debug(string message)
		{
			Debug(message, null);
		}

		/// <summary>Writes information events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Info(string message, string details)
		{
			Log(LogLevel.INFO, message, details);
		}

		/// <summary>Writes information events.</summary>
		/// <param name="message">Event text.</param>
		public static void Info(string message)
		{
			Info(message, null);
		}

		/// <summary>Writes warning events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Warning(string message, string details)
		{
			Log(LogLevel.WARNING, message, details);
		}

		/// <summary>Writes warning events.</summary>
		/// <param name="message">Event text.</param>
		public static void Warning(string message)
		{
			Warning(message, null);
		}

		/// <summary>Writes admin events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Admin(string message, string details)
		{
			Log(LogLevel.ADMIN, message, details);
		}

		/// <summary>Writes admin events.</summary>
		/// <param name="message">Event text.</param>
		public static void Admin(string message)
		{
			Admin(message, null);
		}

		/// <summary>Writes error events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Error(string message, string details)
		{
			Log(LogLevel.ERROR, message, details);
		}

		/// <summary>Writes error events.</summary>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public static void Error(string message, Exception error)
		{
			Log(LogLevel.ERROR, message, error.ToString());
		}

		/// <summary>Writes error events.</summary>
		/// <param name="message">Event text.</param>
		public static void Error(string message)
		{
			Log(LogLevel.ERROR, message, null);
		}

#pragma warning disable 618
		[Obsolete]
		private static string GetExceptionMessage(Exception ex)
		{
			if (ex is TargetInvocationException && ex.InnerException != null)
			{
				return GetExceptionMessage(ex.InnerException);
			}

			StringBuilder text = new StringBuilder(300);

			// collect nested exception messages 
			text.Append(ex.Message);
			text.Append(Environment.NewLine);

			if (ex.InnerException != null)
			{
				text.Append("Additional error information:");
				text.Append(Environment.NewLine);

				do
				{
					ex = ex.InnerException;

					text.Append(ex.Message);
					text.Append(Environment.NewLine);
				}
				while (ex.InnerException != null);
			}

			return text.ToString();
		}
#pragma warning restore 618
		#endregion %----===< LOGGING >===----%
	}
}
