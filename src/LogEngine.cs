/*
 * Implements the writer lifecycle and entry routing behind FileLog and AdminFileLog. Init and
 * Close act on the caller's writer field through ref parameters. The Add overloads hand the text
 * to Logger.Logger.Log. When String.Format fails, the formatting overload instead writes an error
 * block straight to the caller's writer.
 */
using System;
using System.IO;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	internal class LogEngine
	{
		public static void Init(ref TextWriter textWriter, string path, MigrLogType logType)
		{
			// Closing first lets InitLog be called again without leaving the earlier file open.
			if (textWriter != null)
				textWriter.Close();

			switch (logType)
			{
				case MigrLogType.AppendToLog:
				case MigrLogType.CreateLog:
					// For a bare file name such as "log.txt" this is empty and no folder is
					// created; for "logs\run.txt" the logs folder is created if absent.
					string directory = Path.GetDirectoryName(path);
					if (directory != String.Empty && !Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}
					// AppendText keeps existing content, while CreateText truncates an existing
					// file to empty.
					textWriter = logType == MigrLogType.AppendToLog ? File.AppendText(path) : File.CreateText(path);
					break;

				case MigrLogType.MemoryLog:
					textWriter = new StringWriter();
					break;
				default:
					break;
			}
		}

		public static void Close(ref TextWriter textWriter)
		{
			if (textWriter != null)
			{
				textWriter.Close();
				// Clearing the caller's field through ref makes a repeated Close a no-op.
				textWriter = null;
			}
		}

		public static string ExtractText(TextWriter textWriter)
		{
			return string.Empty; // Not supported
		}

		public static void Add(LogLevel logLevel, TextWriter textWriter, string logMsg)
		{
			Logger.Logger.Log(logLevel, logMsg, string.Empty);
		}

		public static void Add(LogLevel logLevel, TextWriter textWriter, string logMsg, params object[] args)
		{
			try
			{
				// Formatting happens here, before the entry is passed on, so a bad pattern or
				// argument list lands in one of the catch blocks below.
				Add(logLevel, textWriter, String.Format(logMsg, args));
			}
			catch (ArgumentNullException)
			{
				writeInternalError(textWriter, logMsg, args, "Format or args is a null reference.");
			}
			catch (FormatException)
			{
				writeInternalError(textWriter, logMsg, args, "Format or args is a null reference.");
			}
		}

		public static void AddSeparationLine1(LogLevel logLevel, TextWriter textWriter)
		{			
			Add(logLevel, textWriter, "--------------------------------------------------");
		}
		public static void AddSeparationLine2(LogLevel logLevel, TextWriter textWriter)
		{
			Add(logLevel, textWriter, "==================================================");
		}
		
		/// <summary>
		/// Each null argument is printed as &lt;NullReference&gt;, and a null args array leaves
		/// only the headers between the two rule lines.
		/// </summary>
		private static void writeInternalError(TextWriter textWriter, string logMsg, object[] args, string errMsg)
		{
			textWriter.WriteLine("-----------------------------------------------------------");
			textWriter.WriteLine(String.Format("Log Error \"{0}\": ", errMsg));
			textWriter.WriteLine("Message: ");
			textWriter.WriteLine(logMsg);
			textWriter.WriteLine("Args: ");
			if (args != null)
				foreach (object o in args)
					textWriter.WriteLine(o == null ? "<NullReference>" : o.ToString());
			textWriter.WriteLine("===========================================================");
		}
	}
}
