/*
 * Wraps a WMI query over Win32_NetworkAdapter in an enumerable list of NetworkAdapter objects, and
 * adds static helpers that read addresses, DNS servers, MAC addresses and names from such a list.
 * Every constructor overload leads to the four-argument one, which builds the WQL text, runs it
 * once and keeps the results, so the list is a snapshot that is never refreshed. Each static
 * helper creates its own instance, so every call issues a new WMI query. Adapter settings come
 * from NetworkAdapter.Configure, and a null result from it is skipped wherever it is used.
 */
using System;
using System.Management;
using System.Collections;
using System.Net;
using System.Text;

namespace ForeignMigratorCore
{
	#region Public classes
	/// <summary>
	/// Class which manage collection of network Adapters		
	/// </summary>
	public class NetworkAdapters : IEnumerable
	{
		/// <summary>
		/// Connect only connected adapters
		/// </summary>
		public NetworkAdapters() : this( false, false, true) { }
		/// <summary>
		/// These overloads fill the remaining filters with false and the extra clause with an empty
		/// string, so only the parameterless constructor limits the list to connected adapters.
		/// </summary>
		public NetworkAdapters(bool InterfaceIndexIsNotNull) : this(InterfaceIndexIsNotNull, false) { }
		public NetworkAdapters(bool InterfaceIndexIsNotNull, bool MACAddressIsNotNull) : this(InterfaceIndexIsNotNull, MACAddressIsNotNull, false) { }
		public NetworkAdapters(bool InterfaceIndexIsNotNull, bool MACAddressIsNotNull, bool Connected) : this(InterfaceIndexIsNotNull, MACAddressIsNotNull, Connected, "") { }
		public NetworkAdapters(string addQuery) : this(false, false, false, addQuery) { }
		public NetworkAdapters(bool InterfaceIndexIsNotNull, bool MACAddressIsNotNull, bool Connected, string addQuery)
		{
			// The base filter keeps only rows that have an Index and a connection status, and
			// drops rows whose ServiceName is 'PSched'; each flag below adds one more AND clause.
			StringBuilder sb = new StringBuilder("SELECT * FROM Win32_NetworkAdapter WHERE (Index IS NOT NULL) AND (NetConnectionStatus IS NOT NULL) AND ((ServiceName IS NULL) OR ServiceName != 'PSched')");
			if (InterfaceIndexIsNotNull) sb.Append(" AND (InterfaceIndex IS NOT NULL)");
			if (MACAddressIsNotNull) sb.Append(" AND (MACAddress IS NOT NULL)");
			if (Connected) sb.Append(" AND (NetConnectionStatus = 2)");
			// addQuery must not be null, because its Length is read. A non-empty value is wrapped
			// in parentheses so that an OR inside it cannot widen the base filter; for example
			// "Index = '7'" becomes " AND (Index = '7')".
			if (0 < addQuery.Length)
			{
				sb.Append(" AND (");
				sb.Append(addQuery);
				sb.Append(")");
			}
			// The query runs here, inside the constructor, and each returned ManagementObject is
			// handed to a NetworkAdapter; both WMI objects are disposed once the list is filled.
			ManagementObjectSearcher mgntObjSearcher = new ManagementObjectSearcher(sb.ToString());
			ManagementObjectCollection mgntObjCollection = mgntObjSearcher.Get();			
			foreach (ManagementObject mo in mgntObjCollection)
				adapters.Add(new NetworkAdapter(mo));
			mgntObjCollection.Dispose();
			mgntObjSearcher.Dispose();
		}
		/// <summary>
		/// Only the constructor fills this list; the indexers and the enumerator read it in query
		/// order.
		/// </summary>
		protected ArrayList adapters = new ArrayList();


		/// <summary>
		/// Enumerated count of adapters
		/// </summary>
		public int Count { get { return adapters.Count; } }

		/// <summary>
		/// Adapter by index
		/// </summary>
		public NetworkAdapter this[int index] { get { return (NetworkAdapter)adapters[index]; } }

