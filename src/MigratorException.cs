using System;
using System.Runtime.Serialization;

namespace ForeignMigratorCore
{
	/// <summary>Error of the migrator that is reported to the user.</summary>
	[Serializable]
	public class MigratorException : Exception
	{
		public MigratorException()
		{
		}

		public MigratorException(string message)
			: base(message)
		{
		}

		public MigratorException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected MigratorException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>The login or the password was not accepted.</summary>
	[Serializable]
	public class InvalidUserLoginPasswordException : MigratorException
	{
		public InvalidUserLoginPasswordException()
			: base("Invalid user login or password.")
		{
		}

		protected InvalidUserLoginPasswordException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
