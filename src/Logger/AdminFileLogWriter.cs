namespace ForeignMigratorCore.Logger
{
	/// <summary>Log writer that writes admin events into text file.</summary>
	public class AdminFileLogWriter : FileLogWriter
	{
		/// <summary>Create an instance admin eventslog.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public AdminFileLogWriter(string name, string fileName)
			: base(name, fileName)
		{
		}

		/// <summary>Checks if event should be logged.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event message.</param>
		/// <param name="details">Event details.</param>
		/// <returns>True if event should be logged.</returns>
		protected override bool enableWrite(LogLevel level, System.DateTime date, string message, string details)
		{
			return level == LogLevel.ADMIN;
		}

		/// <summary>Creates test line.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		/// <returns>Log line with no level</returns>
		protected override string createMessage(LogLevel level, System.DateTime date, string message, string details)
		{
			string s = System.String.Format(
				"{0} : {1}",
				date.ToString("G", System.Globalization.DateTimeFormatInfo.InvariantInfo),
				message);

			if (details != null && details != System.String.Empty)
				s = System.String.Format(
					"{0} ( {1} )",
					s.Replace(System.Environment.NewLine, " "),
					details.Replace(System.Environment.NewLine, " "));

			return s;
		}
	}
}
