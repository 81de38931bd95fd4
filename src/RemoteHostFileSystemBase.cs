/*
 * Holds the target host's address and credentials for the file and directory subclasses, and
 * decides when the host name is set whether they work locally or through share paths. Setting
 * HostName resolves the name and compares its addresses with this machine's; a match, or a null
 * name, keeps local mode. In remote mode BuildRemotePath turns drive paths into share paths.
 * ConnectToNetworkResource and CancelNetworkConnection open and close an authenticated connection
 * to the host root through the Windows networking API, and raise an exception with the system
 * message on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Base class for file system operations on a local or remote host.
	/// </summary>
	public abstract class RemoteHostFileSystemBase
	{
		/// <summary>
		/// Flag values passed to the Mpr and kernel32 functions declared below.
		/// </summary>
		private const int RESOURCE_GLOBALNET = 0x00000002;
		private const int RESOURCETYPE_DISK  = 0x00000001;
		private const int CONNECT_UPDATE_PROFILE = 0x00000001;
		private const int NO_ERROR = 0;
		private const int FALSE = 0;
		private const int FORMAT_MESSAGE_ALLOCATE_BUFFER  =  0x00000100;
		private const int FORMAT_MESSAGE_FROM_SYSTEM      =  0x00001000;
		private const int FORMAT_MESSAGE_IGNORE_INSERTS   =  0x00000200;

		[DllImport("Mpr")]
		internal extern static uint WNetAddConnection2A(ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);
		[DllImport("Mpr")]
		internal extern static uint WNetCancelConnection2A(string lpName, uint dwFlags, int fForce);
		[DllImport("kernel32")]
		internal extern static uint GetLastError();
		[DllImport("kernel32")]
		internal extern static uint FormatMessageA(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, System.Text.StringBuilder lpBuffer, uint nSize, string[] Arguments);
		
		protected IPAddress ipAddress;
		protected string user;
		protected string password;

		public abstract void Copy(string src, bool localSrc, string dest, bool localDest, bool overwrite);
		public abstract void Copy(string src, string dest, bool overwrite);
		public abstract bool Exists(string path, bool local);
		public abstract bool Exists(string path);
		public abstract void Delete(string path, bool local);
		public abstract void Delete(string path);
		
		/// <summary>
		/// This starts as true, so a host name that fails to resolve leaves the object in local
		/// mode.
		/// </summary>
		protected bool workInLocalMachine = true;
	
		
		
		
		public RemoteHostFileSystemBase(string hostName, string user, string password)
		{
			try {
				this.user = user;
				this.password = password;
				// Assigning through the property runs the local-or-remote check, and the log line
				// after it records the result.
				HostName = hostName;
				FileLog.AddLog("RemoteHostFileSystemBase:workInLocalMachine= " + workInLocalMachine.ToString());
			} catch (Exception ex) {
				Msc.HandleException(ex);
			}
		}
		
		
		protected string GetHostName()
		{
			IPHostEntry hostEntry = Dns.GetHostByAddress(ipAddress);
			if (hostEntry == null) {
				throw new Exception(String.Format("The host specified by the IP address: {0} not exists", ipAddress));
			}
			return hostEntry.HostName;
		}
		
		protected string BuildRemotePath(string path)
		{
			return @"\\" + this.ipAddress.ToString() + @"\" + path.Replace(":", "$");
		}
		
		
		/// <summary>
		/// This method always throws. It uses the system text for errorCode when FormatMessageA
		/// finds one, followed by "errorCode = N".
		/// </summary>
		protected void ThrowLastError(uint errorCode)
		{
			string message = null;
			string errorInfo = String.Format("errorCode = {0}", errorCode);
			System.Text.StringBuilder buffer = new System.Text.StringBuilder(512);
			if (FormatMessageA(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, errorCode, 0, buffer, (uint)buffer.Capacity, null) != 0)
				message = buffer.ToString();
			if (message != null)
				throw new Exception(message + " " + errorInfo);
			else
				throw new Exception(errorInfo);
		}

		public void ConnectToNetworkResource()
		{
			NETRESOURCE nr = new NETRESOURCE();
			nr.dwScope = RESOURCE_GLOBALNET;
			nr.dwType = RESOURCETYPE_DISK;
			nr.lpLocalName = null;
			// The connection targets the host root rather than a single share, so it serves paths
			// from BuildRemotePath on any share.
			nr.lpRemoteName = @"\\" + this.ipAddress.ToString();
			nr.lpProvider = null;
			// given the user and password will try to connect to the remote pc
			// without showing the dialog box
			uint rValue = WNetAddConnection2A(ref nr, this.password, this.user, CONNECT_UPDATE_PROFILE);
			if (rValue != NO_ERROR) ThrowLastError(rValue);
		}

		public void CancelNetworkConnection()
		{
			string remoteAddr = @"\\" + ipAddress.ToString();
			// The disconnect is not forced, and a nonzero result is turned into an exception by
			// ThrowLastError.
			uint rValue = WNetCancelConnection2A(remoteAddr, CONNECT_UPDATE_PROFILE, FALSE);
			if (rValue != NO_ERROR) ThrowLastError(rValue);
		}
		

		public string GetRemotePath(string path)
		{
			if (!workInLocalMachine) {
				return BuildRemotePath(path);
			}
			return path;
		}
		
		public bool WorkInLocalMachine
		{
			get{return workInLocalMachine;}
		}
		
		public string HostName
		{
			get {
				try {
					// Does a reverse lookup of the stored address; a failure is passed to
					// HandleException(ex, false) and null is returned.
					return GetHostName();
				} catch (Exception ex) {
					Msc.HandleException(ex, false);
				}
				return null;
			}
			set{
				try {
					if (value == null) {
						workInLocalMachine = true;
					} else {
						IPHostEntry ipHostEnt = Dns.Resolve(value);
						// The first resolved address is kept for building paths, even if the host
						// later turns out to be local.
						ipAddress = ipHostEnt.AddressList[0];
						foreach (IPAddress remoteAddr in ipHostEnt.AddressList) {
							// The local address list is queried again for every resolved address,
							// and the addresses of "localhost" are also checked, so any name that
							// resolves to one of these keeps local mode.
							IPAddress[] localAddrs = NetworkAdapters.IPAddressList;
							foreach (IPAddress localAddr in localAddrs) {
								if (localAddr.Equals(remoteAddr)) {
									workInLocalMachine = true;
									return;
								}
							}
							IPHostEntry localhostEntry = Dns.Resolve("localhost");
							foreach (IPAddress localAddr in localhostEntry.AddressList) {
								if (localAddr.Equals(remoteAddr)) {
									workInLocalMachine = true;
									return;
								}
							}
						}
						// Reached only when no resolved address matched a local adapter address or
						// a localhost address.
						workInLocalMachine = false;
					}
				} catch (Exception ex) {
					Msc.HandleException(ex);
				}
			}
		}
		
		
	}
}
