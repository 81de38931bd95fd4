/*
 * Returns translated core messages through one translator shared by every caller. The translator
 * is built once from the configured locale folder.
 */
namespace ForeignMigratorCore
{
	public class CoreLocalization
	{
		// Tool-level string
		public const string WRG_SKIP_JUNCTION = "WRG_SKIP_JUNCTION";

		private const string m_moduleName = "ForeignMigratorCore";

		private static NewTranslator m_translator;

		static CoreLocalization() 
		{
			string localeDir = MigratorConfig.LocaleDirectory;
			m_translator = new NewTranslator(localeDir, m_moduleName);
		}

		public static string GetString(string key) 
		{
			return m_translator.GetString(key);
		}

		/// <summary>
		/// The translator formats the message for this key with the given objects.
		/// </summary>
		public static string GetString(string key, params object[] objects) 
		{
			return m_translator.Format(key, objects);
		}
	}
}
