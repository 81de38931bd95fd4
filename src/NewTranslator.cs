/*
 * Looks up localised phrases for one module from XML files laid out as the module path, then a
 * culture folder, then the module name plus .xml. The constructor picks the culture, chooses that
 * culture's file or falls back to the en-US file, and preloads every keyword and phrase pair into
 * a dictionary. GetString serves from that dictionary and, on a miss, scans the chosen file and
 * then the en-US file, caching only hits. Format uses a found phrase as a String.Format pattern.
 * If no phrase is found or formatting fails, it returns the key followed by a numbered list of the
 * arguments.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class NewTranslator
	{
		private const string m_defaultCulture = "en-US";
		private const string m_Suffix = ".xml";
		private const string m_ns = "";
		private const string m_entry = "entry";
		private const string m_keyword = "keyword";
		private const string m_phrase = "phrase";
		private const string m_comment = "comment";

		private readonly string m_localeFile;
		private readonly string m_defaultLocaleFile;
		private readonly string m_culture;
		private readonly string m_modulePath;
		private readonly string m_moduleName;
		private readonly bool m_useDefaultCulture;

		/// <summary>
		/// StringDictionary stores keys in lower case, so lookups in this cache ignore case.
		/// </summary>
		private StringDictionary m_messages = new StringDictionary();

		/// <summary>
		/// Passes a null culture, so the culture comes from configuration or from the current UI
		/// culture.
		/// </summary>
		public NewTranslator(string modulePath, string moduleName)
			: this(modulePath, null, moduleName)
		{ }

		private NewTranslator(string modulePath, string culture, string moduleName)
		{
			if (modulePath == null || modulePath == String.Empty)
			{
				throw new ArgumentException("modulePath");
			}
			if (moduleName == null || moduleName == String.Empty)
			{
				throw new ArgumentException("moduleName");
			}

			String value = null;
			try
			{
				// A missing, empty or unparsable LogUseDefaultCulture value only logs a warning
				// and leaves m_useDefaultCulture false.
				value = System.Configuration.ConfigurationSettings.AppSettings["LogUseDefaultCulture"];
				if (value == null || value == String.Empty)
				{
					Logger.Logger.Warning("Unable to parse 'LogUseDefaultCulture' settings value from application configuration file",
						"Settings value is null or empty string");
				}
				else
				{
					m_useDefaultCulture = Boolean.Parse(value);
				}
			}
			catch (Exception)
			{
				Logger.Logger.Warning("Unable to parse 'LogUseDefaultCulture' settings value from application configuration file",
					"Settings value is " + value);
			}

			m_modulePath = modulePath;
			m_moduleName = moduleName;
			m_culture = culture;

			if (m_useDefaultCulture)
				m_culture = m_defaultCulture;
			else if (m_culture == null || m_culture == String.Empty)
			{
				// The invariant culture has an empty name, which falls back to en-US.
				m_culture = Thread.CurrentThread.CurrentUICulture.Name;
				if (m_culture == null || m_culture == String.Empty)
					m_culture = m_defaultCulture;
			}
			string defaultLangFolder = Path.Combine(m_modulePath, m_defaultCulture);
			string langFolder = Path.Combine(m_modulePath, m_culture);

			m_localeFile = Path.Combine(langFolder, m_moduleName + m_Suffix);

			m_defaultLocaleFile = Path.Combine(defaultLangFolder, m_moduleName + m_Suffix);

			// Example: modulePath "loc", culture "de-DE" and module "core" give
			// "loc\de-DE\core.xml". If that file is absent, "loc\en-US\core.xml" is used instead,
			// which also makes loadString skip its second lookup.
			if (!FileUtils.IsFileExists(m_localeFile))
				m_localeFile = m_defaultLocaleFile;

			readLanguageFiles(m_localeFile);
		}

		private void readLanguageFiles(string languageFile)
		{
			if (!File.Exists(languageFile))
				return;

			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(languageFile);
				reader.XmlResolver = null;

				string keyword = null;
				string phrase = null;
				bool isKeywordTag = false;
				bool isPhraseTag = false;

				// Keyword and phrase text are collected as the reader passes them and committed as
				// a pair at each closing entry tag.
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if (reader.Name == m_keyword)
							{
								isKeywordTag = true;
							}
							else if (reader.Name == m_phrase)
							{
								isPhraseTag = true;
							}
							break;
						case XmlNodeType.Text:
							if (isKeywordTag)
							{
								keyword = reader.Value;
								isKeywordTag = false;
							}
							if (isPhraseTag)
							{
								phrase = reader.Value;
								isPhraseTag = false;
							}
							break;
						case XmlNodeType.EndElement:
							if (reader.Name == m_entry)
							{
								try
								{
									m_messages.Add(keyword, phrase);
									keyword = null;
									phrase = null;
								}
								catch (ArgumentException)
								{
									// A duplicate keyword ends here and is logged instead of
									// stopping the load. So does a null keyword, whose
									// ArgumentNullException derives from ArgumentException.
									string txt = String.Format("An entry with the same key already exist. Keyword: \"{0}\". Phrase: \"{1}\". File: {2}", keyword, phrase, languageFile);
									Logger.Logger.Warning(txt);
								}
							}
							break;
						case XmlNodeType.Attribute:
							break;
					}
				}
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
		}

		public string GetString(string key)
		{
			if (m_messages.ContainsKey(key))
				return m_messages[key];

			String message = key;
			try
			{
				message = loadString(key);
				// Misses are not cached, so each later request for the same missing key rescans
				// the files and logs again.
				if (message == null)
				{
					return key;
				}

				m_messages.Add(key, message);

			}
			catch (Exception ex)
			{
				// Logged without rethrowing, and the key itself is returned.
				Msc.HandleException(ex, false, true);
			}

			return message;
		}

		public string Format(string key, params object[] objects)
		{
			if (key == null)
				return String.Empty;
			try
			{
				string format = GetString(key);
				// GetString returns the key itself when nothing is found, so equality with the key
				// selects the plain form.
				if (format != key)
				{
					return String.Format(format, objects);
				}
				return getPlainString(key, objects);
			}
			catch
			{
				return getPlainString(key, objects);
			}
		}

		private string getPlainString(string key, params object[] objects)
		{
			if (key == null)
				return String.Empty;
			StringBuilder sb = new StringBuilder(key);
			sb.Append(" (");
			for (int i = 0; i < objects.Length; i++)
			{
				if (i > 0)
					sb.Append(", ");
				// Doubled braces emit literal braces: key "Copied" with arguments 3 and null gives
				// "Copied ({0} = 3, {1} = <NullReference>)".
				sb.AppendFormat("{{{0}}} = ", i);
				sb.Append(objects[i] == null ? "<NullReference>" : objects[i]);
			}
			sb.Append(')');
			return sb.ToString();
		}

		private string loadString(string key)
		{
			string message = findInFile(m_localeFile, key);
			if (message == null)
			{
				string err = String.Format("Cannot find phrase with key: '{0}'. For module: '{1}' and culture '{2}'", key, m_moduleName, m_culture);
				Logger.Logger.Error(err);
				// The en-US file is searched only when the chosen file is a different one, so a
				// key missing from both is logged twice, once for each culture.
				if (m_localeFile != m_defaultLocaleFile)
				{
					message = findInFile(m_defaultLocaleFile, key);
					if (message == null)
					{
						err = String.Format("Cannot find phrase with key: '{0}'. For module: '{1}' and culture '{2}'", key, m_moduleName, m_defaultCulture);
						Logger.Logger.Error(err);
					}
				}
			}
			return message;
		}

		private string findInFile(string languageFile, string key)
		{
			if (!File.Exists(languageFile))
				return null;

			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(languageFile);
				reader.XmlResolver = null;

				string keyword = null;
				bool isKeywordTag = false;
				bool isPhraseTag = false;

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if (reader.Name == m_keyword)
							{
								isKeywordTag = true;
							}
							else if (reader.Name == m_phrase && key == keyword)
							{
								isPhraseTag = true;
							}
							break;
						case XmlNodeType.Text:
							if (isKeywordTag)
							{
								keyword = reader.Value;
								isKeywordTag = false;
							}
							if (isPhraseTag)
							{
								return reader.Value;
							}
							break;
					}
				}
				return null;

			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
		}
		
	}
}
