using System;

namespace ForeignMigratorCore.Logger
{

	/// <summary>Abstract log writer.
	/// All defined log writes should inherit it.
	/// </summary>
	public abstract class AbstractLogWriter
	{
		/// <summary>Gets log name.</summary>
		public string Name {
			get { return m_name; }
		}

		/// <summary>Writes events that was caught.</summary>
		/// <param name="logData">Event caught.</param>
		public void WriteLog(LogData logData)
		{
			WriteLog(logData.Level, logData.Date, logData.Message, logData.DetailMessage);
		}

		/// <summary>Writes event.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public void WriteLog(LogLevel level, string message, string details)
		{
			WriteLog(level, DateTime.Now, message, details);
		}

		/// <summary>Writes event.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="dateTime">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		public void WriteLog(LogLevel level, DateTime dateTime, string message, string details)
		{
			if (enableWrite(level, dateTime, message, details)) {
				physicalWrite(level, dateTime, message, details);
			}
		}

		#region Protected methods

		/// <summary>Is overriden in derived class, provides physical writing of log information
		/// into target log file.
		/// </summary>
		protected abstract void physicalWrite(LogLevel level, DateTime date, string message, string details);

		/// <summary>
		/// Is overriden in derived class, checks if event should be logged. 
		/// </summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event message.</param>
		/// <param name="details">Event details.</param>
		/// <returns>True if event should be logged.</returns>
		protected virtual bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			return true;
		}

		#endregion Protected methods

		#region Private fields

		private readonly string m_name;

		#endregion Private fields

		#region AbstractLogWriter Members

		public AbstractLogWriter(string name)
		{
			m_name = name;
		}

		#endregion AbstractLogWriter Members
	}
}
