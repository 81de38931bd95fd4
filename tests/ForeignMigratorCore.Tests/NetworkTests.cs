using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class NetworkTests : IDisposable
	{
		// 127.0.0.2 is no address of an adapter here: a remote host whose admin share C$ is this folder (MONO_IOMAP=all)
		const string RemoteShare = "/127.0.0.2/C$";
		readonly string m_local = Temp.NewDirectory();

		public void Dispose()
		{
			if (Directory.Exists("/127.0.0.2"))
				Directory.Delete("/127.0.0.2", true);
		}

		[Fact]
		public void AdapterListsHoldLoopback()
		{
			Assert.Contains("127.0.0.1", NetworkAdapters.IPAddressStringList);
			Assert.Contains(IPAddress.Loopback, NetworkAdapters.IPAddressList);
			Assert.DoesNotContain("127.0.0.2", NetworkAdapters.IPAddressStringList);
			Assert.Contains("lo", NetworkAdapters.InterfaceList);
			// MAC addresses come as six uppercase hex pairs separated by colons.
			Assert.All(NetworkAdapters.MacAddressList, mac => Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mac));
			// DNSStrList is DNSList turned to strings, in the same order.
			Assert.Equal(NetworkAdapters.DNSStrList, NetworkAdapters.DNSList.Select(a => a.ToString()));

			// Name lookup ignores case. Name2Setting and Setting2Name map both ways, and an
			// unknown name or setting gives null.
			string loopbackId = NetworkAdapters.Name2Setting("LO");
			Assert.NotNull(loopbackId);
			Assert.Equal("lo", NetworkAdapters.Setting2Name(loopbackId));
			Assert.Null(NetworkAdapters.Name2Setting("no-such-adapter"));
			Assert.Null(NetworkAdapters.Setting2Name("999999"));
			Assert.Contains(new DictionaryEntry(loopbackId, "lo"), NetworkAdapters.Settings);

			Assert.Equal("lo", NetworkAdapters.SettingID2Adapter(loopbackId).PublicName);
			// A setting ID holding quotes and an OR clause matches no adapter, and neither does a
			// lone backslash.
			Assert.Null(NetworkAdapters.SettingID2Adapter(loopbackId + "' OR Index != '"));
			Assert.Null(NetworkAdapters.SettingID2Adapter("\\"));

			NetworkAdapters all = new NetworkAdapters(false, false, false);
			// The indexer takes a name, ignoring case, or a position, and the enumeration starts
			// with the same adapter as index 0.
			Assert.Equal("lo", all["LO"].PublicName);
			Assert.Null(all["no-such-adapter"]);
			Assert.Equal(all.Count, all.Cast<NetworkAdapter>().Count());
			Assert.Equal(all[0].PublicName, all.Cast<NetworkAdapter>().First().PublicName);
			Assert.Contains("127.0.0.1", all["lo"].Configure().IPAddress);
			Assert.Equal(1, new NetworkAdapters("NetConnectionID = 'lo'").Count);
		}

		[Fact]
		public void DeletedAddressLeavesTheLists()
		{
			object[] result = Isolated.Run(() =>
			{
				NetworkAdapterConfiguration loopback = new NetworkAdapters()["lo"].Configure();
				bool before = loopback.ContainsIPAddress("127.0.0.1");
				new NetworkAdapters().DeleteIPAddress("127.0.0.1");
				Isolated.Return(before, NetworkAdapters.IPAddressStringList.Contains("127.0.0.1"), new NetworkAdapters()["lo"].Configure().IPAddress.Length);
			});
			// Before the deletion lo held 127.0.0.1. Afterwards the address list lacks it and lo's
			// configuration has no addresses.
			Assert.Equal(new object[] { true, false, 0 }, result);
			Assert.Contains("127.0.0.1", NetworkAdapters.IPAddressStringList);
		}

		[Fact]
		public void RemoteHostClassesWorkOnThisMachine()
		{
			// A null host and "localhost" both count as this machine: paths pass through
			// unchanged, and HostName keeps the value given.
			foreach (string host in new[] { null, "localhost" })
			{
				RemoteHostFile file = new RemoteHostFile(host, "user", "password");
				RemoteHostDirectory directory = new RemoteHostDirectory(host, "user", "password");
				Assert.True(file.WorkInLocalMachine);
				Assert.Equal(m_local, directory.GetRemotePath(m_local));
				Assert.Equal(host, file.HostName);

				string source = Path.Combine(m_local, "a.txt");
				File.WriteAllText(source, host ?? "none");
				string copy = Path.Combine(m_local, "b.txt");
				file.Copy(source, copy, true);
				Assert.True(file.Exists(copy));
				file.Delete(copy);
				Assert.False(file.Exists(copy));

				// The copy goes to a sibling folder named after the host, so the two passes do not
				// collide with no overwrite.
				string folderCopy = Path.Combine(m_local + "-copy", host ?? "none");
				directory.Copy(m_local, folderCopy, false);
				Assert.True(directory.Exists(folderCopy));
				Assert.Equal(new[] { Path.Combine(folderCopy, "a.txt") }, directory.GetFiles(folderCopy));
				// GetDirectories returns full paths; the filter keeps the folder copied in this
				// pass.
				Assert.Equal(new[] { Path.Combine(m_local + "-copy", host ?? "none") }, directory.GetDirectories(m_local + "-copy").Where(d => d == folderCopy));
				directory.Delete(folderCopy);
				Assert.False(directory.Exists(folderCopy));
			}
			// a host that cannot be resolved is an error, not this machine
			Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => new RemoteHostFile("no-such-host.invalid", "user", "password"));
		}

		[Fact]
		public void RemoteHostClassesWorkOnAnotherHostThroughItsShare()
		{
			// Remote paths under C:\data map to this folder through the share.
			Directory.CreateDirectory(RemoteShare + "/data/sub");
			File.WriteAllText(RemoteShare + "/data/remote.txt", "remote");
			RemoteHostFile file = new RemoteHostFile("127.0.0.2", "user", "password");
			RemoteHostDirectory directory = new RemoteHostDirectory("127.0.0.2", "user", "password");
			Assert.False(file.WorkInLocalMachine);
			Assert.Equal(@"\\127.0.0.2\C$\data", directory.GetRemotePath(@"C:\data"));

			directory.ConnectToNetworkResource();
			directory.CancelNetworkConnection();
			// Only the second cancel throws: a plain Exception whose message carries the code the
			// test expects.
			Assert.Equal("This network connection does not exist. errorCode = 2250",
				Assert.Throws<Exception>(() => directory.CancelNetworkConnection()).Message);

			string local = Path.Combine(m_local, "local.txt");
			file.Copy(@"C:\data\remote.txt", local, false);
			Assert.Equal("remote", File.ReadAllText(local));
			// This overload copies the local file to the remote path, as the later check through
			// the share confirms.
			file.Copy(local, true, @"C:\data\uploaded.txt", false, false);
			Assert.True(file.Exists(@"C:\data\uploaded.txt"));
			Assert.False(file.Exists(local + ".none", true));
			file.Delete(@"C:\data\uploaded.txt");
			Assert.False(File.Exists(RemoteShare + "/data/uploaded.txt"));

			Assert.True(directory.Exists(@"C:\data"));
			Assert.Equal(new[] { "remote.txt" }, directory.GetFiles(@"C:\data").Select(Path.GetFileName));
			Assert.Equal(new[] { "sub" }, directory.GetDirectories(@"C:\data").Select(Path.GetFileName));
			string localCopy = Path.Combine(m_local, "copy");
			directory.Copy(@"C:\data", localCopy, false);
			Assert.Equal("remote", File.ReadAllText(Path.Combine(localCopy, "remote.txt")));
			directory.Copy(localCopy, true, @"C:\uploaded", false, false);
			Assert.Equal("remote", File.ReadAllText(RemoteShare + "/uploaded/remote.txt"));
			directory.Delete(@"C:\uploaded");
			Assert.False(Directory.Exists(RemoteShare + "/uploaded"));

			Logs.Trace.Clear();
			// Copying a missing remote folder throws DirectoryNotFoundException. It also logs an
			// INFO entry naming the folder and containing "Exception_handled", which is read from
			// a freshly cleared trace writer.
			Assert.Throws<DirectoryNotFoundException>(() => directory.Copy(@"C:\missing", localCopy, true));
			Assert.Contains(Logs.Messages(Logs.Trace, Logger.LogLevel.INFO), m => m.Contains("Exception_handled") && m.Contains("missing"));
		}

		[Fact]
		public void RemoteWinConnectionConnectsToExistingShares()
		{
			Directory.CreateDirectory(RemoteShare);
			RemoteWinConnection connection = new RemoteWinConnection();
			// Unlike RemoteHostDirectory at 411, cancelling twice does not throw here, and a null
			// share name is accepted.
			connection.ConnectToNetworkResource("127.0.0.2", "user", "password", "C$");
			connection.CancelNetworkConnection();
			connection.CancelNetworkConnection();
			connection.ConnectToNetworkResource("127.0.0.2", "user", "password", null);
			connection.Dispose();

			// There is no D$ folder under the share, so the connection fails with native code 53.
			// An empty host, a null user or an empty password is refused before that with
			// ArgumentException.
			Assert.Equal(53, Assert.Throws<Win32Exception>(() => connection.ConnectToNetworkResource("127.0.0.2", "user", "password", "D$")).NativeErrorCode);
			Assert.Throws<ArgumentException>(() => connection.ConnectToNetworkResource("", "user", "password", "C$"));
			Assert.Throws<ArgumentException>(() => connection.ConnectToNetworkResource("127.0.0.2", null, "password", "C$"));
			Assert.Throws<ArgumentException>(() => connection.ConnectToNetworkResource("127.0.0.2", "user", "", "C$"));
		}
	}
}
