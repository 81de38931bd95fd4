/*
 * Wraps .NET Remoting client calls in an encrypted exchange, or marks them as unsecure when the
 * global switch is off. In secure mode the first call sends an RSA public key and receives an
 * RSA-encrypted session id, symmetric key and IV. It then sends the login and password encrypted
 * with that key, and after that encrypts each request body and decrypts each reply. All sinks
 * created by one provider share a single SharedKeyStorage, so the key, IV, session id and
 * credential-check flag are reused across those sinks. A reply that cannot be decrypted clears the
 * shared key, so the next call repeats the handshake and the login.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.IO;
using System.Diagnostics;
using ForeignMigratorCore.Logger;
using ForeignMigratorCore;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
    /// <summary>
    /// Process-wide mode switch, read again on every attempt in ProcessMessage; it defaults to
    /// true, so encryption is used unless a caller sets it to false.
    /// </summary>
    public static class GlobalTransportSettings
    {
        private static bool s_useSecureConnection = true;
        public static bool UseSecureConnection
        {
            get { return s_useSecureConnection; }
            set { s_useSecureConnection = value; }
        }
    }

    [Serializable]
    public class SecureRemotingException : RemotingException
    {
        public SecureRemotingException()
        {
        }

        public SecureRemotingException(string message)
            : base(message)
        {
        }

        public SecureRemotingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that [Serializable] exceptions need to be rebuilt after
        /// crossing a remoting or serialization boundary.
        /// </summary>
        protected SecureRemotingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// Raised when the server's key response lacks the session Id header, as opposed to a missing
    /// key or IV, which raises the base exception.
    /// </summary>
    [Serializable]
    public class SecureRemotingProtocolViolationException : SecureRemotingException
    {
        public SecureRemotingProtocolViolationException()
        {
        }

        public SecureRemotingProtocolViolationException(string message)
            :base(message)
        {
        }

        public SecureRemotingProtocolViolationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SecureRemotingProtocolViolationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }

    internal sealed class SecureClientChannelSink : BaseChannelSinkWithProperties, IClientChannelSink
    {
        private const string c_defaultExceptionText = "The client sink is unable to maintain a secure channel with server.";

        private readonly bool m_oaep;
        private readonly int m_maxAttempts;
        private readonly Guid m_migrationSessionId;
        private readonly string m_login;
        private readonly string m_password;

        private readonly object m_transactionLock = new object();
        /// <summary>
        /// Null means this sink has no usable symmetric key yet; EnsureIdAndProvider fills it and
        /// ClearSharedKey resets it after a failed decryption.
        /// </summary>
        private volatile SymmetricAlgorithm m_provider;
        private volatile RSACryptoServiceProvider m_rsaProvider;
        private IClientChannelSink m_nextSink;
        /// <summary>
        /// The same instance is handed to every sink from one provider, so its state is shared
        /// across those sinks and guarded by its SyncRoot.
        /// </summary>
        private SecureClientChannelSinkProvider.SharedKeyStorage m_sharedKeyStorage;       

        public SecureClientChannelSink(IClientChannelSink nextSink, Guid migrationSessionId, string login, string password,
            SecureClientChannelSinkProvider.SharedKeyStorage sharedKeyStorage, bool oaep, int maxAttempts)
        {
            m_nextSink = nextSink;
            m_migrationSessionId = migrationSessionId;
            m_login = login;
            m_password = password;
            m_sharedKeyStorage = sharedKeyStorage;
            m_oaep = oaep;
            m_maxAttempts = maxAttempts;
            // Each sink generates its own RSA key pair; the public half goes to the server, and
            // the private half decrypts the session id, key and IV it returns.
            m_rsaProvider = new RSACryptoServiceProvider();
        }

        #region IClientChannelSink members

        /// <summary>
        /// Only the synchronous ProcessMessage path is implemented; both asynchronous entry points
        /// throw.
        /// </summary>
        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        public IClientChannelSink NextChannelSink
        {
            get { return m_nextSink; }
        }

        /// <summary>
        /// Makes up to m_maxAttempts passes, rewinding a seekable body between them; the provider
        /// passes 1, so in practice there is a single pass. If no pass yields a response, or
        /// m_maxAttempts is 0 so the loop never runs, it throws. The request stream is closed on
        /// every exit, successful or not.
        /// </summary>
        public void ProcessMessage(IMessage message, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            try
            {
                // The position is recorded only for seekable streams; -1 is never used because
                // non-seekable streams leave the loop before any rewind.
                long originalStreamPosition = requestStream.CanSeek ? requestStream.Position : -1;

                for (int i = 0; i < m_maxAttempts; i++)
                {
                    if (GlobalTransportSettings.UseSecureConnection)
                    {
                        if (this.ProcessEncryptedMessage(message, requestHeaders, requestStream, out responseHeaders, out responseStream))
                            return;
                    }
                    else
                    {
                        if (this.ProcessUnsecureMessage(message, requestHeaders, requestStream, out responseHeaders, out responseStream))
                            return;
                    }

                    // A non-seekable body has already been consumed, so it cannot be resent.
                    if (!requestStream.CanSeek)
                        break;
                    else
                        requestStream.Position = originalStreamPosition;
                }

                throw new SecureRemotingException(c_defaultExceptionText);
            }
            finally
            {
                requestStream.Close();
            }
        }
        #endregion

        #region Process Message

        /// <summary>
        /// An unsecure call counts as successful whenever the next sink returns any response
        /// stream.
        /// </summary>
        private bool ProcessUnsecureMessage(IMessage message, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            this.setupUnsecureMessage(requestHeaders);
            m_nextSink.ProcessMessage(message, requestHeaders, requestStream, out responseHeaders, out responseStream);
            return responseStream != null;
        }

        /// <summary>
        /// Builds the handshake headers: the transaction code, the session and migration ids, the
        /// RSA public key as XML without private parameters, the algorithm name, and the OAEP flag
        /// as "True" or "False".
        /// </summary>
        private void CreateSharedKeyRequest(ITransportHeaders requestHeaders)
        {
            requestHeaders[CommonHeaders.Transaction] = ((byte)SecureTransaction.SendingPublicKey).ToString();

            this.setupDefaultSessionHeaders(requestHeaders);

            requestHeaders[CommonHeaders.PublicKey] = m_rsaProvider.ToXmlString(false);
            requestHeaders[CommonHeaders.Algorithm] = m_sharedKeyStorage.Algorithm;
            requestHeaders[CommonHeaders.Oaep] = this.m_oaep.ToString();
        }

        /// <summary>
        /// Decrypts only when the server tags the reply as an encrypted result. Any other tag, a
        /// missing tag (Convert.ToInt32 of null gives 0) or any exception is logged and yields
        /// null. The caller treats that null as failure and drops the key.
        /// </summary>
        private Stream DecryptResponse(Stream responseStream, ITransportHeaders responseHeaders)
        {
            try
            {
                if (responseHeaders != null && (byte)SecureTransaction.SendingEncryptedResult == Convert.ToInt32((string)responseHeaders[CommonHeaders.Transaction]))
                {
                    Stream decrypted = CryptoHelper.GetDecryptedStream(responseStream, m_provider);
                    responseStream.Close();
                    return decrypted;
                }
            }
            catch (Exception exc)
            {
                Logger.IgnoreError("DecryptResponse", exc);
            }

            return null;
        }
     
        /// <summary>
        /// Rejects the response if the key, IV or session id header is missing. The session id is
        /// decrypted as UTF-16 text and parsed as a Guid, then stored first so later headers carry
        /// it. Key and IV are decrypted with the same OAEP setting the client advertised.
        /// </summary>
        private SymmetricAlgorithm ProcessSharedKeyResponse(ITransportHeaders responseHeaders)
        {
            string encryptedKey = (string)responseHeaders[CommonHeaders.SharedKey];
            string encryptedIV = (string)responseHeaders[CommonHeaders.SharedIV];

            if (string.IsNullOrEmpty(encryptedKey))
                throw new SecureRemotingException("Expected shared key from server.");

            if (string.IsNullOrEmpty(encryptedIV))
                throw new SecureRemotingException("Expected shared IV from server.");

            string encryptedSessionId = (string)responseHeaders[CommonHeaders.Id];

            if (string.IsNullOrEmpty(encryptedSessionId))
                throw new SecureRemotingProtocolViolationException("Expected session Id from server.");

            string sessionId = Encoding.Unicode.GetString(m_rsaProvider.Decrypt(Convert.FromBase64String(encryptedSessionId), this.m_oaep));
            m_sharedKeyStorage.SessionId = new Guid(sessionId);

            SymmetricAlgorithm smAlg = CryptoHelper.GetNewSymmetricProvider(m_sharedKeyStorage.Algorithm);
            smAlg.Key = m_rsaProvider.Decrypt(Convert.FromBase64String(encryptedKey), m_oaep);
            smAlg.IV = m_rsaProvider.Decrypt(Convert.FromBase64String(encryptedIV), m_oaep);
            return smAlg;
        }

        /// <summary>
        /// Sends an empty body carrying only the handshake headers; the returned stream is ignored
        /// and only the response headers are read.
        /// </summary>
        private SymmetricAlgorithm ObtainSharedKey(IMessage msg)
        {
            TransportHeaders headers = new TransportHeaders();
            MemoryStream requestStream = new MemoryStream();

            this.CreateSharedKeyRequest(headers);

            ITransportHeaders responseHeaders;
            Stream responseStream;

            m_nextSink.ProcessMessage(msg, headers, requestStream, out responseHeaders, out responseStream);
            
            return this.ProcessSharedKeyResponse(responseHeaders);
        }

        /// <summary>
        /// Clears both this sink's provider and the shared settings, which also resets the
        /// credential check, so the next secure call redoes the handshake and the login.
        /// </summary>
        private void ClearSharedKey()
        {
            m_provider = null;
            m_sharedKeyStorage.ClearAlgorithmSettings();
        }

        /// <summary>
        /// Needs m_provider to be set already, which EnsureIdAndProvider guarantees; the original
        /// body is wrapped, not copied.
        /// </summary>
        private Stream SetupEncryptedMessage(ITransportHeaders requestHeaders, Stream requestStream)
        {
            requestStream = CryptoHelper.GetEncryptedStream(requestStream, m_provider);

            requestHeaders[CommonHeaders.Transaction] = ((byte)SecureTransaction.SendingEncryptedMessage).ToString();
            this.setupDefaultSessionHeaders(requestHeaders);
           
            return requestStream;
        }

        private void setupUnsecureMessage(ITransportHeaders requestHeaders)
        {
            requestHeaders[CommonHeaders.Transaction] = ((byte)SecureTransaction.SendingUnsecureMessage).ToString();
            this.setupDefaultSessionHeaders(requestHeaders);
        }

        /// <summary>
        /// The Id header is added only once a session id is known (SessionId has a value); before
        /// the first handshake only the migration id is sent.
        /// </summary>
        private void setupDefaultSessionHeaders(ITransportHeaders requestHeaders)
        {
            if (m_sharedKeyStorage.SessionId != null)
                requestHeaders[CommonHeaders.Id] = m_sharedKeyStorage.SessionId.Value.ToString();

            requestHeaders[CommonHeaders.MigrationId] = this.m_migrationSessionId.ToString();
        }

        /// <summary>
        /// Order matters: the key must exist before credentials can be encrypted, and both must be
        /// in place before the body is encrypted. The lock covers setup and decryption but not the
        /// network call, so concurrent calls through one sink can be in transit together. A null
        /// decrypted stream clears the key and returns false, so ProcessMessage may retry.
        /// </summary>
        private bool ProcessEncryptedMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            lock (this.m_transactionLock)
            {
                this.EnsureIdAndProvider(msg);
                this.EnsureUserCredentials(msg);

                requestStream = this.SetupEncryptedMessage(requestHeaders, requestStream);
            }

            m_nextSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);

            lock (this.m_transactionLock)
            {
                responseStream = this.DecryptResponse(responseStream, responseHeaders);

                if (responseStream == null)
                    this.ClearSharedKey();
            }

            return responseStream != null;
        }

        /// <summary>
        /// Fast path when this sink already holds a key. Otherwise, under the shared lock, it
        /// reuses settings stored by another sink of the same provider or performs the handshake
        /// and stores the result. Because the handshake runs inside that lock, concurrent sinks
        /// cannot both negotiate at once.
        /// </summary>
        private void EnsureIdAndProvider(IMessage msg)
        {
            if (m_provider != null)
                return;

            lock (m_sharedKeyStorage.SyncRoot)
            {
                if (m_sharedKeyStorage.IsSettingsStored)
                {
                    m_provider = CryptoHelper.GetNewSymmetricProvider(m_sharedKeyStorage.Algorithm);
                    m_sharedKeyStorage.RestoreAlgorithmSettings(m_provider);
                }
                else
                {
                    m_provider = this.ObtainSharedKey(msg);
                    m_sharedKeyStorage.StoreAlgorithmSettings(m_provider);
                }
            }
        }

        /// <summary>
        /// Runs once per shared storage until ClearAlgorithmSettings resets the flag. The server
        /// signals rejection with a non-empty ErrorType header; the flag then stays false, so the
        /// next call sends the credentials again.
        /// </summary>
        private void EnsureUserCredentials(IMessage msg)
        {
            lock (m_sharedKeyStorage.SyncRoot)
            {
                if (m_sharedKeyStorage.IsCredentialsChecked)
                    return;

                TransportHeaders headers = new TransportHeaders();
                MemoryStream requestStream = new MemoryStream();

                headers[CommonHeaders.Transaction] = ((byte)SecureTransaction.SendingCredentials).ToString();
                this.setupDefaultSessionHeaders(headers);
                headers[CommonHeaders.Login] = CryptoHelper.GetEncryptedString(m_login, m_provider);
                headers[CommonHeaders.Password] = CryptoHelper.GetEncryptedString(m_password, m_provider);

                ITransportHeaders responseHeaders;
                Stream responseStream;

                m_nextSink.ProcessMessage(msg, headers, requestStream, out responseHeaders, out responseStream);

                string errorMessage = (string)responseHeaders[CommonHeaders.ErrorType];
                
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Logger.Debug(errorMessage + " was thrown on server side.");
                    throw new InvalidUserLoginPasswordException();
                }

                m_sharedKeyStorage.IsCredentialsChecked = true;
            }
        }
        #endregion
    }


    public sealed class SecureClientChannelSinkProvider : IClientChannelSinkProvider
    {
        internal class SharedKeyStorage
        {
            /// <summary>
            /// Fixed name sent to the server and passed to CryptoHelper, so every sink negotiates
            /// the same symmetric algorithm.
            /// </summary>
            private const string c_algorithm = "rijndael";

            private object m_lockObject;
            private volatile byte[] m_key;
            private volatile byte[] m_iv;

            public string Algorithm { get { return c_algorithm; } }

            public bool IsSettingsStored
            {
                get
                {
                    lock (this.SyncRoot)
                    {
                        // Settings count as stored only when both key and IV are present.
                        return this.m_key != null && this.m_iv != null;
                    }
                }
            }

            public bool IsCredentialsChecked { get; set; }
            public Guid? SessionId { get; set; }

            /// <summary>
            /// Creates the lock object lazily; CompareExchange ensures that concurrent first
            /// callers all end up locking the same instance.
            /// </summary>
            public object SyncRoot
            {
                get
                {
                    if (this.m_lockObject == null)
                        Interlocked.CompareExchange(ref m_lockObject, new object(), null);

                    return this.m_lockObject;
                }
            }

            /// <summary>
            /// The first stored key and IV win; later calls are ignored while settings are present.
            /// </summary>
            public void StoreAlgorithmSettings(SymmetricAlgorithm symAlg)
            {
                lock (this.SyncRoot)
                {
                    if (this.IsSettingsStored)
                        return;

                    this.m_iv = symAlg.IV;
                    this.m_key = symAlg.Key;
                }
            }

            /// <summary>
            /// Does nothing when no settings are stored, leaving symAlg with the values it was
            /// created with.
            /// </summary>
            public void RestoreAlgorithmSettings(SymmetricAlgorithm symAlg)
            {
                lock (this.SyncRoot)
                {
                    if (!this.IsSettingsStored)
                        return;

                    symAlg.IV = m_iv;
                    symAlg.Key = m_key;
                }
            }

            /// <summary>
            /// Also resets the credential flag, so credentials are sent again under the next
            /// negotiated key.
            /// </summary>
            public void ClearAlgorithmSettings()
            {
                lock (this.SyncRoot)
                {
                    this.m_key = null;
                    this.m_iv = null;
                    this.IsCredentialsChecked = false;
                }
            }
        }

        private readonly string m_login;
        private readonly string m_password;
        private readonly Guid m_migrationSessionId;
        private IClientChannelSinkProvider m_nextProvider;
        /// <summary>
        /// One storage per provider, shared by every sink this provider creates.
        /// </summary>
        private SharedKeyStorage m_keyStorage = new SharedKeyStorage();
        
        public SecureClientChannelSinkProvider(Guid migrationSessionId, string login, string password)
        {
            this.m_migrationSessionId = migrationSessionId;
            this.m_login = login;
            this.m_password = password;
        }

        /// <summary>
        /// Builds the rest of the chain first and places the new sink in front of it, with OAEP
        /// fixed to true and a single attempt.
        /// </summary>
        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            IClientChannelSink nextSink = null;

            if (m_nextProvider != null)
                nextSink = m_nextProvider.CreateSink(channel, url, remoteChannelData);

            return new SecureClientChannelSink(nextSink, this.m_migrationSessionId, m_login, m_password, m_keyStorage, 
                true, 1);
        }

        public IClientChannelSinkProvider Next
        {
            get { return m_nextProvider; }
            set { m_nextProvider = value; }
        }
    }
}
