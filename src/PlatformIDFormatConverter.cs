using System;
using System.Xml;

namespace ForeignMigratorCore
{
	/// <summary>Converts platform identifiers to the form they are written in the migrator's XML.</summary>
	public static class PlatformIDFormatConverter
	{
		private static readonly char[] m_wordSeparators = new char[] { ' ', '\t', '_', '-' };

		/// <summary>
		/// Returns the identifier as lower-case words joined by '-', so that "Sample Platform",
		/// "sample_platform" and "sample-platform" give the same result.
		/// </summary>
		/// <param name="platformID">Platform identifier.</param>
		/// <param name="throwOnError">If false, an identifier that is not a valid XML name comes back unchanged.</param>
		public static string TryConvertToXMLFormat(string platformID, bool throwOnError)
		{
			string result = String.Join("-", platformID.ToLowerInvariant().Split(m_wordSeparators, StringSplitOptions.RemoveEmptyEntries));
			try
			{
				return XmlConvert.VerifyName(result);
			}
			catch (Exception ex)
			{
				if (throwOnError)
				{
					throw new ArgumentException(String.Format("Platform ID '{0}' cannot be converted to XML format", platformID), "platformID", ex);
				}
				return platformID;
			}
		}
	}
}
