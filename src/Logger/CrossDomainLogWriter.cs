using System;

namespace ForeignMigratorCore.Logger
{	
	/// <summary>
	/// Lig writer for cross domain logging
	/// </summary>
	public class CrossDomainLogWriter : AbstractLogWriter
	{
		public const string DOMAIN_LOGGER = "DomainLogger";
		private const string DOMAIN_LOGDATA = "DomainLogData";

		[ThreadStatic]
		private static bool m_dowrite = false;

		static CrossDomainLogWriter m_trace;
		static CrossDomainLogWriter m_admin;

		/// <summary>
		/// Log event from current application domain to domain logger domain
		/// </summary>
		public static void WriteCrossDomainLog()
		{
			LogData logData = AppDomain.CurrentDomain.GetData(DOMAIN_LOGDATA) as LogData;
			if(logData != null)
			{
				Logger.Log(logData);
			}
		}

		/// <summary>
		/// Check if cross domain log is on
		/// </summary>
		/// <returns>True of cross domail log is on and vice versa</returns>
		public static bool IsCrossDomainLogOn()
		{
			return m_trace != null && m_admin != null;
		}

		/// <summary>
		/// Create cross domain log wriaters
		/// </summary>
		public static void CreateCrossDomainLog()
		{
			if(m_trace == null)
			{
				m_trace = new TraceCrossDomainLogWriter("TraceCrossDomain");
				Logger.AddLogWriter(m_trace);
			}

			if(m_admin == null)
			{
				m_admin = new AdminCrossDomainLogWriter("AdminCrossDomain");
				Logger.AddLogWriter(m_admin);
			}
			// set domain unload event to clear log initialization
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
		}

		private static void OnDomainUnload(object sender, EventArgs e)
		{
			if(m_trace != null) Logger.RemoveLogWriter(m_trace.GetType());
			m_trace = null;

			if(m_admin != null) Logger.RemoveLogWriter(m_admin.GetType());
			m_admin = null;
		}


		/// <summary>
		/// Set application domain for logger
		/// </summary>
		/// <param name="domain">Appplication domain</param>
		public static void SetDomainLogger(AppDomain domain)
		{
			domain.SetData(DOMAIN_LOGGER, AppDomain.CurrentDomain);
			domain.DoCallBack(new CrossAppDomainDelegate(CreateCrossDomainLog));
		}

		public CrossDomainLogWriter(string name)
			: base(name)
		{
		}

		protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
		{
			if(m_dowrite) return;

			try
			{
				m_dowrite = true;

				AppDomain logDomain = AppDomain.CurrentDomain.GetData(DOMAIN_LOGGER) as AppDomain;
				if(logDomain != null)
				{
					logDomain.SetData(DOMAIN_LOGDATA, new LogData(level, message, details, date));
					logDomain.DoCallBack(new CrossAppDomainDelegate(WriteCrossDomainLog));
					logDomain.SetData(DOMAIN_LOGDATA, null);
				}
			}
			catch(Exception)
			{
				// ignore error while writing log
			}

			m_dowrite = false;
		}
	}

	/// <summary>
	/// Log writer for cross domain trace exceptions
	/// </summary>
	public class TraceCrossDomainLogWriter : CrossDomainLogWriter
	{
		public TraceCrossDomainLogWriter(string name)
			: base(name)
		{
		}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			return level != LogLevel.ADMIN;
		}	
	}

	/// <summary>
	/// Log writer for cross domain admin events
	/// </summary>
	public class AdminCrossDomainLogWriter : CrossDomainLogWriter
	{
		public AdminCrossDomainLogWriter(string name)
			: base(name)
		{
		}

		protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
		{
			return level == LogLevel.ADMIN;
		}
	}

}
