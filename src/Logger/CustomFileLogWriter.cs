namespace ForeignMigratorCore.Logger
{
	/// <summary>Log writer that writes events into text file.</summary>
	public class CustomFileLogWriter : FileLogWriter
	{
		/// <summary>Create an instance of event log.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public CustomFileLogWriter(string name, string fileName)
			: base(name, fileName)
		{
		}
	}
}
