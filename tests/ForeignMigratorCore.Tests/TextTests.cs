/*
 * Tests for the core library's text and utility helpers, driven through xUnit facts. The parser
 * tests feed strings or a temp file into Parser or CommonParser and collect the tokens with Words.
 * Other tests cover name and email validation, random passwords, running a child process,
 * capability XML, and execution-result XML, which ExecutionResult turns back into a DOM. The last
 * test reads the shared Logs.Trace after clearing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class TextTests
	{
		/// <summary>
		/// Calls NextWord until it returns null, which is the end-of-input signal, and keeps the
		/// words in the order they were read.
		/// </summary>
		static string[] Words(Parser parser)
		{
			List<string> words = new List<string>();
			string word;
			while ((word = parser.NextWord()) != null)
				words.Add(word);
			return words.ToArray();
		}

		[Fact]
		public void ParserSkipsCommentsAndKeepsQuotes()
		{
			// Quoted words keep their quote marks. All three comment forms are dropped: hash to
			// end of line, double slash to end of line, and a slash-star block that spans a
			// newline.
			Assert.Equal(new[] { "word1", "'quoted str'", "next", "last", "\"a\"" },
				Words(new CommonParser("word1 'quoted str' # comment\n next // comment\n /* multi \n line */ last \"a\"")));
			// An escaped quote stays inside its quoted word, and a comma becomes its own word even
			// when it is glued to "end".
			Assert.Equal(new[] { "key", "'it\\'s'", "end", ",", "x" }, Words(new CommonParser("key 'it\\'s' end, x")));
			// the plain parser knows no comments
			Assert.Equal(new[] { "x", "#", "y" }, Words(new Parser("x # y")));
			// With NoCommentStrings set to false, the comment comes back as the single word "#
			// note". It stops at the newline, so "b" is still read after it.
			Parser keepComments = new CommonParser("a # note\nb");
			keepComments.NoCommentStrings = false;
			Assert.Equal(new[] { "a", "# note", "b" }, Words(keepComments));
		}

		[Fact]
		public void ParserPeeksSearchesAndRestoresContext()
		{
			Parser parser = new CommonParser("one two three four five");
			// GetNextWord(true) returns "one" without consuming it, because the NextWord call
			// after it returns "one" again.
			Assert.Equal("one", parser.GetNextWord(true));
			Assert.Equal("one", parser.NextWord());
			object context = parser.SaveContext();
			Assert.Equal("two", parser.NextWord());
			// The context was saved after "one", so restoring it undoes the read of "two".
			parser.RestoreContext(context);
			Assert.Equal("two", parser.GetNextWord(false));
			// Searches ignore case: "THREE" matches "three". ReadToWords returns the candidate as
			// written ("Five"), not the text's "five".
			Assert.True(parser.ReadToWord("THREE"));
			Assert.Equal("Five", parser.ReadToWords(new[] { "Five", "zero" }));
			// Searching only goes forward, so the already-passed "one" is not found. The failed
			// search leaves the parser at the end, where NextWord gives null.
			Assert.False(parser.ReadToWord("one"));
			Assert.Null(parser.NextWord());
			// An empty candidate list throws ArgumentException. A context object that did not come
			// from SaveContext throws InvalidCastException.
			Assert.Throws<ArgumentException>(() => parser.ReadToWords(new string[0]));
			Assert.Throws<InvalidCastException>(() => parser.RestoreContext("no context"));

			// Surrounding spaces are trimmed and one matching pair of quotes is removed.
			// Mismatched quotes, as in 'x", leave the string unchanged.
			Assert.Equal("a b", Parser.UnQuoteString(" 'a b' "));
			Assert.Equal("x", Parser.UnQuoteString("\"x\""));
			Assert.Equal("'x\"", Parser.UnQuoteString("'x\""));
		}

		[Fact]
		public void ParserReadsFile()
		{
			string path = Path.Combine(Temp.NewDirectory(), "migrator.conf");
			// The file uses CRLF endings and has a blank line; the header comment disappears and
			// "host one" stays one quoted word.
			File.WriteAllText(path, "# header\r\nserver = \"host one\"\r\n\r\nport 8080\r\n");
			using (Parser parser = new CommonParser(path, true))
				Assert.Equal(new[] { "server", "=", "\"host one\"", "port", "8080" }, Words(parser));
		}

		[Fact]
		public void NameRulesCheckDomainsAndEmails()
		{
			// A valid domain needs a dot, so "localhost" fails. It may hold hyphens and digits,
			// but it must not start with a hyphen or contain an underscore.
			Assert.True(ForeignMigratorCore.NameRules.IsCorrectDomainName("sub-1.example.com"));
			Assert.False(ForeignMigratorCore.NameRules.IsCorrectDomainName("localhost"));
			Assert.False(ForeignMigratorCore.NameRules.IsCorrectDomainName("-bad.com"));
			Assert.False(ForeignMigratorCore.NameRules.IsCorrectDomainName("bad_name.com"));
			// A bare local part and a full address are both accepted. In the full form the domain
			// is checked as well, so an underscore there fails.
			Assert.True(ForeignMigratorCore.NameRules.IsCorrectEmailName("john.doe+list"));
			Assert.True(ForeignMigratorCore.NameRules.IsCorrectEmailName("john@example.com"));
			Assert.False(ForeignMigratorCore.NameRules.IsCorrectEmailName("john@bad_domain.com"));
			Assert.False(ForeignMigratorCore.NameRules.IsCorrectEmailName(".john"));
			Assert.True(ForeignMigratorCore.NameRules.IsValidEmail("a.b-c@mail.example.org"));
			// A bracketed IPv4 literal is accepted as the domain, but a domain without a dot is
			// rejected.
			Assert.True(ForeignMigratorCore.NameRules.IsValidEmail("a@[10.0.0.1]"));
			Assert.False(ForeignMigratorCore.NameRules.IsValidEmail("a@example"));
			Assert.Throws<ArgumentNullException>(() => ForeignMigratorCore.NameRules.IsCorrectDomainName(null));
			Assert.Throws<ArgumentException>(() => ForeignMigratorCore.NameRules.IsValidEmail(""));
		}

		[Fact]
		public void PasswordsHaveLengthAndThreeCategories()
		{
			// Each generated character must come from one of these four sets, and each password
			// must use at least three of them.
			string[] categories = { "abcdefghijklmnopqrstuvwxyz", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "0123456789", "!@$%*-+=:;<>,.?_" };
			Assert.Equal(8, Password.GenerateRandomString().Length);
			for (int i = 0; i < 200; i++)
			{
				// i % 20 cycles the length through 4 to 23; for example, i = 25 gives 9. Even
				// 4-character passwords must cover three sets.
				string password = Password.GenerateRandomString(4 + i % 20);
				Assert.Equal(4 + i % 20, password.Length);
				Assert.All(password, c => Assert.Contains(categories, category => category.IndexOf(c) >= 0));
				Assert.True(categories.Count(category => password.IndexOfAny(category.ToCharArray()) >= 0) >= 3, password);
			}
		}

		[Fact]
		public void ProcessHelperCapturesExitCodeAndOutput()
		{
			int exitCode;
			string stdOut, stdErr;
			// The command runs through /bin/sh, so the test needs a Unix shell. The exit code and
			// each stream are captured separately, including the trailing newline.
			ProcessHelper.SyncExecuteSlientCommand("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", out exitCode, out stdOut, out stdErr);
			Assert.Equal(3, exitCode);
			Assert.Equal("out\n", stdOut);
			Assert.Equal("err\n", stdErr);

			// A program that cannot be found gives -1 and null outputs rather than throwing; only
			// an empty command name throws.
			ProcessHelper.SyncExecuteSlientCommand("/no/such/program", "", out exitCode, out stdOut, out stdErr);
			Assert.Equal(-1, exitCode);
			Assert.Null(stdOut);
			Assert.Null(stdErr);
			Assert.Throws<ArgumentException>(() => ProcessHelper.SyncExecuteSlientCommand("", "", out exitCode, out stdOut, out stdErr));
		}

		[Fact]
		public void CapabilityInfoWritesXml()
		{
			CapabilityInfo info = new CapabilityInfo();
			// Only the two calls passing true produce 5.2 elements. They are not merged, while the
			// call without the flag adds nothing.
			info.AddComponent("php", "5.2", true);
			info.AddComponent("php", "5.2", true);
			info.AddComponent("php", "5.2");
			info.AddComponent("php", "7.0", true);
			info.AddResource("disk", "10");
			info.AddMisc("mode", "full");
			info.AddDatabaseServer("mysql", "localhost", "3306", true, "5.1");
			StringBuilder text = new StringBuilder();
			// Leaving out the XML declaration lets the string comparison start at the root
			// element.
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
				info.WriteToXml(writer);
			Assert.Equal("<capability-info><components>"
				+ "<component><name>php</name><value>5.2</value></component>"
				+ "<component><name>php</name><value>5.2</value></component>"
				+ "<component><name>php</name><value>7.0</value></component></components>"
				+ "<resource-usage><resource><name>disk</name><value>10</value></resource></resource-usage>"
				+ "<miscellaneous><setting><name>mode</name><value>full</value></setting></miscellaneous>"
				+ "<database-servers><database-server><type>mysql</type><host>localhost</host><port>3306</port>"
				+ "<local>true</local><version>5.1</version></database-server></database-servers></capability-info>", text.ToString());
		}

		static XmlDocument ExecutionResult(Exception ex)
		{
			MemoryStream stream = new MemoryStream();
			Msc.WriteExecutionResult(new StreamWriter(stream), ex);
			XmlDocument xml = new XmlDocument();
			// The writer's bytes are decoded as UTF-8, and a leading byte order mark is trimmed so
			// LoadXml sees the root element first.
			xml.LoadXml(Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
			return xml;
		}

		[Fact]
		public void ExecutionResultCarriesNestedMessagesAndResolution()
		{
			// A null exception gives a success status with no child elements.
			Assert.Equal("<execution-result status=\"success\" />", ExecutionResult(null).DocumentElement.OuterXml);

			Exception ex = new MigratorException("outer", new InvalidOperationException("inner"));
			ex.Data["resolution"] = "do this";
			// The resolution from Data comes before the nested message, and the inner exception
			// nests as a child message.
			Assert.Equal("<execution-result status=\"error\"><message severity=\"error\"><description>outer</description>"
				+ "<resolution>do this</resolution><message severity=\"error\"><description>inner</description></message>"
				+ "</message></execution-result>", ExecutionResult(ex).DocumentElement.OuterXml);
		}

		[Fact]
		public void HandleExceptionLogsAndRethrowsByDefault()
		{
			// Logs.Trace is shared, so it is cleared first to keep messages from other tests out
			// of the count.
			Logs.Trace.Clear();
			Exception ex = new InvalidOperationException("handled");
			Assert.Same(ex, Assert.Throws<InvalidOperationException>(() => Msc.HandleException(ex)));
			Msc.HandleException(ex, false);
			Msc.HandleException(ex, false, false);
			// Of three calls, exactly two leave an INFO message holding both "Exception_handled"
			// and the exception text. The calls passing false return instead of rethrowing.
			Assert.Equal(2, Logs.Messages(Logs.Trace, Logger.LogLevel.INFO).Count(m => m.Contains("Exception_handled") && m.Contains("handled")));
		}
	}
}
