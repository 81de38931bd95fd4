namespace ForeignMigratorCore.Logger
{
	/// <summary>Log writer that writes trace events into text file.</summary>
	public class TraceFileLogWriter : FileLogWriter
	{
		/// <summary>Creates an instance of trace events file log.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public TraceFileLogWriter(string name, string fileName)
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
			return level != LogLevel.ADMIN;
		}
	}
}
