/*
 * Defines the transport header names and the transaction codes that the secure remoting sinks read
 * and write on each request and response. A transaction code travels as the decimal text of its
 * byte value, so SendingSharedKey is sent as "2".
 */
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;

using ForeignMigratorCore;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
    internal static class CommonHeaders
    {
        public const string Id             = "sc_SessionId";
        public const string MigrationId    = "sc_MigrationSessionId";
        public const string Transaction    = "sc_TransactionType";
        public const string PublicKey      = "sc_PublicKey";
        public const string SharedKey      = "sc_SharedKey";
        public const string SharedIV       = "sc_SharedIV";
        public const string Algorithm      = "sc_Algorithm";
        public const string Oaep           = "sc_Oaep";
        public const string Login          = "sc_Login";
        public const string Password       = "sc_Password";
        public const string ErrorType      = "sc_ErrorType";
    }

    internal enum SecureTransaction : byte
    {
        /// <summary>
        /// A request without a transaction header parses to 0 and lands here, which the server
        /// treats as a plain, non-handshake request.
        /// </summary>
        Uninitialized            = 0x00,
        SendingPublicKey         = 0x01,
        SendingSharedKey         = 0x02,
        SendingEncryptedMessage  = 0x03,
        SendingEncryptedResult   = 0x04,
        SendingUnsecureMessage   = 0x05,
        SendingUnsecureResult    = 0x06,
        SendingCredentials       = 0x07,
        CredentialsChecked       = 0x08,
        UnknownIdentifier        = 0x09
    }
}
