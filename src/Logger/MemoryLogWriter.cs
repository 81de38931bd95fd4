using System;
using System.Data;
using System.Collections;
using System.Globalization;
using ForeignMigratorCore;

namespace ForeignMigratorCore.Logger
{
	/// <summary>Abstract class provides store events in memory.</summary>
	public abstract class MemoryLogWriter : AbstractLogWriter, IDisposable
	{
		private static readonly int m_maxRowCount = 50000;
		private static readonly int m_deleteRowCount = m_maxRowCount / 10;

		#region Private class Columns

		private class Columns
		{
			public const string m_Timestamp = "timestamp";
			public const string m_Level = "level";
			public const string m_Level_str = "level_str";
			public const string m_Message = "message";
			public const string m_Details = "details";
		}
		#endregion Private class Columns

		#region Select string

		private static readonly string SELECT_FORMAT = "timestamp >= #{0}# and timestamp <= #{1}#";
		private static readonly string SELECT_WITHLEVEL_FORMAT = "level = {0} and timestamp >= #{1}# and timestamp <= #{2}#";
		private static readonly string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fffffff";

		#endregion Select string

		private DataTable m_storage;

		/// <summary>Create an instance of memory based log storage.</summary>
		/// <param name="name">Log name.</param>
		public MemoryLogWriter(string name)
			: base(name)
		{
			m_storage = CreateStorage();
		}

		/// <summary>Clears memory storage.</summary>
		public void Clear()
		{
			if (m_storage != null)
			{
				m_storage.Clear();
			}
		}

		/// <summary>Selects events for the specified period of time.</summary>
		/// <param name="level">Events level. If 0 - all events for the specified period are selected.</param>
		/// <param name="start">Period start date.</param>
		/// <param name="finish">Period finish date.</param>
		/// <returns>Events for the specified period wrapped by LogItemData object.</returns>
		public LogData[] Select(byte level, DateTime start, DateTime finish)
		{
			string filterStr;
			if (level == 0)
			{
				filterStr = String.Format(
					SELECT_FORMAT,
					start.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
					finish.ToString(DATE_FORMAT, CultureInfo.InvariantCulture)
					);
			}
			else
			{
				filterStr = String.Format(
					SELECT_WITHLEVEL_FORMAT,
					level,
					start.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
					finish.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
			}

			DataRow[] selectedItems = m_storage.Select(filterStr);
			return RowToLogData(selectedItems);
		}

		/// <summary>Extracts all events stored and clears storage.</summary>
		/// <returns>Events wrapped by LogItemData object.</returns>
		public LogData[] ExtractAll()
		{
			DataRow[] rows = (DataRow[])(new ArrayList(m_storage.Rows).ToArray(typeof(DataRow)));
			LogData[] result = RowToLogData(rows);
			foreach (DataRow toDelete in rows)
			{
				m_storage.Rows.Remove(toDelete);
			}

			return result;
		}

		/// <summary>Writes event into memory storage.</summary>
		/// <param name="level">Event level.</param>
		/// <param name="date">Event date.</param>
		/// <param name="message">Event text.</param>
		/// <param name="details">Event details.</param>
		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			if (message != null || details != null)
			{
				if (!string.IsNullOrEmpty(message) || !string.IsNullOrEmpty(details))
				{
					DataRow row = m_storage.Rows.Add(
						new object[] { date, (byte)level, level.ToString(), message, details });

					row.AcceptChanges();

					CheckOnFullStorageLoading();
				}
			}
		}

		#region Private methods
		private void CheckOnFullStorageLoading()
		{
			if (m_storage.Rows.Count >= m_maxRowCount)
			{
				try
				{
					m_storage.BeginLoadData();

					DataRowCollection rows = m_storage.Rows;
					int start = Math.Min(m_deleteRowCount, rows.Count - 1);
					for (int i = start; i >= 0; i--)
					{
						DataRow row = rows[i];
						row.Delete();
						row.AcceptChanges();
					}
				}
				finally
				{
					m_storage.EndLoadData();
				}
			}
		}

		#endregion Private methods

		#region Convertion
		private static LogData[] RowToLogData(DataRow[] rows)
		{
			if (rows != null && rows.Length > 0)
			{
				int count = rows.Length;
				LogData[] result = new LogData[count];
				for (int i = 0; i < count; i++)
				{
					result[i] = dataRowToLogData(rows[i]);
				}
				return result;
			}

			return new LogData[0];
		}

		private static LogData dataRowToLogData(DataRow dataRow)
		{
			return new LogData(
				(LogLevel)dataRow[Columns.m_Level],
				dataRow.IsNull(Columns.m_Message) ? null : (string)dataRow[Columns.m_Message],
				dataRow.IsNull(Columns.m_Details) ? null : (string)dataRow[Columns.m_Details],
				(DateTime)dataRow[Columns.m_Timestamp]
				);
		}
		#endregion Convertion

		#region IDisposable Members

		public void Dispose()
		{
			if (m_storage != null)
			{
				m_storage.Dispose();
				m_storage = null;

				GC.SuppressFinalize(this);
			}
		}

		#endregion IDisposable Members

		#region Helpers
		private static DataTable CreateStorage()
		{
			DataTable storage = new DataTable();
			DataColumn workingColumn = storage.Columns.Add(Columns.m_Timestamp, typeof(DateTime));
			workingColumn.AllowDBNull = false;
			workingColumn = storage.Columns.Add(Columns.m_Level, typeof(byte));
			workingColumn.AllowDBNull = false;
			workingColumn = storage.Columns.Add(Columns.m_Level_str, typeof(string));
			workingColumn.AllowDBNull = false;
			workingColumn = storage.Columns.Add(Columns.m_Message, typeof(string));
			workingColumn.AllowDBNull = true;
			workingColumn = storage.Columns.Add(Columns.m_Details, typeof(string));
			workingColumn.AllowDBNull = true;

			return storage;
		}
		#endregion Helpers
	}


	/// <summary>Memory based storage for trace events.</summary>
	public class TraceMemoryLogWriter : MemoryLogWriter
	{
		/// <summary>Create an instance of trace events memory storage.</summary>
		/// <param name="name">Log name.</param>
		public TraceMemoryLogWriter(string name)
			: base(name)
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
			return level != LogLevel.ADMIN;
		}
	}

	/// <summary>Memory storage for administration events.</summary>
	public class AdminMemoryLogWriter : MemoryLogWriter
	{
		/// <summary>Create an instance of administration events memory storage.</summary>
		/// <param name="name">Log name.</param>
		public AdminMemoryLogWriter(string name)
			: base(name)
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
			return level == LogLevel.ADMIN;
		}
	}
}
