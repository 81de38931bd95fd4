/*
 * Server side of a secure remoting handshake, placed in the channel sink chain in front of the
 * next sink. A client first sends its RSA public key. MakeSharedKey creates a per-session
 * symmetric algorithm and returns its key, IV and session id encrypted with that public key. The
 * client then sends credentials encrypted symmetrically, which mark the session authorized, and
 * only then are encrypted calls forwarded. ProcessMessage dispatches on the transaction header,
 * and every handler shares two session dictionaries guarded by one lock; the provider builds the
 * chain with security required.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;

using ForeignMigratorCore;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
    /// <summary>
    /// Sink for supporting secure .Net Remoting channels
    /// </summary>
    /// <remarks>
    /// Implements exchange of algorithms, with which it is
    /// then encrypt/decrypt data streams and headers
    /// Uses the RSA algorithm for encryption/decryption of symmetric key.
    /// </remarks>
    internal sealed class SecureServerChannelSink :
        BaseChannelSinkWithProperties, IServerChannelSink
    {
        /// <summary>
        /// Sink that receives the request after this one; null when the provider had no next
        /// provider.
        /// </summary>
        private readonly IServerChannelSink m_nextSink;
        /// <summary>
        /// When false, requests without a transaction header and unencrypted calls pass through
        /// without any session check.
        /// </summary>
        private readonly bool m_requireSecurity;
        private readonly ICredentialsChecker m_credentialsChecker;
        /// <summary>
        /// Guards both dictionaries; every read or write of them in this class happens under this
        /// lock.
        /// </summary>
        private readonly object m_sessionsLock = new object();
        /// <summary>
        /// Maps each session id to its symmetric algorithm and authorization flag; a new handshake
        /// on the same id replaces the entry and so clears authorization.
        /// </summary>
        private readonly Dictionary<Guid, ClientInfo> m_clientSession
            = new Dictionary<Guid, ClientInfo>();
        /// <summary>
        /// Maps a migration id to the session ids that performed a handshake under it; it is only
        /// checked for key presence, and a request without a migration header is keyed by
        /// Guid.Empty.
        /// </summary>
        private readonly Dictionary<Guid, List<Guid>> m_migrationSessions
            = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// Per-session state: the symmetric algorithm created during the handshake and whether
        /// credentials have been accepted.
        /// </summary>
        internal sealed class ClientInfo
        {
            public ClientInfo(SymmetricAlgorithm algorithm)
            {
                Algorithm = algorithm;
                // A session stays unauthorized until a SendingCredentials request passes the
                // checker.
                IsAuthorized = false;
            }

            public SymmetricAlgorithm Algorithm { get; set; }
            public bool IsAuthorized { get; set; }
        }

        public SecureServerChannelSink(IServerChannelSink nextSink,
            bool requireSecurity, ICredentialsChecker credentialsChecker)
        {
            m_requireSecurity = requireSecurity;
            m_nextSink = nextSink;
            m_credentialsChecker = credentialsChecker;
        }

        #region IServerChannelSink Members

        public void AsyncProcessResponse(
            IServerResponseChannelSinkStack sinkStack, object state,
            IMessage msg, ITransportHeaders headers, Stream stream)
        {
            // No support for asynchronous dispatches
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returning null leaves it to the transport to supply the response stream.
        /// </summary>
        public Stream GetResponseStream(
            IServerResponseChannelSinkStack sinkStack,
            object state, IMessage msg,
            ITransportHeaders headers)
        {
            return null;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return m_nextSink; }
        }

        // Decrypt stream using symmetric algorithm and stored IV and pass
        // decrypted stream to inner sinks
		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack,
			IMessage requestMsg, ITransportHeaders requestHeaders,
			Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
            // Read identifier of client session
            string sessionStr = (string) requestHeaders[CommonHeaders.Id];
            // A missing id yields a fresh Guid, which a key handshake then registers; for an
            // encrypted message such a new id is never known, so the client gets UnknownIdentifier
            // back. A malformed id string makes the Guid constructor throw.
            Guid sessionId = String.IsNullOrEmpty(sessionStr)
                ? Guid.NewGuid() : new Guid(sessionStr);

            // Read identifier of migration session
            string migrationStr = (string) requestHeaders[CommonHeaders.MigrationId];
            // A missing migration id maps to Guid.Empty, which the handshake stores as an ordinary
            // key, so later checks against Guid.Empty succeed for such clients.
            Guid migrationSessionId = String.IsNullOrEmpty(migrationStr)
                ? Guid.Empty : new Guid(migrationStr);

            // Read transaction type
            SecureTransaction transactType	= (SecureTransaction)
                (byte)Convert.ToInt32((string) requestHeaders[CommonHeaders.Transaction]);

			// Convert.ToInt32 returns 0 for a missing header, so such requests fall to
			// Uninitialized, while "3" becomes SendingEncryptedMessage. Pushing registers this
			// sink for the response path; the Pop before returning undoes it.
			sinkStack.Push(this, null);

            ServerProcessing result;
            // Expected order per session is SendingPublicKey, then SendingCredentials, then
            // encrypted or unsecure messages; codes meant only for responses reach the default
            // branch.
            switch (transactType)
            {
                case SecureTransaction.SendingPublicKey:
                result = MakeSharedKey(migrationSessionId, sessionId, requestHeaders,
                    out responseMsg, out responseHeaders, out responseStream);
                break;

                case SecureTransaction.SendingEncryptedMessage:
                // Only the session id is checked here; the migration id and authorization are
                // verified inside ProcessEncryptedMessage, which throws instead of answering
                // UnknownIdentifier.
                if (PreviousTransactionWithClient(sessionId))
                {
                    result = ProcessEncryptedMessage(migrationSessionId, sessionId, sinkStack,
                        requestMsg, requestHeaders, requestStream,
                        out responseMsg, out responseHeaders, out responseStream);
                }
                else
                {
                    result = SendEmptyToClient(SecureTransaction.UnknownIdentifier,
                        out responseMsg, out responseHeaders, out responseStream);
                }
                break;

                case SecureTransaction.SendingUnsecureMessage:
                result = ProcessUnsecureMessage(migrationSessionId, sessionId, sinkStack,
                    requestMsg, requestHeaders, requestStream,
                    out responseMsg, out responseHeaders, out responseStream);
                break;

                // Check credentials for operations with client
                case SecureTransaction.SendingCredentials:
                    string encryptedLogin = requestHeaders[CommonHeaders.Login] as string;
                    string encryptedPassword = requestHeaders[CommonHeaders.Password] as string;
                    // Both values arrive encrypted with the session's symmetric algorithm and
                    // encoded as strings; if either is missing, the request fails before any
                    // response is built.
                    if (String.IsNullOrEmpty(encryptedLogin) ||
                        String.IsNullOrEmpty(encryptedPassword))
                    {
                        throw new SecureRemotingException(
                            "Unable to check credentials. " +
                            "Required information is absent in headers");
                    }

                    // The response is built before the check, so a rejected login still completes
                    // normally, carrying CredentialsChecked plus an ErrorType header instead of an
                    // exception.
                    responseHeaders = new TransportHeaders();
                    responseHeaders[CommonHeaders.Transaction] =
                        ((byte) SecureTransaction.CredentialsChecked).ToString();
                    responseMsg = null;
                    responseStream = new MemoryStream();
                    result = ServerProcessing.Complete;

                    try
                    {
                        SymmetricAlgorithm cryptoAlgorithm;
                        lock (m_sessionsLock)
                        {
                            // Requires a prior key handshake for this session under this same
                            // migration id.
                            if (!m_clientSession.ContainsKey(sessionId) ||
                                !m_migrationSessions.ContainsKey(migrationSessionId))
                            {
                                throw new SecureRemotingException(
                                    "No connection information about client.");
                            }
                            cryptoAlgorithm = m_clientSession[sessionId].Algorithm;
                        }

                        string login = CryptoHelper.GetDecryptedString(
                            encryptedLogin, cryptoAlgorithm);
                        string password = CryptoHelper.GetDecryptedString(
                            encryptedPassword, cryptoAlgorithm);

                        // The checker signals rejection by throwing; returning normally means the
                        // credentials are accepted.
                        m_credentialsChecker.CheckCredentials(login, password);

                        lock (m_sessionsLock)
                        {
                            // Set under the lock again because other requests may read the same
                            // entry concurrently.
                            m_clientSession[sessionId].IsAuthorized = true;
                        }
                    }
                    catch (MigratorException exc)
                    {
                        // Rejection is reported as the full exception type name; the session stays
                        // unauthorized, so its later encrypted calls, and its unencrypted calls
                        // under required security, are refused.
                        responseHeaders[CommonHeaders.ErrorType] = exc.GetType().ToString();
                    }
                    catch (Exception exc)
                    {
                        // Any other failure propagates as SecureRemotingException, with the
                        // original kept as the inner exception.
                        throw new SecureRemotingException(exc.Message, exc);
                    }
                    break;

                // if first message is not key-sending, then
                // send complete message to next-in-chain sink
                case SecureTransaction.Uninitialized:
                    // The provider always passes true, so this branch forwards only for sinks
                    // constructed directly with false; the response headers are left as the next
                    // sink set them, without a transaction tag.
                    if (!m_requireSecurity)
                    {
                        result = m_nextSink.ProcessMessage(sinkStack,
                             requestMsg, requestHeaders, requestStream,
                             out responseMsg, out responseHeaders, out responseStream);
                    }
                    else
                    {
                        throw new SecureRemotingException(
                            "Server requires a secure connection for this client");
                    }
                break;

                default:
                // For example "4" (SendingEncryptedResult) lands here, because that code is only
                // meant for server responses.
                throw new SecureRemotingException(
                    "Invalid request from client: " + transactType + ".");
            }

            sinkStack.Pop(this);

            return result;
        }

        /// <summary>
        /// Forwards a plain request; under required security it first demands an existing,
        /// authorized session registered under the request's migration id, and it always tags the
        /// response as SendingUnsecureResult.
        /// </summary>
        private ServerProcessing ProcessUnsecureMessage(
            Guid migrationSessionId, Guid sessionId,
            IServerChannelSinkStack sinkStack,
            IMessage requestMsg, ITransportHeaders requestHeaders,
            Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            // when security is required, only authorized clients may pass
            // messages without encryption
            if (m_requireSecurity)
            {
                lock (m_sessionsLock)
                {
                    // A request without a session header reaches here with a fresh random Guid,
                    // which fails the dictionary lookup.
                    if (sessionId.Equals(Guid.Empty) ||
                        !m_clientSession.ContainsKey(sessionId) ||
                        !m_migrationSessions.ContainsKey(migrationSessionId))
                    {
                        throw new SecureRemotingException(
                            "No connection information about client.");
                    }
                    if (!m_clientSession[sessionId].IsAuthorized)
                    {
                        throw new SecureRemotingException(
                            "Protocol security violation. Session is not authorized.");
                    }
                }
            }

            // pass through unsecure message
            ServerProcessing processing =  m_nextSink.ProcessMessage(sinkStack,
                requestMsg, requestHeaders, requestStream, out responseMsg,
                out responseHeaders, out responseStream);

            // mark outgoing message as unsecured
            responseHeaders[CommonHeaders.Transaction] =
                ((byte) SecureTransaction.SendingUnsecureResult).ToString();

            return processing;
        }

        /// <summary>
        /// Decrypts the request body with the session's symmetric algorithm, forwards it, then
        /// replaces the response body with its encryption under the same algorithm; only bodies are
        /// transformed, and headers change only in the transaction tag.
        /// </summary>
        private ServerProcessing ProcessEncryptedMessage(
            Guid migrationSessionId, Guid sessionId,
            IServerChannelSinkStack sinkStack,
            IMessage requestMsg, ITransportHeaders requestHeaders,
            Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            // Check existance of client with sessionId and algorithm.
            // Get algorithm from client session and ensure, that the the client is authorized.
            SymmetricAlgorithm cryptoAlgorithm;
            lock (m_sessionsLock)
            {
                if (!m_clientSession.ContainsKey(sessionId) ||
                    !m_migrationSessions.ContainsKey(migrationSessionId))
                {
                    throw new SecureRemotingException(
                        "No connection information about client.");
                }
                // The algorithm reference is taken under the lock and then used outside it for
                // both directions.
                cryptoAlgorithm = m_clientSession[sessionId].Algorithm;
                if (!m_clientSession[sessionId].IsAuthorized)
                {
                    throw new SecureRemotingException(
                        "Protocol security violation. Session is not authorized.");
                }
            }

            // decrypt stream with secure algorith
            Stream decryptedStream =
                CryptoHelper.GetDecryptedStream(requestStream, cryptoAlgorithm);
            // The original body is closed once decrypted; the next sink sees only the decrypted
            // stream.
            requestStream.Close();

            // pass turn to next sink
            ServerProcessing processing = m_nextSink.ProcessMessage(sinkStack,
                requestMsg, requestHeaders, decryptedStream, out responseMsg,
                out responseHeaders, out responseStream);

            // mark outgoing message as secured
            responseHeaders[CommonHeaders.Transaction] =
                ((byte) SecureTransaction.SendingEncryptedResult).ToString();

            // encrypt stream with secure algorith
            Stream encryptedStream =
                CryptoHelper.GetEncryptedStream(responseStream, cryptoAlgorithm);
            // The plaintext response is closed and the out parameter replaced, so callers see only
            // the encrypted body.
            responseStream.Close();
            responseStream = encryptedStream;

            return processing;
        }

        // Check if previously transacted with the client or not
        private bool PreviousTransactionWithClient(Guid sessionId)
        {
            lock (m_sessionsLock)
            {
                // Guid.Empty is always treated as unknown, whatever the dictionary holds.
                return !sessionId.Equals(Guid.Empty)
                    && m_clientSession.ContainsKey(sessionId);
            }
        }

        // Construct a new session key using the transport sent public key
        // encrypt key and IV by public key and pass back to client
        private ServerProcessing MakeSharedKey(
            Guid migrationSessionId, Guid sessionId,
            ITransportHeaders requestHeaders,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            // The algorithm name goes unchanged to CryptoHelper; the OAEP flag must parse as a
            // Boolean, and Boolean.Parse throws on a missing header.
            string algorithm = (string) requestHeaders[CommonHeaders.Algorithm];
            bool oaep = Boolean.Parse((string) requestHeaders[CommonHeaders.Oaep]);

            // Generate algorithm for communication with the client
            SymmetricAlgorithm cryptoAlgorithm =
                CryptoHelper.GetNewSymmetricProvider(algorithm);
            lock (m_sessionsLock)
            {
                // Replaces any earlier entry for this id, so repeating the handshake discards the
                // previous key and authorization.
                m_clientSession[sessionId] = new ClientInfo(cryptoAlgorithm);
                if (!m_migrationSessions.ContainsKey(migrationSessionId))
                {
                    m_migrationSessions[migrationSessionId] = new List<Guid>();
                }
                // Appended on each handshake, so a repeated handshake lists the same session id
                // twice.
                m_migrationSessions[migrationSessionId].Add(sessionId);
            }

            // read public key
            RSACryptoServiceProvider asymmetricProvider
                = new RSACryptoServiceProvider();

            // fetch request headers from transport headers
            string publicKey = (string) requestHeaders[CommonHeaders.PublicKey];
            if (String.IsNullOrEmpty(publicKey))
            {
                throw new SecureRemotingException(
                    "No public key found with which to encrypt the shared key.");
            }

            // The header carries the client's RSA public key in the XML form that ToXmlString
            // produces.
            asymmetricProvider.FromXmlString(publicKey);

            // servers public key will be used to encrypt shared message
            byte [] encryptedSharedKey = asymmetricProvider.Encrypt(
                cryptoAlgorithm.Key, oaep);
            byte [] encryptedSharedIV = asymmetricProvider.Encrypt(
                cryptoAlgorithm.IV, oaep);
            // The session id travels as the UTF-16 bytes of its 36-character text form, 72 bytes,
            // encrypted like the key and IV, so the client learns it only by decrypting.
            byte [] encryptedSessionId = asymmetricProvider.Encrypt(
                Encoding.Unicode.GetBytes(sessionId.ToString()), oaep);

            // Construct response headers, including the encrypted key
            responseHeaders = new TransportHeaders();
            // Encrypted values are Base64 encoded because transport headers carry strings; the
            // sc_SessionId header here holds ciphertext, whereas requests carry the plain Guid
            // text.
            responseHeaders[CommonHeaders.Transaction]
                = ((byte) SecureTransaction.SendingSharedKey).ToString();
            responseHeaders[CommonHeaders.SharedKey]
                = Convert.ToBase64String(encryptedSharedKey);
            responseHeaders[CommonHeaders.SharedIV]
                = Convert.ToBase64String(encryptedSharedIV);
            responseHeaders[CommonHeaders.Id]
                = Convert.ToBase64String(encryptedSessionId);

            responseMsg = null;
            // An empty body and no message complete the call without reaching the next sink.
            responseStream = new MemoryStream();

			return ServerProcessing.Complete;
        }

        // Send empty message to the client
        private ServerProcessing SendEmptyToClient(SecureTransaction transactType,
            out IMessage responseMsg, out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
            // Replies with only a transaction header and an empty body, so no message reaches the
            // next sink.
            responseMsg = null;
            responseStream = new MemoryStream();
            responseHeaders = new TransportHeaders();
            responseHeaders[CommonHeaders.Transaction] = ((byte) transactType).ToString();

            return ServerProcessing.Complete;
        }

        #endregion
    }


    /// <summary>
    /// Provider for the SecureServerChannelSink
    /// </summary>
    public sealed class SecureServerChannelSinkProvider : IServerChannelSinkProvider
	{
		/// <summary>
		/// Assigned through Next when the provider chain is assembled; stays null for the last
		/// provider.
		/// </summary>
		private IServerChannelSinkProvider m_nextProvider = null;
        private readonly ICredentialsChecker m_credentialsChecker;

        public SecureServerChannelSinkProvider(
            ICredentialsChecker credentialsChecker)
        {
            m_credentialsChecker = credentialsChecker;
        }

		/// <summary>
		/// Builds the downstream sinks first, recursing through the provider chain, then wraps
		/// them; each call yields a new sink with its own empty session tables.
		/// </summary>
		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			// Get the sink from the next sink in the chain
			// If there is no next in chain, we're the last!
            IServerChannelSink nextSink = null;
            if (m_nextProvider != null)
            {
                nextSink = m_nextProvider.CreateSink(channel);
            }

			// Return the sink.  Because the sink implementation takes
			// another sink as its constructor parameter, this provider
			// creates a chain with the next server sink in the chain.
            return new SecureServerChannelSink(nextSink,
                true, m_credentialsChecker);
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
			// No channel data to offer, return
		}

		public IServerChannelSinkProvider Next
		{
			get { return m_nextProvider; }
			set { m_nextProvider = value;  }
		}
	}
}