		/// <summary>
		/// Adapter by name
		/// </summary>
		public NetworkAdapter this[string name]
		{
			get
			{
				// Both sides go through ToUpper, so matching ignores case, and the first adapter
				// whose PublicName matches is returned; a null name throws.
				string n = name.ToUpper();
				for (int i = 0; i < Count; i++)
				{
					NetworkAdapter na = (NetworkAdapter) adapters[i];
					if (na.PublicName.ToUpper() == n)
						return na;
				}
				// A null result, not an exception, means no adapter has that name.
				return null;
			}
		}

		/// <summary>
		/// Enumerator of the collection
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator() { return adapters.GetEnumerator(); }


		/// <summary>
		/// Delete the IP address from the first adapter which holds it
		/// </summary>
		/// <param name="addr">IP address</param>
		public void DeleteIPAddress(string addr)
		{
			foreach (NetworkAdapter networkAdapter in this)
			{
				// The loop stops at the first adapter whose configuration holds the address, so
				// the same address on a later adapter is left in place; adapters with no
				// configuration are skipped.
				NetworkAdapterConfiguration networkAdapterConfiguration = networkAdapter.Configure();
				if (networkAdapterConfiguration != null && networkAdapterConfiguration.ContainsIPAddress(addr))
				{
					networkAdapterConfiguration.DeleteIPAddress(addr, false);
					break;
				}
			}
		}

