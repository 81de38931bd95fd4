/*
 * Holds process-wide migration settings as static properties: a work directory, per-purpose
 * folders and values read from the local machine registry. Each folder property returns an
 * explicitly set value if there is one, otherwise the work directory joined with its fixed
 * subfolder name, otherwise null, so WorkDirectory is normally set first. The registry-backed
 * properties look values up on first use and cache what they find. PMMInstallDir, ZalnotorBinDir
 * and DefaultZalnotorVersion build on those cached values. DumpTempDir picks a dump folder from
 * AppDomain data, application settings or a default on the temp drive, and creates it.
 */
using System;
using System.Configuration;
using System.IO;
using Microsoft.Win32;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class MigratorConfig
	{
		/// <summary>
		/// These subfolder names are joined onto WorkDirectory by the folder properties when no
		/// explicit folder has been set.
		/// </summary>
		public const string MigratorPlatformsDirectory = "Platforms";
		public const string MigratorTransformersDirectory = "Transformers";
        public const string MigratorLogsDirectory = "logs";
        public const string MigratorConvertersDirectory = "Converters";
        public const string MigratorConfigsDirectory = "Store";
        public const string MigratorLocaleDirectory = "locale";
        public const string MigratorServiceDirectory = "Service";
        public const string MigratorToolsDirectory = "Tools";

		public const string MigratorDumpName = "Main";

		private static string m_pmmInstallDir;
		private static string m_zalnotorInstallDir;

		/// <summary>
		/// Base for every derived folder; changing it later also changes each folder property whose
		/// own field is still null.
		/// </summary>
		private static string m_workDirectory = null;
		public static string WorkDirectory
		{
			get
			{
				return m_workDirectory;
			}
			set
			{
			    m_workDirectory = value;
			}
		}

        private static string m_platformsDirectory = null;
		/// <summary>
		/// Example: with WorkDirectory "D:\mig" and no explicit value this returns
		/// "D:\mig\Platforms". Setting the property back to null restores that derived path.
		/// </summary>
		public static string PlatformsDirectory
		{
			get
			{
                if (m_platformsDirectory != null)
				{
					return m_platformsDirectory;
				}
				else if (m_workDirectory != null)
				{
					return Path.Combine(m_workDirectory, MigratorConfig.MigratorPlatformsDirectory);
				}
				else
				{
					return null;
				}
			}
			set
			{
                m_platformsDirectory = value;
			}
		}

        private static string m_convertersDirectory = null;
        public static string ConvertersDirectory
        {
            get
            {
                if (m_convertersDirectory != null)
                {
                    return m_convertersDirectory;
                }
                else if (m_workDirectory != null)
                {
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorConvertersDirectory);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_convertersDirectory = value;
            }
        }
		
		private static string m_transformersDirectory = null;
		public static string TransformersDirectory
		{
			get
			{
				if (m_transformersDirectory != null)
				{
					return m_transformersDirectory;
				}
				else if (m_workDirectory != null)
				{
					return Path.Combine(m_workDirectory, MigratorConfig.MigratorTransformersDirectory);
				}
				else
				{
					return null;
				}
			}
			set
			{
				m_transformersDirectory = value;
			}
		}

		private static string m_logsDirectory = null;
		public static string LogsDirectory
		{
			get
			{
				if (m_logsDirectory != null)
				{
					return m_logsDirectory;
				}
				else if (m_workDirectory != null)
				{
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorLogsDirectory);
				}
				else
				{
					return null;
				}
			}
			set
			{
				m_logsDirectory = value;
			}
		}

        private static string m_configsDirectory = null;
        public static string ConfigsDirectory
        {
            get
            {
                if (m_configsDirectory != null)
                {
                    return m_configsDirectory;
                }
                else if (m_workDirectory != null)
                {
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorConfigsDirectory);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_configsDirectory = value;
            }
        }

        private static string m_localeDirectory = null;
        public static string LocaleDirectory
        {
            get
            {
                if (m_localeDirectory != null)
                {
                    return m_localeDirectory;
                }
                else if (m_workDirectory != null)
                {
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorLocaleDirectory);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_localeDirectory = value;
            }
        }

        /// <summary>
        /// Returns only what was set, null by default; it does not fall back to MigratorDumpName.
        /// </summary>
        private static string m_dumpName = null;
        public static string DumpName
        {
            get
            {
                return m_dumpName;
            }
            set
            {
                m_dumpName = value;
            }
        }

        private static string m_serviceDirectory = null;
        public static string ServiceDirectory
        {
            get
            {
                if (m_serviceDirectory != null)
                {
                    return m_serviceDirectory;
                }
                else if (m_workDirectory != null)
                {
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorServiceDirectory);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_serviceDirectory = value;
            }
        }

        private static string m_toolsDirectory = null;
        public static string ToolsDirectory
        {
            get
            {
                if (m_toolsDirectory != null)
                {
                    return m_toolsDirectory;
                }
                else if (m_workDirectory != null)
                {
                    return Path.Combine(m_workDirectory, MigratorConfig.MigratorToolsDirectory);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_toolsDirectory = value;
            }
        }

        /// <summary>
        /// Cache for ZalnotorVersion; it stays null when the registry value is absent or
        /// unreadable, so the lookup is repeated on later reads.
        /// </summary>
        private static Version m_zalnotorVersion = null;

        public static Version ZalnotorVersion
        {
            get
            {
                if (m_zalnotorVersion == null)
                {
                    // The key is opened read-only, and a missing key returns null without caching
                    // anything.
                    using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZALNOTOR\\PSA Config\\Config", false))
                    {
                        if (parentKey == null)
                        {
                            return null;
                        }

                        try
                        {
                            String versionString = (String)parentKey.GetValue("PRODUCT_VERSION");
                            if (versionString != null)
                            {
                                m_zalnotorVersion = new Version(versionString);
                                // A stored "8.1.0" or "8.1.0.x" is reported as 8.0, while "8.1"
                                // alone has Build -1 and is kept as 8.1.
                                if ((m_zalnotorVersion.Major == 8) && (m_zalnotorVersion.Minor == 1) && (m_zalnotorVersion.Build == 0))
                                {
                                    m_zalnotorVersion = new Version(8, 0);
                                }
                            }
                            else
                            {
                                return null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed version string or a non-string value ends here. The
                            // error is logged, the cache stays null and the next read tries the
                            // registry again.
                            Logger.Logger.Error("MigratorConfig.ZalnotorVersion", ex);
                        }
                    }
                }

                return m_zalnotorVersion;
            }
        }

        public static Version DefaultZalnotorVersion
        {
            get
            {
                // Falls back to 7.5 when no version can be read; the fallback is not stored in the
                // cache.
                Version result = ZalnotorVersion;
                if (result == null)
                {
                    result = new Version(7, 5);
                }

                return result;
            }
        }

		public static string PMMSafeInstallDir
		{
			get
			{
				// String.Empty marks a lookup that found no usable folder, so that lookup is not
				// repeated. Null means the value is not resolved yet, or that neither source gave
				// a path.
				if (m_pmmInstallDir == null)
				{
					using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZALNOTOR\\Installer\\MigrationManager", false))
					{
						if (parentKey != null)
						{
							m_pmmInstallDir = parentKey.GetValue("INSTALLDIR") as String;
							// An install folder that no longer exists on disk is discarded, and
							// ZalnotorInstallDir is tried instead.
							if (m_pmmInstallDir != null && !Directory.Exists(m_pmmInstallDir))
								m_pmmInstallDir = null;
						}
					}
					if (m_pmmInstallDir == null)
					{
						m_pmmInstallDir = ZalnotorInstallDir;
					}

					if (m_pmmInstallDir != null)
					{
					    // Example: an INSTALLDIR of "C:\X" becomes "C:\X\PMM\Migration"; if that
					    // folder is missing, the empty-string marker is stored instead.
					    m_pmmInstallDir = Path.Combine(m_pmmInstallDir, Path.Combine("PMM", "Migration"));
						if (!Directory.Exists(m_pmmInstallDir))
							m_pmmInstallDir = String.Empty;
					}
				}

				// Converts the empty-string marker back to null for callers.
				return (m_pmmInstallDir == String.Empty) ? null : m_pmmInstallDir;
			}
		}

		public static string PMMInstallDir
		{
			get
			{
				string ret = PMMSafeInstallDir;
				if (ret == null)
				{
					// Callers that cannot proceed without the folder use this property, which
					// throws instead of returning null.
					throw new MigratorException("Can not determine PMM install dir. Please reinstall Zalnotor Migration Manager!");
				}
				return ret;
			}
		}

		public static string ZalnotorInstallDir
		{
			get
			{
				if (m_zalnotorInstallDir == null)
				{
					using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZALNOTOR\\PSA Config\\Config", false))
					{
						if (parentKey != null)
						{
							// The "as string" cast turns a missing or non-string value into null,
							// which is not cached, so the registry is read again next time.
							m_zalnotorInstallDir = parentKey.GetValue("PRODUCT_ROOT_D") as string;
						}
					}
				}
				return m_zalnotorInstallDir;
			}
		}

		public static string ZalnotorBinDir
		{
			get
			{
				string ret = ZalnotorInstallDir;
				if (ret != null)
				{
					// Example: a root of "C:\R" gives "C:\R\admin\bin", and a null root stays
					// null.
					ret = Path.Combine(Path.Combine(ret, "admin"), "bin");
				}
				return ret;
			}
		}

		private static string m_dumpTempDir = null;
		public static string DumpTempDir
		{
			get
			{
				if (m_dumpTempDir == null)
				{
					// The default is the root of the temp path plus PMMtemp and the backup
					// subfolder; a temp path on drive C gives "C:\PMMtemp\migrator backup/".
					String pmmTempSystemFolder = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), Msc.PMMTempFolder);
					String dumpDir = Path.Combine(pmmTempSystemFolder, Msc.backupSubFolder);

					// first look at AppDomain
					String configDir = AppDomain.CurrentDomain.GetData("DumpDirectory") as String;
					// AppDomain data takes precedence over the application settings entry of the
					// same name.
					if (configDir == null)
					{
						configDir = ConfigurationManager.AppSettings["DumpDirectory"];
					}
					if (configDir != null && configDir != String.Empty)
					{
						try
						{
							// Only rooted paths replace the default, so a relative value such as
							// "dumps" is ignored. A value that makes IsPathRooted throw is logged
							// and ignored too.
							if (Path.IsPathRooted(configDir))
							{
								dumpDir = configDir;
							}
						}
						catch (Exception e)
						{
							Logger.Logger.IgnoreError(e);
						}
					}

					// try to create specified folder, if it doesn't exist
					try
					{
						if (!Directory.Exists(dumpDir))
						{
							// A failure to create the folder is logged and ignored; the path is
							// still cached and returned.
							Directory.CreateDirectory(dumpDir);
						}
					}
					catch (Exception e)
					{
						Logger.Logger.IgnoreError(e);
					}

					m_dumpTempDir = dumpDir;
				}

				return m_dumpTempDir;
			}
		}
	}
}
