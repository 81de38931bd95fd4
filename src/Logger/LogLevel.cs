namespace ForeignMigratorCore.Logger
{
	/// <summary>Event level. 0 is not a level: MemoryLogWriter.Select takes it for all levels.</summary>
	public enum LogLevel : byte
	{
		DEBUG = 1,
		INFO = 2,
		WARNING = 3,
		ERROR = 4,
		ADMIN = 5,

		/// <summary>Level of FileLog entries.</summary>
		Info = INFO,
		/// <summary>Level of AdminFileLog entries.</summary>
		TechInfo = ADMIN
	}
}
