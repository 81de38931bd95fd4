/*
 * Checks the secure remoting transport end to end over TCP on 127.0.0.1. The server chain puts
 * SecureServerChannelSinkProvider with Checker before the binary formatter. The client chain runs
 * formatter, then secure sink, then Spy, so Spy records the bytes exactly as they leave the secure
 * sink. The constructor starts the server and publishes Service under a unique URI, and Dispose
 * unregisters the channels and restores the static UseSecureConnection flag. CryptoHelper is also
 * checked on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using ForeignMigratorCoreCommon.RemotingTransport;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class RemotingTests : IDisposable
	{
		public class Service : MarshalByRefObject
		{
			/// <summary>
			/// Counts the calls that actually reached the server object.
			/// </summary>
			public int Calls;

			public string Shout(string text)
			{
				Calls++;
				return text.ToUpperInvariant() + "!";
			}
		}

		class Checker : ICredentialsChecker
		{
			public void CheckCredentials(string login, string password)
			{
				// Only admin with s3cret passes; any other pair throws.
				if (login != "admin" || password != "s3cret")
					throw new InvalidUserLoginPasswordException();
			}
		}

		/// <summary>Records each request the client sends below the secure sink: its transaction type and bytes.</summary>
		class Spy : IClientChannelSinkProvider, IClientChannelSink
		{
			public readonly List<KeyValuePair<string, byte[]>> Requests = new List<KeyValuePair<string, byte[]>>();
			IClientChannelSink m_next;

			public IClientChannelSinkProvider Next { get; set; }

			public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
			{
				// Builds the rest of the chain and returns itself, so it sits between the secure
				// sink and the transport.
				m_next = Next.CreateSink(channel, url, remoteChannelData);
				return this;
			}

			public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
			{
				// The request is copied so its bytes can be kept, then passed on from position 0.
				// The transaction type comes from the sc_TransactionType header.
				MemoryStream copy = new MemoryStream();
				requestStream.CopyTo(copy);
				Requests.Add(new KeyValuePair<string, byte[]>((string)requestHeaders["sc_TransactionType"], copy.ToArray()));
				copy.Position = 0;
				m_next.ProcessMessage(msg, requestHeaders, copy, out responseHeaders, out responseStream);
			}

			public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream) { throw new NotSupportedException(); }
			public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream) { throw new NotSupportedException(); }
			public Stream GetRequestStream(IMessage msg, ITransportHeaders headers) { return null; }
			public IClientChannelSink NextChannelSink { get { return m_next; } }
			public IDictionary Properties { get { return new Hashtable(); } }
		}

		readonly Service m_service = new Service();
		readonly Spy m_spy = new Spy();
		TcpServerChannel m_server;
		TcpClientChannel m_client;
		readonly string m_url;

		public RemotingTests()
		{
			// Port 0 lets the system choose a free port; m_url reads it back. GUID names keep
			// channels from clashing in the registry.
			StartServer(0);
			string uri = "service-" + Guid.NewGuid();
			RemotingServices.Marshal(m_service, uri);
			m_url = m_server.GetUrlsForUri(uri)[0];
		}

		void StartServer(int port)
		{
			SecureServerChannelSinkProvider serverProvider = new SecureServerChannelSinkProvider(new Checker());
			serverProvider.Next = new BinaryServerFormatterSinkProvider();
			m_server = new TcpServerChannel(new Hashtable { { "name", "server-" + Guid.NewGuid() }, { "port", port }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } }, serverProvider);
			ChannelServices.RegisterChannel(m_server, false);
		}

		public void Dispose()
		{
			// The flag is static, so it is reset here for the tests that follow.
			GlobalTransportSettings.UseSecureConnection = true;
			if (m_client != null)
				ChannelServices.UnregisterChannel(m_client);
			ChannelServices.UnregisterChannel(m_server);
			RemotingServices.Disconnect(m_service);
		}

		Service Connect(IClientChannelSinkProvider chain)
		{
			m_client = new TcpClientChannel(new Hashtable { { "name", "client-" + Guid.NewGuid() } }, chain);
			ChannelServices.RegisterChannel(m_client, false);
			return (Service)Activator.GetObject(typeof(Service), m_url);
		}

		Service ConnectSecure(string password)
		{
			BinaryClientFormatterSinkProvider formatter = new BinaryClientFormatterSinkProvider();
			formatter.Next = new SecureClientChannelSinkProvider(Guid.NewGuid(), "admin", password);
			formatter.Next.Next = m_spy;
			return Connect(formatter);
		}

		static bool Holds(byte[] data, string text)
		{
			return Encoding.UTF8.GetString(data).Contains(text);
		}

		[Fact]
		public void EncryptedCallsReturnWhatServerComputed()
		{
			Service service = ConnectSecure("s3cret");
			Assert.Equal("SECRET WORDS!", service.Shout("secret words"));
			// The first call sends three requests, of types 1, 7 and 3 in that order.
			Assert.Equal(new[] { "1", "7", "3" }, m_spy.Requests.Select(r => r.Key));
			byte[] request = m_spy.Requests[2].Value;
			Assert.NotEmpty(request);
			// The call's bytes contain neither the argument text nor the method name in readable
			// form.
			Assert.False(Holds(request, "secret words") || Holds(request, "Shout"));

			// the key and the checked credentials are kept: later calls, through another proxy too, go straight
			Assert.Equal("AGAIN!", service.Shout("again"));
			Assert.Equal("THIRD!", ((Service)Activator.GetObject(typeof(Service), m_url)).Shout("third"));
			// Later calls, through a new proxy too, send only type 3, and the server counts three
			// calls.
			Assert.Equal(new[] { "1", "7", "3", "3", "3" }, m_spy.Requests.Select(r => r.Key));
			Assert.Equal(3, m_service.Calls);

			// a server started again on its port knows the session no more: that call fails, the next gets a new key
			ChannelServices.UnregisterChannel(m_server);
			// The new server reuses the port. The first call sent to it is refused; the next one
			// sends 1, 7 and 3 again.
			StartServer(new Uri(m_url).Port);
			Assert.IsAssignableFrom<RemotingException>(Record.Exception(() => service.Shout("lost")));
			Assert.Equal("FOURTH!", service.Shout("fourth"));
			Assert.Equal(new[] { "1", "7", "3", "3", "3", "3", "1", "7", "3" }, m_spy.Requests.Select(r => r.Key));
		}

		[Fact]
		public void WrongCredentialsAreRefused()
		{
			Service service = ConnectSecure("wrong");
			Assert.Throws<InvalidUserLoginPasswordException>(() => service.Shout("x"));
			Assert.Equal(0, m_service.Calls);
		}

		[Fact]
		public void PlainCallsPassOnlyAfterAuthorizedSession()
		{
			GlobalTransportSettings.UseSecureConnection = false;
			Service service = ConnectSecure("s3cret");
			// With the flag off before any authorized session, the call is refused.
			Assert.IsAssignableFrom<RemotingException>(Record.Exception(() => service.Shout("not yet")));
			Assert.Equal(0, m_service.Calls);

			GlobalTransportSettings.UseSecureConnection = true;
			Assert.Equal("FIRST!", service.Shout("first"));
			GlobalTransportSettings.UseSecureConnection = false;
			Assert.Equal("PLAIN TEXT!", service.Shout("plain text"));
			// After one secure call, a call made with the flag off goes out as type 5 with its
			// text readable.
			Assert.Equal("5", m_spy.Requests.Last().Key);
			Assert.True(Holds(m_spy.Requests.Last().Value, "plain text"));
		}

		[Fact]
		public void ClientWithoutSecureSinkIsRefused()
		{
			Service service = Connect(new BinaryClientFormatterSinkProvider());
			// A client without the secure sink is refused before reaching the service.
			Assert.IsAssignableFrom<RemotingException>(Record.Exception(() => service.Shout("x")));
			Assert.Equal(0, m_service.Calls);
		}

		[Fact]
		public void CryptoHelperRoundTrips()
		{
			SymmetricAlgorithm algorithm = CryptoHelper.GetNewSymmetricProvider("rijndael");
			// Each new provider gets a new key, and an unknown algorithm name throws.
			Assert.NotEqual(algorithm.Key, CryptoHelper.GetNewSymmetricProvider("rijndael").Key);
			Assert.Throws<ArgumentException>(() => CryptoHelper.GetNewSymmetricProvider("no-such-algorithm"));

			byte[] data = Encoding.UTF8.GetBytes(new string('x', 1000) + "end");
			MemoryStream plain = new MemoryStream(data);
			// Reading one byte moves the source to position 1. Encryption starts from there and
			// returns its stream at position 0, so decryption yields every byte but the first.
			plain.ReadByte();
			Stream encrypted = CryptoHelper.GetEncryptedStream(plain, algorithm);
			Assert.Equal(0, encrypted.Position);
			Assert.False(Holds(((MemoryStream)encrypted).ToArray(), "end"));
			Stream decrypted = CryptoHelper.GetDecryptedStream(encrypted, algorithm);
			Assert.Equal(data.Skip(1), ((MemoryStream)decrypted).ToArray());

			string text = CryptoHelper.GetEncryptedString("pässwörd", algorithm);
			// The same text under another key encrypts differently.
			Assert.NotEqual(text, CryptoHelper.GetEncryptedString("pässwörd", CryptoHelper.GetNewSymmetricProvider("rijndael")));
			Assert.Equal("pässwörd", CryptoHelper.GetDecryptedString(text, algorithm));
		}
	}
}
