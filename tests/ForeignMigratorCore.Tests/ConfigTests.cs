/*
 * Tests MigratorConfig folders, registry-based install paths and versions, CoreLocalization
 * lookups and AssemblyLoader. Most checks run inside Isolated.Run, where the lambda reports values
 * through Isolated.Return and Run hands them back as an array. Optional name/value pairs given to
 * Run are read inside with Isolated.Data. The registry test writes keys under
 * HKLM\SOFTWARE\ZALNOTOR and deletes that tree both before and after.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class ConfigTests
	{
		const string ConfigKey = "SOFTWARE\\ZALNOTOR\\PSA Config\\Config";

		[Fact]
		public void FoldersDeriveFromWorkDirectoryOrAreSetDirectly()
		{
			object[] result = Isolated.Run(() =>
			{
				string before = MigratorConfig.LogsDirectory;
				MigratorConfig.WorkDirectory = "/work/dir";
				MigratorConfig.LogsDirectory = "/var/log/migrator";
				string tools = MigratorConfig.ToolsDirectory;
				MigratorConfig.ToolsDirectory = "/opt/tools";
				Isolated.Return(before, MigratorConfig.PlatformsDirectory, MigratorConfig.TransformersDirectory, MigratorConfig.LogsDirectory,
					MigratorConfig.ConvertersDirectory, MigratorConfig.ConfigsDirectory, MigratorConfig.LocaleDirectory,
					MigratorConfig.ServiceDirectory, tools, MigratorConfig.ToolsDirectory);
			});
			// Expected: LogsDirectory is null before anything is set. With WorkDirectory
			// "/work/dir", each folder is that path plus a fixed name, where ConfigsDirectory maps
			// to Store and LocaleDirectory to lowercase locale. LogsDirectory and ToolsDirectory
			// return a value set directly over the derived one.
			Assert.Equal(new object[] { null, "/work/dir/Platforms", "/work/dir/Transformers", "/var/log/migrator", "/work/dir/Converters",
				"/work/dir/Store", "/work/dir/locale", "/work/dir/Service", "/work/dir/Tools", "/opt/tools" }, result);
		}

		[Fact]
		public void InstallFoldersAndVersionComeFromRegistry()
		{
			// Starts from a registry with nothing installed. The false argument means a missing
			// key raises no error.
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ZALNOTOR", false);
			object[] result = Isolated.Run(() =>
			{
				Isolated.Return(MigratorConfig.PMMSafeInstallDir, MigratorConfig.ZalnotorVersion, MigratorConfig.DefaultZalnotorVersion,
					Assert.Throws<MigratorException>(() => MigratorConfig.PMMInstallDir).Message);
			});
			// With no keys, PMMSafeInstallDir and ZalnotorVersion are null, the default version is
			// 7.5, and only PMMInstallDir throws.
			Assert.Equal(new object[] { null, null, new Version(7, 5), "Can not determine PMM install dir. Please reinstall Zalnotor Migration Manager!" }, result);

			string root = Temp.NewDirectory();
			Directory.CreateDirectory(Path.Combine(root, "PMM", "Migration"));
			try
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigKey))
				{
					key.SetValue("PRODUCT_ROOT_D", root);
					key.SetValue("PRODUCT_VERSION", "8.1.0");
				}
				result = Isolated.Run(() =>
				{
					Isolated.Return(MigratorConfig.PMMInstallDir, MigratorConfig.ZalnotorBinDir, MigratorConfig.ZalnotorVersion);
				});
				// PRODUCT_VERSION "8.1.0" is expected to read back as Version 8.0, not 8.1. The
				// install folder is PRODUCT_ROOT_D/PMM/Migration and the bin folder is
				// PRODUCT_ROOT_D/admin/bin.
				Assert.Equal(new object[] { Path.Combine(root, "PMM", "Migration"), Path.Combine(root, "admin", "bin"), new Version(8, 0) }, result);

				// the migration manager's own INSTALLDIR comes first
				string installDir = Temp.NewDirectory();
				Directory.CreateDirectory(Path.Combine(installDir, "PMM", "Migration"));
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ZALNOTOR\\Installer\\MigrationManager"))
					key.SetValue("INSTALLDIR", installDir);
				// PRODUCT_ROOT_D is still set at this point, so the result shows which of the two
				// keys wins.
				result = Isolated.Run(() => Isolated.Return(MigratorConfig.PMMInstallDir));
				Assert.Equal(Path.Combine(installDir, "PMM", "Migration"), result[0]);
			}
			finally
			{
				// Runs even when an assertion fails, so later tests start without these keys.
				Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ZALNOTOR", false);
			}
		}

		[Fact]
		public void DumpTempDirComesFromAppDomainData()
		{
			string dumpDir = Path.Combine(Temp.NewDirectory(), "dump");
			// The folder does not exist beforehand, so the Directory.Exists assertion expects
			// reading DumpTempDir to create it.
			object[] result = Isolated.Run(() => Isolated.Return(MigratorConfig.DumpTempDir), "DumpDirectory", dumpDir);
			Assert.Equal(dumpDir, result[0]);
			Assert.True(Directory.Exists(dumpDir));
		}

		[Fact]
		public void LocalizationReadsMessageFileAndFallsBackToEnUs()
		{
			string locale = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locale");
			object[] result = Isolated.Run(() =>
			{
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
				MigratorConfig.LocaleDirectory = Isolated.Data("locale");
				Isolated.Return(CoreLocalization.GetString(CoreLocalization.WRG_SKIP_JUNCTION),
					CoreLocalization.GetString(CoreLocalization.WRG_SKIP_JUNCTION, "/srv/junction"),
					CoreLocalization.GetString("NO_SUCH_KEY"),
					CoreLocalization.GetString("NO_SUCH_KEY", 1, null));
			}, "locale", locale);
			// A known key without arguments keeps its {0}. An unknown key comes back as itself.
			// With arguments, each one is appended as "{index} = value", and null is shown as
			// <NullReference>.
			Assert.Equal(new object[] { "The junction point '{0}' was skipped.", "The junction point '/srv/junction' was skipped.",
				"NO_SUCH_KEY", "NO_SUCH_KEY ({0} = 1, {1} = <NullReference>)" }, result);
		}

		[Fact]
		public void AssemblyFilesAreFoundByVersion()
		{
			string dir = Temp.NewDirectory();
			foreach (string name in new[] { "Lib1232.dll", "Lib121.dll", "Lib12.dll", "Other.dll" })
				File.WriteAllText(Path.Combine(dir, name), "");

			Assert.Equal(new[] { Path.Combine(dir, "Lib1232.dll") }, AssemblyLoader.GetAsseblyFilesByVersion(dir, "Lib{0}.dll", new Version(1, 2, 3, 4)));
			Assert.Equal(new[] { Path.Combine(dir, "Lib121.dll") }, AssemblyLoader.GetAsseblyFilesByVersion(dir, "Lib{0}.dll", new Version(1, 2, 3, 0)));
			Assert.Equal(new[] { Path.Combine(dir, "Lib12.dll") }, AssemblyLoader.GetAsseblyFilesByVersion(dir, "Lib{0}.dll", new Version(1, 2)));
			Assert.Empty(AssemblyLoader.GetAsseblyFilesByVersion(dir, "Lib{0}.dll", new Version(3, 0, 0, 0)));
			Assert.Equal(4, AssemblyLoader.GetAsseblyFiles(dir, "*.dll").Length);
			Assert.Throws<ArgumentNullException>(() => AssemblyLoader.GetAsseblyFiles(null, "*.dll"));
			// An empty pattern gives ArgumentException, while a null directory or version gives
			// ArgumentNullException.
			Assert.Throws<ArgumentException>(() => AssemblyLoader.GetAsseblyFilesByVersion(dir, "", new Version(1, 0)));
			Assert.Throws<ArgumentNullException>(() => AssemblyLoader.GetAsseblyFilesByVersion(dir, "Lib{0}.dll", null));
		}

		[Fact]
		public void AssembliesLoadFromFilesAndResolveFromWorkDirectory()
		{
			string dir = Temp.NewDirectory();
			string path = Plugins.Compile(Path.Combine(dir, "ResolveMe.dll"), "public class Resolved { }");
			File.WriteAllText(Path.Combine(dir, "NotAnAssembly.dll"), "text");

			object[] result = Isolated.Run(() =>
			{
				string work = Isolated.Data("work");
				Assembly loaded = AssemblyLoader.LoadAssembly(Path.Combine(work, "ResolveMe.dll"));
				// LoadAssembly is expected to return null, not throw, for both a missing file and
				// a file that is not an assembly.
				Isolated.Return(loaded.GetType("Resolved") != null, AssemblyLoader.LoadAssembly(Path.Combine(work, "Missing.dll")) == null,
					AssemblyLoader.LoadAssembly(Path.Combine(work, "NotAnAssembly.dll")) == null);
			}, "work", dir);
			Assert.Equal(new object[] { true, true, true }, result);

			// by name, through the resolve handler; a name that ends in ".DLL" gets no ".dll" added
			string upper = Plugins.Compile(Path.Combine(dir, "Upper.DLL"), "public class Upper { }");
			foreach (string name in new[] { "ResolveMe", "Upper.DLL" })
			{
				result = Isolated.Run(() =>
				{
					// Init comes before Assembly.Load by bare name. Since the expected Location
					// lies in dir, the file must be found through WorkDirectory rather than normal
					// probing.
					AssemblyLoader.Init();
					MigratorConfig.WorkDirectory = Isolated.Data("work");
					Isolated.Return(Assembly.Load(Isolated.Data("name")).Location);
				}, "work", dir, "name", name);
				Assert.Equal(name == "Upper.DLL" ? upper : path, result[0]);
			}
		}
	}
}
