/*
 * Stand-in for the framework's System.Management (WMI), for running off Windows. It has only the members
 * ForeignMigratorCore calls, under the framework's names. ManagementObjectSearcher answers
 * "SELECT * FROM Win32_NetworkAdapter|Win32_NetworkAdapterConfiguration [WHERE ...]" from this machine's
 * network interfaces (System.Net.NetworkInformation; IPv4 addresses only) and evaluates the WHERE clause:
 * parentheses, AND, OR, IS [NOT] NULL, =, !=, quoted strings with \' and \\ escapes, numbers.
 * EnableStatic changes the addresses reported for that adapter in this process only; the machine is left alone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementBaseObject
	{
		internal readonly Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ManagementBaseObject()
		{
		}

		/// <summary>
		/// An unknown property name throws ArgumentException in this stub, unlike
		/// System.Management, which throws ManagementException (Not found).
		/// </summary>
		public object this[string propertyName]
		{
			get
			{
				object value;
				if (!m_properties.TryGetValue(propertyName, out value))
					throw new ArgumentException("Not found: " + propertyName, "propertyName");
				return value;
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		// adapter index -> { addresses, masks } set by EnableStatic
		private static readonly Dictionary<uint, string[][]> s_staticAddresses = new Dictionary<uint, string[][]>();

		private readonly string m_className;

		internal ManagementObject(string className)
		{
			m_className = className;
		}

		/// <summary>Supports EnableStatic(IPAddress[], SubnetMask[]) of Win32_NetworkAdapterConfiguration.</summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			if (m_className != "Win32_NetworkAdapterConfiguration" || methodName != "EnableStatic")
				throw new NotSupportedException(m_className + "." + methodName);

			string[] addrs = (string[])args[0];
			string[] masks = (string[])args[1];
			if (addrs.Length != masks.Length)
				return 66u; // invalid subnet mask
			IPAddress parsed;
			foreach (string addr in addrs)
				if (!IPAddress.TryParse(addr, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
					return 70u; // invalid IP address
			foreach (string mask in masks)
				if (!IPAddress.TryParse(mask, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
					return 66u;

			lock (s_staticAddresses)
				s_staticAddresses[(uint)m_properties["Index"]] = new string[][] { addrs, masks };
			m_properties["IPAddress"] = addrs.Length == 0 ? null : addrs;
			m_properties["IPSubnet"] = masks.Length == 0 ? null : masks;
			return 0u;
		}

		internal static List<ManagementObject> GetAll(string className)
		{
			bool adapter = String.Compare(className, "Win32_NetworkAdapter", true) == 0;
			if (!adapter && String.Compare(className, "Win32_NetworkAdapterConfiguration", true) != 0)
				throw new NotSupportedException("Class " + className);

			List<ManagementObject> result = new List<ManagementObject>();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				IPInterfaceProperties ipProperties = nic.GetIPProperties();
				uint index = (uint)ipProperties.GetIPv4Properties().Index;
				ManagementObject mo = new ManagementObject(adapter ? "Win32_NetworkAdapter" : "Win32_NetworkAdapterConfiguration");
				mo.m_properties["Index"] = index;
				if (adapter)
				{
					byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
					// Index and InterfaceIndex hold the same number here; in WMI they are separate
					// properties and usually differ.
					mo.m_properties["InterfaceIndex"] = index;
					mo.m_properties["NetConnectionID"] = nic.Name;
					// Only two codes come out of this stub: 7 when the interface is down and 2
					// otherwise. WMI reports more NetConnectionStatus values, such as 0 for
					// disconnected.
					mo.m_properties["NetConnectionStatus"] = (ushort)(nic.OperationalStatus == OperationalStatus.Down ? 7 : 2);
					// Always null in this stub, whereas WMI gives the adapter's driver service
					// name.
					mo.m_properties["ServiceName"] = null;
					mo.m_properties["MACAddress"] = Array.TrueForAll(mac, b => b == 0) ? null
						: BitConverter.ToString(mac).Replace('-', ':');
				}
				else
				{
					List<string> addrs = new List<string>();
					List<string> masks = new List<string>();
					foreach (UnicastIPAddressInformation info in ipProperties.UnicastAddresses)
					{
						if (info.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							addrs.Add(info.Address.ToString());
							masks.Add(info.IPv4Mask.ToString());
						}
					}
					string[][] changed;
					lock (s_staticAddresses)
					{
						if (s_staticAddresses.TryGetValue(index, out changed))
						{
							addrs = new List<string>(changed[0]);
							masks = new List<string>(changed[1]);
						}
					}
					List<string> dns = new List<string>();
					foreach (IPAddress server in ipProperties.DnsAddresses)
						dns.Add(server.ToString());
					mo.m_properties["IPAddress"] = addrs.Count == 0 ? null : addrs.ToArray();
					mo.m_properties["IPSubnet"] = masks.Count == 0 ? null : masks.ToArray();
					mo.m_properties["DNSServerSearchOrder"] = dns.Count == 0 ? null : dns.ToArray();
				}
				result.Add(mo);
			}
			return result;
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> m_objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_objects = objects;
		}

		public int Count
		{
			get { return m_objects.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_objects.GetEnumerator();
		}

		/// <summary>
		/// Empty here; the real collection releases its underlying WMI objects when disposed.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex s_query = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private readonly string m_queryString;

		public ManagementObjectSearcher(string queryString)
		{
			m_queryString = queryString;
		}

		public ManagementObjectCollection Get()
		{
			Match match = s_query.Match(m_queryString);
			if (!match.Success)
				throw new ArgumentException("Invalid query: " + m_queryString);

			List<ManagementObject> result = ManagementObject.GetAll(match.Groups[1].Value);
			if (match.Groups[2].Success)
			{
				WhereClause where = new WhereClause(match.Groups[2].Value);
				result = result.FindAll(where.Matches);
			}
			return new ManagementObjectCollection(result);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>Evaluates a WQL WHERE clause against the properties of an object.</summary>
	internal class WhereClause
	{
		private class Token
		{
			public string Text;
			public bool Quoted;
		}

		private readonly List<Token> m_tokens = new List<Token>();
		private int m_position;
		private ManagementBaseObject m_object;

		public WhereClause(string text)
		{
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c))
				{
					i++;
				}
				else if (c == '\'' || c == '"')
				{
					StringBuilder sb = new StringBuilder();
					for (i++; i < text.Length && text[i] != c; i++)
					{
						if (text[i] == '\\' && i + 1 < text.Length)
							i++;
						sb.Append(text[i]);
					}
					if (i >= text.Length)
						throw new ArgumentException("Unterminated string in: " + text);
					i++;
					m_tokens.Add(new Token { Text = sb.ToString(), Quoted = true });
				}
				else if (c == '!' || c == '<' || c == '>')
				{
					int length = i + 1 < text.Length && (text[i + 1] == '=' || text[i + 1] == '>') ? 2 : 1;
					m_tokens.Add(new Token { Text = text.Substring(i, length) });
					i += length;
				}
				else if (c == '(' || c == ')' || c == '=')
				{
					m_tokens.Add(new Token { Text = c.ToString() });
					i++;
				}
				else
				{
					int start = i;
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.' || text[i] == '-'))
						i++;
					if (i == start)
						throw new ArgumentException("Unexpected '" + c + "' in: " + text);
					m_tokens.Add(new Token { Text = text.Substring(start, i - start) });
				}
			}
		}

		public bool Matches(ManagementBaseObject obj)
		{
			m_object = obj;
			m_position = 0;
			bool result = parseOr();
			if (m_position != m_tokens.Count)
				throw new ArgumentException("Unexpected '" + m_tokens[m_position].Text + "' in WHERE clause");
			return result;
		}

		private bool parseOr()
		{
			bool result = parseAnd();
			while (accept("OR"))
				result = parseAnd() | result;
			return result;
		}

		private bool parseAnd()
		{
			bool result = parseCondition();
			while (accept("AND"))
				result = parseCondition() & result;
			return result;
		}

		private bool parseCondition()
		{
			if (accept("("))
			{
				bool inner = parseOr();
				expect(")");
				return inner;
			}
			if (accept("NOT"))
				return !parseCondition();

			object value = m_object[next().Text];
			if (accept("IS"))
			{
				bool not = accept("NOT");
				expect("NULL");
				return (value == null) != not;
			}

			string op = next().Text;
			if (op != "=" && op != "!=" && op != "<>")
				throw new ArgumentException("Unsupported operator '" + op + "' in WHERE clause");
			Token literal = next();
			if (value == null)
				return false;
			return equals(value, literal) == (op == "=");
		}

		private static bool equals(object value, Token literal)
		{
			decimal number, literalNumber;
			if (!literal.Quoted && decimal.TryParse(literal.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out literalNumber)
				&& decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
			{
				return number == literalNumber;
			}
			return String.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Text, true, CultureInfo.InvariantCulture) == 0;
		}

		private Token next()
		{
			if (m_position >= m_tokens.Count)
				throw new ArgumentException("Unexpected end of WHERE clause");
			return m_tokens[m_position++];
		}

		private bool accept(string keyword)
		{
			if (m_position < m_tokens.Count && !m_tokens[m_position].Quoted
				&& String.Compare(m_tokens[m_position].Text, keyword, true, CultureInfo.InvariantCulture) == 0)
			{
				m_position++;
				return true;
			}
			return false;
		}

		private void expect(string keyword)
		{
			if (!accept(keyword))
				throw new ArgumentException("Expected '" + keyword + "' in WHERE clause");
		}
	}
}
