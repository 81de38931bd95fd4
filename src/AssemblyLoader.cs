/*
 * Loads libraries on demand and finds version-matched library files. The static constructor hooks
 * AssemblyResolve, so every library the runtime cannot find goes to AssemblyResolver. The resolver
 * reuses assemblies already loaded through LoadAssembly, which records each success in a shared
 * list. Otherwise it probes the configured folders in a fixed order.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class AssemblyLoader
	{
		/// <summary>
		/// Created on the first successful load and stays null until then.
		/// </summary>
		static private ArrayList m_assemblies;
		
		static AssemblyLoader() 
		{
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
		}
		
		/// <summary>
		/// Calling this empty method runs the static constructor, so the resolve handler is
		/// registered before it is needed.
		/// </summary>
		static public void Init() 
		{
		}

		/// <summary>
		/// Returns null when the file is missing or loading throws; the exception message is only
		/// logged at debug level.
		/// </summary>
		static public Assembly LoadAssembly(string fileName) 
		{
			if (File.Exists(fileName)) 
			{
				Assembly assembly = null;
				try 
				{
					assembly = Assembly.LoadFrom(fileName);

					if (m_assemblies == null) 
					{
						m_assemblies = new ArrayList();
					}
					m_assemblies.Add(assembly);

					return assembly;
				} 
				catch(Exception e) 
				{
					Logger.Logger.Debug("AssemblyLoader::LoadAssembly failed", e.Message);
				}
			}
			return null;
		}

		static public string[] GetAsseblyFiles(string directory, string filenamePattern) 
		{
			if(directory == null)
			{
				throw new ArgumentNullException("directory");
			}
			if(directory == string.Empty)
			{
				throw new ArgumentException("Argument 'directory' contains empty string");
			}
			if(filenamePattern == null)
			{
				throw new ArgumentNullException("filenamePattern");
			}
			if(filenamePattern == string.Empty)
			{
				throw new ArgumentException("Argument 'filenamePattern' contains empty string");
			}

			return FileUtils.GetFiles(directory, filenamePattern);
		}

		static public string[] GetAsseblyFilesByVersion(string directory, string filenamePattern, Version version) 
		{
			if(directory == null)
			{
				throw new ArgumentNullException("directory");
			}
			if(directory == string.Empty)
			{
				throw new ArgumentException("Argument 'directory' contains empty string");
			}
			if(filenamePattern == null)
			{
				throw new ArgumentNullException("filenamePattern");
			}
			if(filenamePattern == string.Empty)
			{
				throw new ArgumentException("Argument 'filenamePattern' contains empty string");
			}
			if(version == null)
			{
				throw new ArgumentNullException("version");
			}

			// Trying to find by revision
			// Major Minor Build
			for(int revision = version.Revision; revision >= 0; revision--) 
			{
				// System.Version gives -1 for an undefined revision, which skips this loop; an
				// undefined build skips the next loop the same way.
				string[] fileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, 
					String.Format("{0}{1}{2}{3}", version.Major, version.Minor, version.Build, revision)));
				if(fileList.Length > 0) 
				{
					return fileList;
				}
			}

			// Trying to find by build
			// Major Minor
			for(int build = version.Build; build >= 0; build--) 
			{
				string[] fileList = FileUtils.GetFiles(directory, String.Format(filenamePattern, 
					String.Format("{0}{1}{2}", version.Major, version.Minor, build)));
				if(fileList.Length > 0) 
				{
					return fileList;
				}
			}

			// The result of this last search is returned even when it is empty.
			return FileUtils.GetFiles(directory, String.Format(filenamePattern, 
				String.Format("{0}{1}", version.Major, version.Minor)));
		}

		static private Assembly AssemblyResolver(object sender, ResolveEventArgs args)
		{
			Assembly assembly = null;
			// The text before the first comma is the simple name of the requested library.
			string[] asmNameSplit = args.Name.Split(',');
			string asmFileName = asmNameSplit[0];
			int i;

			if(m_assemblies != null) 
			{
				for(i = 0; i < m_assemblies.Count; i++) 
				{
					assembly = m_assemblies[i] as Assembly;
					if(assembly != null) 
					{
						if(String.Compare(asmFileName, Path.GetFileNameWithoutExtension(assembly.Location), true) == 0) 
						{
							return assembly;
						}
					}
					// This reset stops a non-matching last entry from skipping the folder probing
					// below.
					assembly = null;
				}
			}

			if(String.Compare(Path.GetExtension(asmFileName), ".dll", true) != 0) 
			{
				asmFileName += ".dll";
			}
			string fullFileName;

			// LoadAssembly adds each success to m_assemblies, so later requests are answered from
			// the list above.
			if(assembly == null && MigratorConfig.WorkDirectory != null) 
			{
				fullFileName = Path.Combine(MigratorConfig.WorkDirectory, asmFileName);
				assembly = LoadAssembly(fullFileName);
			}
			if(assembly == null && MigratorConfig.PMMSafeInstallDir != null) 
			{
				fullFileName = Path.Combine(MigratorConfig.PMMInstallDir, asmFileName);
				assembly = LoadAssembly(fullFileName);
			}
			if (assembly == null && MigratorConfig.ZalnotorBinDir != null)
			{
				fullFileName = Path.Combine(MigratorConfig.ZalnotorBinDir, asmFileName);
				assembly = LoadAssembly(fullFileName);
			}
			if (assembly == null)
			{
				fullFileName = Path.Combine(Environment.SystemDirectory, asmFileName);
				assembly = LoadAssembly(fullFileName);
				if (null != assembly)
				{
					Logger.Logger.Info(String.Format("Assembly '{0}' loaded from '{1}'", asmFileName, Environment.SystemDirectory));
				}
			}
			if(assembly == null) 
			{
				Logger.Logger.Error(String.Format("Could not load assembly '{0}'", asmFileName));
			}
			return assembly;
		}

	}
}
