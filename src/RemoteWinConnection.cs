using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ForeignMigratorCore
{
    /// <summary>
    /// This code only works on XP and later. It is known you can connect multiple times
    /// from the same computer using different user credentials on XP, Vista etc., but not
    /// on NT4; if you want to write code that works on NT4 you need to do queries before
    /// you connect to check whether a connection is already in effect.
    /// </summary>
    public sealed class RemoteWinConnection : IDisposable
    {
        #region p/invoke
        [DllImport("Mpr", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        internal static extern uint WNetAddConnection2A(
            ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);
        [DllImport("Mpr", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        internal static extern uint WNetCancelConnection2A(string lpName, uint dwFlags, int fForce);

        /// <summary>  
        ///   Structure holding connection details  
        /// </summary>  
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct NETRESOURCE
        {
            public uint dwScope;
            public uint dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }
        #endregion

        #region Consts
        // Resource type taken from winnetwk.h
        private const int RESOURCETYPE_DISK = 0x00000001;
        // dwFlags  
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        // NETRESOURCE structure dwScope values
        private const int RESOURCE_GLOBALNET = 0x00000002;
        // Error codes  
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;     // *** A connection has already been made to this share or host by other credentials.
        private const int ERROR_INVALID_PASSWORD = 0x0056;
        private const int ERROR_LOGON_FAILURE = 1326;
        private const int NO_ERROR = 0;
        private const int FALSE = 0;
        #endregion

        #region Members
        private string m_host;
        private string m_login;
        private string m_password;
        private string m_resourceName;
        #endregion

        public void ConnectToNetworkResource(string host, string login, string password, string resourceName)
        {
            if (string.IsNullOrEmpty(host))
                throw new ArgumentException("host is null or empty string");
            if (string.IsNullOrEmpty(login))
                throw new ArgumentException("login is null or empty string");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("password is null or empty string");
           
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_DISK;
            nr.lpLocalName = null;
            nr.lpRemoteName = getRemoteName(host, resourceName);
            nr.lpProvider = null;

            uint res = WNetAddConnection2A(ref nr, password, host + "\\" + login, CONNECT_UPDATE_PROFILE);

            if ((res == ERROR_INVALID_PASSWORD) || (res == ERROR_LOGON_FAILURE))
                throw new InvalidUserLoginPasswordException();

            switch (res)
            {
                case NO_ERROR:
                case ERROR_SESSION_CREDENTIAL_CONFLICT:
                    m_host = host;
                    m_login = login;
                    m_password = password;
                    m_resourceName = resourceName;
                    break;
                default:
                    throw new Win32Exception((int)res);
            }
        }
        /// <summary>  
        /// Cancel the current network connection.  
        /// </summary>  
        public void CancelNetworkConnection()
        {
            if (string.IsNullOrEmpty(m_host))
                return;

            uint res = WNetCancelConnection2A(getRemoteName(m_host, m_resourceName), CONNECT_UPDATE_PROFILE, FALSE);

            if (res != NO_ERROR)
                throw new Win32Exception();

            m_host = null;
            m_login = null;
            m_password = null;
            m_resourceName = null;
        }

        private static string getRemoteName(string host, string resource)
        {
            return @"\\" + host + (string.IsNullOrEmpty(resource) ? string.Empty : @"\" + resource);
        }

        #region IDisposable Members
        public void Dispose()
        {
            try
            {
                this.CancelNetworkConnection();
            }
            catch
            {
            }
        }
        #endregion
    }
}
