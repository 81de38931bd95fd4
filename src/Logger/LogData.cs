using System;

namespace ForeignMigratorCore.Logger
{
	/// <summary>One logged event. Serializable, so that it crosses application domains.</summary>
	[Serializable]
	public class LogData
	{
		/// <summary>Creates an event.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		/// <param name="date">Event date.</param>
		public LogData(LogLevel level, string message, string details, DateTime date)
		{
			m_level = level;
			m_message = message;
			m_details = details;
			m_date = date;
		}

		/// <summary>Gets event level.</summary>
		public LogLevel Level
		{
			get { return m_level; }
		}

		/// <summary>Gets event date.</summary>
		public DateTime Date
		{
			get { return m_date; }
		}

		/// <summary>Gets event text.</summary>
		public string Message
		{
			get { return m_message; }
		}

		/// <summary>Gets event details.</summary>
		public string DetailMessage
		{
			get { return m_details; }
		}

		private readonly LogLevel m_level;
		private readonly string m_message;
		private readonly string m_details;
		private readonly DateTime m_date;
	}
}
