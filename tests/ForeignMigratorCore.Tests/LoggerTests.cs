/*
 * Checks how the static Logger routes events to its writers: file writers take only their own
 * levels, memory writers filter by level and period, writers are kept by name and type, FileLog
 * and AdminFileLog feed the trace and admin writers, error and warning handlers apply per session,
 * and a child application domain logs into this one. The memory writers in Logs are registered
 * once and shared by all tests. So tests clear them before logging, or tag their messages with a
 * new GUID, and read back only their own entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ForeignMigratorCore.Logger;
using Xunit;
using L = ForeignMigratorCore.Logger.Logger;

namespace ForeignMigratorCore.Tests
{
	public class LoggerTests
	{
		/// <summary>
		/// Sends one event at each of the five levels; Info carries details and Error an exception,
		/// so the checks below can see where each of these ends up.
		/// </summary>
		static void LogEachLevel(string tag)
		{
			L.Debug(tag + " debug");
			L.Info(tag + " info", "some details");
			L.Warning(tag + " warning");
			L.Error(tag + " error", new InvalidOperationException("boom"));
			L.Admin(tag + " admin");
		}

		[Fact]
		public void FileWritersTakeOnlyTheirLevels()
		{
			string dir = Path.Combine(Temp.NewDirectory(), "missing", "logs");
			string tag = Guid.NewGuid().ToString("N");
			AbstractLogWriter[] writers = {
				new TraceFileLogWriter("trace-file", Path.Combine(dir, "trace.log")),
				new AdminFileLogWriter("admin-file", Path.Combine(dir, "admin.log")),
				new CustomFileLogWriter("custom-file", Path.Combine(dir, "custom.log")),
				new TraceXmlFileLogWriter("xml-file", Path.Combine(dir, "trace.xml")) };
			Assert.True(Directory.Exists(dir));
			foreach (AbstractLogWriter writer in writers)
				Assert.Same(writer, L.AddLogWriter(writer));
			try
			{
				LogEachLevel(tag);
			}
			finally
			{
				// Removal goes by type and runs in finally, so these file writers never receive
				// events from other tests, even if logging throws.
				foreach (AbstractLogWriter writer in writers)
					L.RemoveLogWriter(writer.GetType());
			}

			string[] trace = File.ReadAllLines(Path.Combine(dir, "trace.log"));
			// Each line is cut after its first "] " and before " ( System", so the error line
			// compares without its exception text. The trace file gets the four levels below
			// Admin, and Info details appear inside " ( ... )".
			Assert.Equal(new[] { "DEBUG: " + tag + " debug", "INFO: " + tag + " info ( some details )", "WARNING: " + tag + " warning", "ERROR: " + tag + " error" },
				trace.Select(line => line.Substring(line.IndexOf("] ") + 2).Split(new[] { " ( System" }, StringSplitOptions.None)[0]));
			Assert.Contains("boom", trace[3]);

			string admin = File.ReadAllText(Path.Combine(dir, "admin.log"));
			// The admin file holds one line, the admin event, ending in " : " and the message.
			Assert.EndsWith(" : " + tag + " admin" + Environment.NewLine, admin);
			Assert.Single(File.ReadAllLines(Path.Combine(dir, "admin.log")));

			// The custom file writer takes all five events.
			Assert.Equal(5, File.ReadAllLines(Path.Combine(dir, "custom.log")).Length);

			XmlDocument xml = new XmlDocument();
			xml.Load(Path.Combine(dir, "trace.xml"));
			XmlNodeList entries = xml.SelectNodes("/Entries/Entry");
			// The XML trace writer keeps only the warning and the error, as Entry elements with
			// level, message and details attributes.
			Assert.Equal(2, entries.Count);
			Assert.Equal("WARNING", entries[0].Attributes["level"].Value);
			Assert.Equal(tag + " warning", entries[0].Attributes["message"].Value);
			Assert.Equal("ERROR", entries[1].Attributes["level"].Value);
			Assert.Contains("boom", entries[1].Attributes["details"].Value);
		}

		[Fact]
		public void MemoryWritersSelectByLevelAndPeriodAndExtract()
		{
			string tag = Guid.NewGuid().ToString("N");
			Logs.Trace.Clear();
			Logs.Admin.Clear();
			LogEachLevel(tag);

			// Level 0 selects every level, while LogLevel.ERROR selects only that level; Messages
			// looks one minute either side of now.
			Assert.Equal(new[] { tag + " debug", tag + " info", tag + " warning", tag + " error" }, Logs.Messages(Logs.Trace, 0));
			Assert.Equal(new[] { tag + " error" }, Logs.Messages(Logs.Trace, LogLevel.ERROR));
			Assert.Empty(Logs.Trace.Select(0, DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1)));
			LogData info = Logs.Trace.Select((byte)LogLevel.INFO, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)).Single();
			Assert.Equal("some details", info.DetailMessage);
			Assert.Equal(LogLevel.INFO, info.Level);
			// a period inside one second keeps its fractions
			Assert.Equal(tag + " info", Logs.Trace.Select(0, info.Date, info.Date).Single().Message);
			Assert.Empty(Logs.Trace.Select((byte)LogLevel.INFO, info.Date.AddTicks(1), DateTime.Now));

			// ExtractAll removes what it returns, so the second call is empty.
			Assert.Equal(new[] { tag + " admin" }, Logs.Admin.ExtractAll().Select(d => d.Message));
			Assert.Empty(Logs.Admin.ExtractAll());
			// an event with details alone is read back with no message
			L.Admin(null, tag + " details");
			Assert.Null(Logs.Admin.ExtractAll().Single().Message);
			Logs.Trace.Clear();
			Assert.Empty(Logs.Messages(Logs.Trace, 0));
		}

		[Fact]
		public void WritersAreManagedByNameAndType()
		{
			Assert.Same(Logs.Trace, L.GetLogWriter("tests-trace"));
			// Names are unique across writer types, so a name that is already taken throws even
			// for another type.
			Assert.Throws<ArgumentException>(() => L.AddLogWriter(new AdminMemoryLogWriter("tests-trace")));
			// A second AdminMemoryLogWriter is not added: the one already registered comes back
			// and the new name stays unknown.
			Assert.Same(Logs.Admin, L.AddLogWriter(new AdminMemoryLogWriter("another-admin")));
			Assert.Null(L.GetLogWriter("another-admin"));
			Assert.Equal(new AbstractLogWriter[] { Logs.Trace }, L.GetLogWriters(typeof(TraceMemoryLogWriter)));
			Assert.Throws<ArgumentNullException>(() => L.AddLogWriter(null));

			L.AddLogWriter(new CustomFileLogWriter("custom-removed", Path.Combine(Temp.NewDirectory(), "c.log")));
			L.RemoveLogWriter(typeof(CustomFileLogWriter));
			Assert.Null(L.GetLogWriter("custom-removed"));
		}

		[Fact]
		public void FileLogReachesTraceWritersAndAdminFileLogAdminWriters()
		{
			string path = Path.Combine(Temp.NewDirectory(), "new", "file.log");
			Logs.Trace.Clear();
			Logs.Admin.Clear();
			// FileLog entries reach trace writers at LogLevel.Info. AdminFileLog entries reach
			// admin writers at LogLevel.TechInfo and never at INFO.
			FileLog.InitLog(path, MigrLogType.CreateLog);
			FileLog.AddLog("plain entry");
			FileLog.AddRawLog("raw entry");
			FileLog.AddFormattedEntry("{0} of {1}", 1, 2);
			FileLog.AddSeparationLine1();
			FileLog.AddSeparationLine2();
			// Format item 5 has no argument and one argument is null. This entry is not forwarded
			// (see 210); instead the file gets the error block checked at 215, with null written
			// as <NullReference>.
			FileLog.AddFormattedEntry("bad {5} format", "arg", null);
			FileLog.CloseLog();
			AdminFileLog.InitLog(path + ".admin", MigrLogType.MemoryLog);
			AdminFileLog.AddLog("admin entry");
			AdminFileLog.AddFormattedEntry("admin {0}", "formatted");
			AdminFileLog.AddSeparationLine1();
			AdminFileLog.CloseLog();
			// a bare file name is a file in the current folder
			string bare = Guid.NewGuid().ToString("N") + ".log";
			AdminFileLog.InitLog(bare, MigrLogType.CreateLog);
			AdminFileLog.CloseLog();
			Assert.True(File.Exists(bare));
			File.Delete(bare);

			// Separation lines are 50 dashes and 50 equals signs. The file's error block uses
			// rules of 59.
			Assert.Equal(new[] { "plain entry", "raw entry", "1 of 2", new string('-', 50), new string('=', 50) }, Logs.Messages(Logs.Trace, LogLevel.Info));
			Assert.Equal(new[] { "admin entry", "admin formatted", new string('-', 50) }, Logs.Messages(Logs.Admin, LogLevel.TechInfo));
			Assert.Empty(Logs.Messages(Logs.Admin, LogLevel.INFO));

			// After CloseLog, the file holds only the error block, without the plain entries.
			string[] errorBlock = File.ReadAllLines(path);
			Assert.Equal(new[] { new string('-', 59), "Log Error \"Format or args is a null reference.\": ", "Message: ", "bad {5} format",
				"Args: ", "arg", "<NullReference>", new string('=', 59) }, errorBlock);
		}

		[Fact]
		public void ErrorsAndWarningsAreProcessedInSessions()
		{
			Exception error = new InvalidOperationException("error");
			Exception warning = new InvalidOperationException("warning");
			L.OpenSession();
			try
			{
				// With no OnError handler in the session, ProcessError rethrows the very exception
				// it was given.
				Assert.Same(error, Assert.Throws<InvalidOperationException>(() => L.ProcessError(error)));
				int seen = 0;
				// The handler cancels only the expected error. Other exceptions are still thrown
				// after the handler has run, which is why seen reaches 2.
				L.OnError += (sender, args) => { seen++; args.Canceled = args.Error == error; };
				L.ProcessError(error);
				Assert.Throws<ArgumentException>(() => L.ProcessError(new ArgumentException()));
				Assert.Equal(2, seen);

				L.OnWarning += (sender, args) => args.Canceled = true;
				L.ProcessWarning(warning);

				// registered in a nested session, carried to this one when it closes
				L.OpenSession();
				L.RegisterError(error);
				L.RegisterWarning(warning);
				// the nested session has no handlers of its own
				Assert.Throws<InvalidOperationException>(() => L.ProcessRegisteredErrors());
				Assert.Throws<InvalidOperationException>(() => L.ProcessRegisteredWarnings());
				L.CloseSession();

				// The error and warning registered in the closed nested session are processed
				// here, where the handlers exist, so seen becomes 3.
				L.ProcessRegisteredErrors();
				L.ProcessRegisteredWarnings();
				Assert.Equal(3, seen);
				L.RegisterError(new ArgumentException());
				Assert.Throws<ArgumentException>(() => L.ProcessRegisteredErrors());
				L.ResetRegistredErrors();
				L.ProcessRegisteredErrors();
				// seen reaches 5: one call for the ArgumentException thrown at 250, and one more
				// from the processing after the reset, which throws nothing.
				Assert.Equal(5, seen);
				L.ResetRegistredWarnings();
			}
			finally
			{
				L.CloseSession();
			}
			// Once the outer session closes, its handlers no longer apply, and the error is
			// rethrown.
			Assert.Throws<InvalidOperationException>(() => L.ProcessError(error));
		}

		[Fact]
		public void IgnoredErrorIsLoggedAsWarning()
		{
			Logs.Trace.Clear();
			L.IgnoreError("while testing", new Exception("outer", new Exception("inner")));
			LogData warning = Logs.Trace.ExtractAll().Single();
			Assert.Equal(LogLevel.WARNING, warning.Level);
			// IgnoreError logs one WARNING whose message is "Exception ignored: ", the text and
			// the outer exception. The inner exception appears under the details.
			Assert.StartsWith("Exception ignored: while testing ( System.Exception: outer", warning.Message);
			Assert.Contains("Additional error information:", warning.DetailMessage);
			Assert.Contains("inner", warning.DetailMessage);
		}

		static void LogInChildDomain()
		{
			L.Info("from the child domain");
			L.Admin("admin from the child domain");
		}

		[Fact]
		public void ChildDomainLogsReachParentWriters()
		{
			Logs.Trace.Clear();
			Logs.Admin.Clear();
			AppDomain child = AppDomain.CreateDomain("child", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				// The child domain has its own static Logger; after this call, its Info and Admin
				// events arrive at this domain's trace and admin writers.
				CrossDomainLogWriter.SetDomainLogger(child);
				child.DoCallBack(LogInChildDomain);
			}
			finally
			{
				AppDomain.Unload(child);
			}
			Assert.Equal(new[] { "from the child domain" }, Logs.Messages(Logs.Trace, 0));
			Assert.Equal(new[] { "admin from the child domain" }, Logs.Messages(Logs.Admin, 0));
		}
	}
}