		/// <summary>
		/// All IP addresses of all adapters
		/// </summary>
		public static IPAddress[] IPAddressList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				// The parameterless constructor is used, so only connected adapters
				// (NetConnectionStatus = 2) contribute addresses.
				NetworkAdapters netAdapters = new NetworkAdapters();
				foreach (NetworkAdapter netAdapter in netAdapters)
				{
					NetworkAdapterConfiguration netAdapterConfig = netAdapter.Configure();
					if (netAdapterConfig != null)
						foreach (string addr in netAdapterConfig.IPAddress)
						{
							if (addr != "0.0.0.0")
								addrs.Add(IPAddress.Parse(addr));
						}
				}
				return (IPAddress[]) addrs.ToArray(typeof(IPAddress));
			}
		}

		/// <summary>
		/// All IP addresses of all adapters
		/// </summary>
		public static string[] IPAddressStringList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				// Same walk as IPAddressList, but the strings are returned as read, without
				// parsing.
				NetworkAdapters netAdapters = new NetworkAdapters();
				foreach (NetworkAdapter netAdapter in netAdapters)
				{
					NetworkAdapterConfiguration netAdapterConfig = netAdapter.Configure();
					if (netAdapterConfig != null)
						foreach (string addr in netAdapterConfig.IPAddress)
						{
							if (addr != "0.0.0.0")
								addrs.Add(addr);
						}
				}
				return (string[]) addrs.ToArray(typeof(string));
			}
		}


		/// <summary>
		/// All DNS servers of all adapters
		/// </summary>
		public static IPAddress[] DNSList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				NetworkAdapters netAdapters = new NetworkAdapters();
				foreach (NetworkAdapter netAdapter in netAdapters)
				{
					NetworkAdapterConfiguration netAdapterConfig = netAdapter.Configure();
					if (netAdapterConfig != null && netAdapterConfig.DNSServerSearchOrder != null)
						foreach (string addr in netAdapterConfig.DNSServerSearchOrder)
							if (addr != "0.0.0.0")
								addrs.Add(IPAddress.Parse(addr));
				}
				return (IPAddress[]) addrs.ToArray(typeof(IPAddress));
			}
		}

		/// <summary>
		/// All DNS servers names of all adapters
		/// </summary>
		public static string[] DNSStrList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				NetworkAdapters netAdapters = new NetworkAdapters();
				foreach (NetworkAdapter netAdapter in netAdapters)
				{
					NetworkAdapterConfiguration netAdapterConfig = netAdapter.Configure();
					if (netAdapterConfig != null && netAdapterConfig.DNSServerSearchOrder != null)
						foreach (string addr in netAdapterConfig.DNSServerSearchOrder)
							if (addr != "0.0.0.0")
								addrs.Add(addr);
				}
				return (string[]) addrs.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// List of all MacAddresses
		/// </summary>
		public static string[] MacAddressList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				// This requires a MAC address but not a connection, so disconnected adapters that
				// have a MAC are listed too.
				NetworkAdapters netAdapters = new NetworkAdapters(false, true);

				foreach (NetworkAdapter netAdapter in netAdapters)
					addrs.Add(netAdapter.MACAddress);
				return (string[]) addrs.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// List of interfaces names
		/// </summary>
		public static string[] InterfaceList
		{
			get
			{
				ArrayList addrs = new ArrayList();
				// With all three flags false, every adapter that passes the base filter is listed,
				// connected or not.
				NetworkAdapters netAdapters = new NetworkAdapters(false, false, false);

				foreach (NetworkAdapter netAdapter in netAdapters)
					addrs.Add(netAdapter.PublicName);
				return (string[]) addrs.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// Convert public name to setting id
		/// </summary>
		/// <param name="name">Public name</param>
		/// <returns>Setting ID or <code>null</code> if failed</returns>
		static public string Name2Setting(string name)
		{
			// The setting ID is the adapter's WMI Index written as a string. The name comparison
			// ignores case, and the first match is returned.
			NetworkAdapters netAdapters = new NetworkAdapters(false, false, false);
			foreach (NetworkAdapter netAdapter in netAdapters)
				if (string.Compare(name, netAdapter.PublicName, true) == 0)
					return netAdapter.Index.ToString();
			return null;
		}

		/// <summary>
		/// Convert setting id to public name
		/// </summary>
		/// <param name="settId">Setting ID</param>
		/// <returns>Public name or <code>null</code> if failed</returns>
		static public string Setting2Name(string settId)
		{
			// Works the other way from Name2Setting: the ID is compared with each Index as text,
			// so "7" matches Index 7 but "07" does not.
			NetworkAdapters netAdapters = new NetworkAdapters(false, false, false);
			foreach (NetworkAdapter netAdapter in netAdapters)
				if (string.Compare(settId, netAdapter.Index.ToString(), true) == 0)
					return netAdapter.PublicName;
			return null;
		}

		/// <summary>
		/// By default this also requires a non-null InterfaceIndex.
		/// </summary>
		static public NetworkAdapter SettingID2Adapter(string settId)
		{
			return SettingID2Adapter(settId, true);
		}

		static public NetworkAdapter SettingID2Adapter(string settId, bool InterfaceIndexIsNotNull)
		{
			// Backslashes and single quotes are escaped because the ID goes inside a quoted WQL
			// literal; for example a\b'c becomes a\\b\'c. A null ID becomes an empty literal.
			string escapedId = settId == null ? "" : settId.Replace("\\", "\\\\").Replace("'", "\\'");
			NetworkAdapters netAdapters = new NetworkAdapters(InterfaceIndexIsNotNull, false, false, "Index = '" + escapedId + "'");
			// Returns the first adapter in the result, or null when the query matches nothing.
			foreach (NetworkAdapter netAdapter in netAdapters)
				return netAdapter;
			return null;
		}

		/// <summary>
		/// Pairs each connected adapter's Index, as a string key, with its PublicName as the value,
		/// in query order.
		/// </summary>
		static public DictionaryEntry[] Settings
		{
			get
			{
				ArrayList settings = new ArrayList();
				NetworkAdapters netAdapters = new NetworkAdapters();
				foreach (NetworkAdapter netAdapter in netAdapters)
					settings.Add(new DictionaryEntry(netAdapter.Index.ToString(), netAdapter.PublicName));
				return (DictionaryEntry[]) settings.ToArray(typeof(DictionaryEntry));
			}
		}
	}
	#endregion
}
