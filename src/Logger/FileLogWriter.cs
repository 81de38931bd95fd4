using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using ForeignMigratorCore;

namespace ForeignMigratorCore.Logger
{
	/// <summary>Log writer that writes events into text file.</summary>
	public abstract class FileLogWriter : AbstractLogWriter
	{
		/// <summary>Gets log file path.</summary>
		public string LogPath
		{
			get { return m_fileName; }
		}

		/// <summary>Create an instance of file log.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public FileLogWriter(string name, string fileName)
			: base(name)
		{
			m_fileName = fileName;

			m_processId = Process.GetCurrentProcess().Id.ToString();

			// check if log path is valid
			if (!Directory.Exists(Path.GetDirectoryName(fileName)))
			{
				FileUtils.CreateDirectory(Path.GetDirectoryName(fileName));
			}
		}

		#region Private methods

		private StreamWriter GetWriter()
		{
			string path = m_fileName;

			const int MAX_COUNT = 5;	// Max count of retries (to open file can be already opened by another process)
			int count = 0;
			while (count < MAX_COUNT)
			{
				try
				{
					if (!File.Exists(path))
					{
						File.Create(path).Close();

						FileInfo info = new FileInfo(path);
						info.CreationTime = info.LastWriteTime;
					}
					FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
					return new StreamWriter(fs);
				}
				catch (IOException)
				{
					Thread.Sleep(15);
					count++;
				}
			}

			return StreamWriter.Null;
		}

		#endregion Private methods

		#region Protected methods

		/// <summary>Creates log line.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		/// <returns>Log line.</returns>
		protected virtual string createMessage(LogLevel level, DateTime date, string message, string details)
		{
			string s = String.Format("[{1}|{3}] {0}: {2}",
				level.ToString(),
				date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo),
				message,
				m_processId);

			if (details != null && details != String.Empty)
				s = String.Format("{0} ( {1} )", s.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));

			return s;
		}

		/// <summary>Writes event into log file.</summary>
		/// <param name="level">Event date.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			string formatedMessage = createMessage(level, date, message, details);

			using (StreamWriter writer = GetWriter())
			{
				writer.WriteLine(formatedMessage);
				writer.Flush();
			}
		}

		#endregion Protected methods

		/// <summary>Log file.</summary>
		private string m_fileName;
		private string m_processId;
	}
}
