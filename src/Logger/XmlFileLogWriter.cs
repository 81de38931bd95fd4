using System.IO;
using System.Xml;
using System;
using System.Globalization;
using System.Diagnostics;
using ForeignMigratorCore;

namespace ForeignMigratorCore.Logger
{
	/// <summary>Log writer that writes events into text file.</summary>
	public abstract class XmlFileLogWriter : AbstractLogWriter
	{
		/// <summary>Create an instance of file log.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public XmlFileLogWriter(string name, string fileName)
			: base(name)
		{
			m_fileName = fileName;

			m_processId = Process.GetCurrentProcess().Id.ToString();

			// check if log path is valid
			string directory = Path.GetDirectoryName(m_fileName);
			if (!Directory.Exists(directory))
			{
				FileUtils.CreateDirectory(directory);
			}
		}

		#region Private methods
		private XmlDocument GetDocument()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;

			if (File.Exists(m_fileName))
			{
				doc.Load(m_fileName);
			}
			else
			{
				doc.LoadXml("<Entries />");
			}

			return doc;
		}
		#endregion Private methods

		/// <summary>Writes event into log file.</summary>
		/// <param name="level">Event date.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			XmlDocument doc = GetDocument();

			XmlElement elem = doc.CreateElement("Entry");
			{
				elem.SetAttribute("level", level.ToString());
				elem.SetAttribute("dateTime", date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo));
				elem.SetAttribute("processId", m_processId);

				if (!string.IsNullOrEmpty(message))
				{
					elem.SetAttribute("message", message.Replace(Environment.NewLine, " "));
				}

				if (!string.IsNullOrEmpty(details))
				{
					elem.SetAttribute("details", details.Replace(Environment.NewLine, " "));
				}
			}

			doc.DocumentElement.AppendChild(elem);
			doc.Save(m_fileName);
		}

		/// <summary>Log file.</summary>
		private string m_fileName;
		private string m_processId;
	}

	/// <summary>Log writer that writes trace events into text file.</summary>
	public class TraceXmlFileLogWriter : XmlFileLogWriter
	{
		/// <summary>Creates an instance of trace events file log.</summary>
		/// <param name="name">Log name.</param>
		/// <param name="fileName">Log file name.</param>
		public TraceXmlFileLogWriter(string name, string fileName)
			: base(name, fileName)
		{
		}

		/// <summary>Checks if event should be logged.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event message.</param>
		/// <param name="details">Event details.</param>
		/// <returns>True if event should be logged.</returns>
		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			return level == LogLevel.ERROR || level == LogLevel.WARNING;
		}
	}
}
