using System;
using System.Collections;
using System.Management;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Network adapter (Win32_NetworkAdapter)
	/// </summary>
	public class NetworkAdapter
	{
		public NetworkAdapter(ManagementObject mo)
		{
			m_mo = mo;
		}

		/// <summary>
		/// Connection name of the adapter
		/// </summary>
		public string PublicName { get { return (string)m_mo["NetConnectionID"]; } }

		public uint Index { get { return Convert.ToUInt32(m_mo["Index"]); } }

		public string MACAddress { get { return (string)m_mo["MACAddress"]; } }

		/// <summary>
		/// Configuration of the adapter
		/// </summary>
		/// <returns>Configuration or <code>null</code> if there is none</returns>
		public NetworkAdapterConfiguration Configure()
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE Index = " + Index))
			using (ManagementObjectCollection configurations = searcher.Get())
			{
				foreach (ManagementObject mo in configurations)
					return new NetworkAdapterConfiguration(mo);
			}
			return null;
		}

		private readonly ManagementObject m_mo;
	}

	/// <summary>
	/// Network adapter configuration (Win32_NetworkAdapterConfiguration)
	/// </summary>
	public class NetworkAdapterConfiguration
	{
		public NetworkAdapterConfiguration(ManagementObject mo)
		{
			m_mo = mo;
		}

		/// <summary>
		/// IP addresses of the adapter, never <code>null</code>
		/// </summary>
		public string[] IPAddress
		{
			get
			{
				string[] addrs = (string[])m_mo["IPAddress"];
				return addrs == null ? new string[0] : addrs;
			}
		}

		/// <summary>
		/// DNS servers or <code>null</code> if there are none
		/// </summary>
		public string[] DNSServerSearchOrder { get { return (string[])m_mo["DNSServerSearchOrder"]; } }

		public bool ContainsIPAddress(string addr)
		{
			return Array.IndexOf(IPAddress, addr) >= 0;
		}

		/// <summary>
		/// Delete the IP address, keeping the other addresses and their masks
		/// </summary>
		public void DeleteIPAddress(string addr, bool throwOnError)
		{
			string[] addrs = IPAddress;
			string[] masks = (string[])m_mo["IPSubnet"];
			ArrayList newAddrs = new ArrayList();
			ArrayList newMasks = new ArrayList();
			for (int i = 0; i < addrs.Length; i++)
			{
				if (addrs[i] != addr)
				{
					newAddrs.Add(addrs[i]);
					newMasks.Add(masks[i]);
				}
			}
			object result = m_mo.InvokeMethod("EnableStatic", new object[] {
				newAddrs.ToArray(typeof(string)), newMasks.ToArray(typeof(string)) });
			uint code = Convert.ToUInt32(result);
			if (code != 0)
			{
				string message = String.Format("Unable to delete IP address {0}: EnableStatic returned {1}", addr, code);
				if (throwOnError)
					throw new MigratorException(message);
				Logger.Logger.Warning(message);
			}
		}

		private readonly ManagementObject m_mo;
	}
}
