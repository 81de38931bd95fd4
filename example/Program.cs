using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;

// Serves a domain name checker over the secure channel on loopback and calls it as a client.
// Usage: Example.exe <server login> <server password> <client login> <client password> <domain>...
class Program
{
	class Checker : ICredentialsChecker
	{
		readonly string m_login, m_password;

		public Checker(string login, string password)
		{
			m_login = login;
			m_password = password;
		}

		public void CheckCredentials(string login, string password)
		{
			// The comparison is ordinal and case-sensitive, and either mismatch throws. Main
			// catches this exception type around the remote call and returns 1.
			if (login != m_login || password != m_password)
				throw new InvalidUserLoginPasswordException();
		}
	}

	/// <summary>
	/// Deriving from MarshalByRefObject makes Activator.GetObject hand out a proxy. Calls on that
	/// proxy go through both channels and their sinks rather than straight to the object.
	/// </summary>
	public class DomainService : MarshalByRefObject
	{
		public string[] Check(string[] domains)
		{
			Logger.Info("Checking " + domains.Length + " domain names");
			// The output keeps the input order: line i is domain i followed by its verdict.
			return Array.ConvertAll(domains, d => d + (NameRules.IsCorrectDomainName(d) ? " is a valid domain name" : " is not a valid domain name"));
		}
	}

	static int Main(string[] args)
	{
		if (args.Length < 5)
		{
			Console.WriteLine("Usage: Example.exe <server login> <server password> <client login> <client password> <domain>...");
			return 2;
		}

		MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
		string logPath = Path.Combine(MigratorConfig.LogsDirectory, "example.log");
		Logger.AddLogWriter(new TraceFileLogWriter("trace", logPath));

		// Port 0 lets the system pick a free port, and bindTo keeps the listener on loopback. The
		// distinct names "server" and "client" matter because remoting refuses to register two
		// channels under the same name.
		IDictionary serverProperties = new Hashtable { { "name", "server" }, { "port", 0 }, { "bindTo", "127.0.0.1" } };
		SecureServerChannelSinkProvider serverProvider = new SecureServerChannelSinkProvider(new Checker(args[0], args[1]));
		// The server chain puts the secure sink nearest the transport, ahead of the binary
		// formatter. The client chain below is the mirror: the formatter comes first and the
		// secure sink is last, next to the transport.
		serverProvider.Next = new BinaryServerFormatterSinkProvider();
		TcpServerChannel server = new TcpServerChannel(serverProperties, serverProvider);
		ChannelServices.RegisterChannel(server, false);
		RemotingServices.Marshal(new DomainService(), "domains");

		BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
		clientProvider.Next = new SecureClientChannelSinkProvider(Guid.NewGuid(), args[2], args[3]);
		ChannelServices.RegisterChannel(new TcpClientChannel(new Hashtable { { "name", "client" } }, clientProvider), false);

		string url = server.GetUrlsForUri("domains")[0];
		DomainService service = (DomainService)Activator.GetObject(typeof(DomainService), url);
		int result = 0;
		try
		{
			// For example, with args a b c d x.com y.org, domains holds the 2 entries x.com and
			// y.org. The check in Main guarantees at least one entry.
			string[] domains = new string[args.Length - 4];
			Array.Copy(args, 4, domains, 0, domains.Length);
			foreach (string line in service.Check(domains))
				Console.WriteLine(line);
		}
		catch (InvalidUserLoginPasswordException ex)
		{
			Console.WriteLine(ex.Message);
			result = 1;
		}
		Console.WriteLine("Log: " + logPath);
		return result;
	}
}
