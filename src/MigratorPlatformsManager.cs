/*
 * Discovers platform implementations by loading each assembly whose file name ends in
 * MigratorPlatform.dll, from the platforms directory and its immediate subdirectories. The first
 * call to any public method triggers the scan. Results are kept in two dictionaries keyed by the
 * platform ID after TryConvertToXMLFormat: one holds the platform instance and the other the
 * folder it came from. Lookups pass the requested ID through the same conversion before indexing,
 * so keys and requests match in form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public static class MigratorPlatformsManager
	{
        private const string MigratorPlatformPostfix = "MigratorPlatform";
	    /// <summary>
	    /// Null until the first scan, and set back to null when a scan hits a type load error.
	    /// </summary>
	    private static Dictionary<string, IMigratorPlatform> m_platformMap;
        private static Dictionary<string, string> m_platformsLocation;

        /// <summary>
        /// Возвращает коллекцию платформ, найденных в каталоге платформ
        /// </summary>
        /// <returns>коллекция, содержащая объекты всех найденных платформ</returns>
        public static List<IMigratorPlatform> GetMigratorPlatforms()
        {
            if (m_platformMap == null)
            {
                InitMigratorPlatforms();
            }

            // Returns a new list, so callers may change it without touching the cached map.
            return new List<IMigratorPlatform>(m_platformMap.Values);
        }

        public static IMigratorPlatform GetPlatformByID(string platformID)
        {
            if (String.IsNullOrEmpty(platformID))
            {
                throw new ArgumentException("platformID");
            }

            platformID = PlatformIDFormatConverter.TryConvertToXMLFormat(platformID, false);
            if (m_platformMap == null)
            {
                InitMigratorPlatforms();
            }

            // An unknown ID throws KeyNotFoundException from the dictionary indexer, whereas
            // GetPlatformDirectoryByID returns null.
            return m_platformMap[platformID];
        }

        public static string GetPlatformDirectoryByID(string platformID)
        {
            if (String.IsNullOrEmpty(platformID))
            {
                throw new ArgumentException("platformID");
            }

            if (m_platformMap == null)
            {
                InitMigratorPlatforms();
            }

            platformID = PlatformIDFormatConverter.TryConvertToXMLFormat(platformID, false);
            if (m_platformsLocation.ContainsKey(platformID))
            {
                return m_platformsLocation[platformID];
            }

            return null;
        }

	    private static void InitMigratorPlatforms()
		{
			string platformsDir = MigratorConfig.PlatformsDirectory;
			if (platformsDir == null)
			{
				// Thrown before any map is created, so the next call checks the configuration
				// again.
				throw new InvalidOperationException("Migrator configuration does not initialized");
			}

            if (m_platformMap == null)
            {
                m_platformMap = new Dictionary<string, IMigratorPlatform>();
                m_platformsLocation = new Dictionary<string, string>();
            }
            else
            {
                m_platformMap.Clear();
                m_platformsLocation.Clear();
            }

		    // A missing platforms folder leaves both maps empty but non-null, so later lookups
		    // find nothing and do not rescan.
		    if (!Directory.Exists(platformsDir))
		    {
                return;
		    }

            string filter = String.Format( "*{0}.dll", MigratorPlatformPostfix );
            var directories = new List<string>(Directory.GetDirectories(platformsDir));
            // The root folder is scanned after its subdirectories, so for a duplicate ID the
            // platform from a subdirectory is the one kept.
            directories.Add(platformsDir);
            foreach (string dir in directories)
		    {
                foreach (string file in Directory.GetFiles(dir, filter))
                {
                    Logger.Logger.Debug("Load platform from " + file);
                    Assembly asm = null;
                    try
                    {
                        // Loads by assembly name; a file that is not a managed assembly raises
                        // BadImageFormatException and is skipped.
                        asm = AppDomain.CurrentDomain.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (BadImageFormatException ex)
                    {
                        Logger.Logger.Debug("Skip assembly file (" + file + "): " + ex.Message);
                        continue;
                    }
                    try
                    {
                        foreach (Type type in asm.GetTypes())
                        {
                            // The interface is matched by its simple name, and types with open
                            // generic parameters are skipped because they cannot be instantiated.
                            if ((type.GetInterface(typeof(IMigratorPlatform).Name) == null) || (type.ContainsGenericParameters))
                            {
                                continue;
                            }
                            IMigratorPlatform platform = null;
                            try
                            {
                                platform = (IMigratorPlatform) Activator.CreateInstance(type);
                            }
                            catch (MissingMethodException)
                            {
                                    // Types without a usable parameterless constructor are
                                    // skipped.
                                    continue;
                            }
                            string key = PlatformIDFormatConverter.TryConvertToXMLFormat(platform.PlatformID, false);
                            // The first platform seen for a key is kept, and later ones with the
                            // same key are dropped without logging.
                            if (!m_platformMap.ContainsKey(key))
                            {
                                Logger.Logger.Debug( string.Format( "Found platform Id:({0}) Type:({1}) Directory:({2})", key, platform, dir ) );

                                m_platformMap[key] = platform;
                                m_platformsLocation[key] = dir;
                            }
                        }
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        Logger.Logger.Debug(ex.ToString());
                        foreach (var e in ex.LoaderExceptions)
                        {
                            Logger.Logger.Debug(e.ToString());
                        }
                        // Every loader exception is logged before the cache is dropped and the
                        // exception is rethrown, so a later call retries the whole scan.
                        m_platformMap = null;
                        throw;
                    }
                }
            }
		}
    }
}
