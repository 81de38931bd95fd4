/*
 * Two static logging front ends, FileLog and AdminFileLog, each keep their own TextWriter, which
 * InitLog opens and CloseLog releases through LogEngine. Every entry method forwards to LogEngine
 * with a fixed level: Info for FileLog and TechInfo for AdminFileLog. LogEngine passes the text on
 * to Logger.Logger. The stored writer is written directly only when a formatted entry fails to
 * format, so InitLog must run before such a failure can be reported. The two classes share no
 * state, so initialising one leaves the other's writer untouched.
 */
using System;
using System.IO;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class FileLog
	{
		/// <summary>
		/// Shared by all FileLog callers in the process. LogEngine.Init replaces it by reference
		/// and LogEngine.Close sets it back to null, so a second CloseLog does nothing.
		/// </summary>
		protected static TextWriter m_textWriter;

		/// <summary>
		/// Calling InitLog again closes the previous writer before opening the new one.
		/// </summary>
		public static void InitLog(string path, MigrLogType logType)
		{
			LogEngine.Init(ref m_textWriter, path, logType);
		}

		public static void CloseLog()
		{
			LogEngine.Close(ref m_textWriter);
		}

		public static void AddRawLog(string logMsg)
		{
			LogEngine.Add(LogLevel.Info, m_textWriter, logMsg);
		}

		public static void AddLog(string logMsg)
		{
			// Makes exactly the same call as AddRawLog, so both log at Info with no extra
			// formatting.
			LogEngine.Add(LogLevel.Info, m_textWriter, logMsg);
		}

        public static void AddFormattedEntry(string logMsg, params object[] args)
		{
            // If the pattern and arguments do not format, for example "{1}" with a single
            // argument, an error block listing the message and arguments is written to
            // m_textWriter instead.
            LogEngine.Add(LogLevel.Info, m_textWriter, logMsg, args);
		}

        /// <summary> Append separation line
        /// ex.
        /// --------------------------------------------------
        /// </summary>		
		public static void AddSeparationLine1()
		{
			LogEngine.AddSeparationLine1( LogLevel.Info, m_textWriter );
		}

		/// <summary> Append separation line
		/// ex.
		/// ==================================================
		/// </summary>	
		public static void AddSeparationLine2()
		{		
			LogEngine.AddSeparationLine2( LogLevel.Info, m_textWriter );
		}

        /// <summary>
        /// !!!Method always return String.Empty. Use MemoryLogWriter.SelectAll()
        /// </summary>
		[Obsolete("Method always return String.Empty. Use MemoryLogWriter.SelectAll()", true)]
		public static string ExtractLogText()
		{
			return LogEngine.ExtractText( m_textWriter );
		}
	}

	public class AdminFileLog
	{
		/// <summary>
		/// Kept apart from FileLog's writer; the two are opened and closed independently.
		/// </summary>
		protected static TextWriter m_textWriter;

		public static void InitLog(string path, MigrLogType logType)
		{
			LogEngine.Init(ref m_textWriter, path, logType );
		}

		public static void CloseLog()
		{
			LogEngine.Close(ref m_textWriter);
		}

		public static void AddRawLog(string logMsg)
		{
			// Every entry in this class is logged at TechInfo, where FileLog uses Info.
			LogEngine.Add(LogLevel.TechInfo, m_textWriter, logMsg);
		}
		
		public static void AddLog(string logMsg)
		{
			LogEngine.Add(LogLevel.TechInfo, m_textWriter, logMsg);
		}

		public static void AddFormattedEntry(string logMsg, params object[] args)
		{
			LogEngine.Add(LogLevel.TechInfo, m_textWriter, logMsg, args);
		}

        /// <summary> Append separation line
        /// ex.
        /// --------------------------------------------------
        /// </summary>		
		public static void AddSeparationLine1()
		{
			LogEngine.AddSeparationLine1(LogLevel.TechInfo, m_textWriter);
		}

		/// <summary> Append separation line
		/// ex.
		/// ==================================================
		/// </summary>	
		public static void AddSeparationLine2()
		{
			LogEngine.AddSeparationLine2(LogLevel.TechInfo, m_textWriter );
		}

        /// <summary>
        /// !!!Method always return String.Empty. Use MemoryLogWriter.SelectAll()
        /// </summary>
		[Obsolete("Method always return String.Empty. Use MemoryLogWriter.SelectAll()", true)]
		public static string ExtractLogText()
		{
			return LogEngine.ExtractText(m_textWriter );
		}
	}
}
