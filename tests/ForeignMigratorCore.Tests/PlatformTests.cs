/*
 * Checks platform discovery: small plugin assemblies are compiled into the platforms folder under
 * a work directory and into a subfolder, and MigratorPlatformsManager runs in a new domain so its
 * static state starts fresh. IDs are compared after PlatformIDFormatConverter turns them into
 * lowercase hyphenated form.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class PlatformTests
	{
		static string Platform(string className, string id)
		{
			// Source for a public class implementing IMigratorPlatform whose PlatformID returns
			// id.
			return "public class " + className + " : ForeignMigratorCore.IMigratorPlatform { public string PlatformID { get { return \"" + id + "\"; } } }\n";
		}

		[Fact]
		public void PlatformsAreFoundInFolderAndSubfolders()
		{
			string work = Temp.NewDirectory();
			string platforms = Path.Combine(work, MigratorConfig.MigratorPlatformsDirectory);
			string sub = Path.Combine(platforms, "sub");
			Directory.CreateDirectory(sub);
			// Both IDs in this assembly convert to "sample-platform", yet only "Sample Platform"
			// is listed. The abstract class is not taken as a platform.
			Plugins.Compile(Path.Combine(platforms, "SampleMigratorPlatform.dll"),
				Platform("SamplePlatform", "Sample Platform") + Platform("SamplePlatformAgain", "sample_platform")
				+ "public abstract class NotAPlatform { }");
			Plugins.Compile(Path.Combine(sub, "OtherMigratorPlatform.dll"), Platform("OtherPlatform", "Other-Platform"));
			// Ignored.dll is not picked up, and the junk file does not stop the scan.
			Plugins.Compile(Path.Combine(platforms, "Ignored.dll"), Platform("IgnoredPlatform", "Ignored"));
			File.WriteAllText(Path.Combine(platforms, "JunkMigratorPlatform.dll"), "not an assembly");

			object[] result = Isolated.Run(() =>
			{
				MigratorConfig.WorkDirectory = Isolated.Data("work");
				Isolated.Return(
					string.Join(",", MigratorPlatformsManager.GetMigratorPlatforms().Select(p => p.PlatformID).OrderBy(id => id)),
					MigratorPlatformsManager.GetPlatformByID("sample-platform").PlatformID,
					MigratorPlatformsManager.GetPlatformByID("OTHER PLATFORM").PlatformID,
					MigratorPlatformsManager.GetPlatformDirectoryByID("Sample_Platform"),
					MigratorPlatformsManager.GetPlatformDirectoryByID("other platform"),
					MigratorPlatformsManager.GetPlatformDirectoryByID("Ignored"));
			}, "work", work);
			// A platform's directory is the folder of its assembly; for an ID that was not found
			// it is null.
			Assert.Equal(new object[] { "Other-Platform,Sample Platform", "Sample Platform", "Other-Platform", platforms, sub, null }, result);
		}

		[Fact]
		public void PlatformsNeedConfigurationAndFolder()
		{
			object[] result = Isolated.Run(() =>
			{
				// Without a configured folder, the scan throws InvalidOperationException. With a
				// folder that does not exist, it finds no platforms and no directory.
				Exception error = Record.Exception(() => MigratorPlatformsManager.GetMigratorPlatforms());
				MigratorConfig.PlatformsDirectory = "/no/such/platforms";
				Isolated.Return(error.GetType().Name, MigratorPlatformsManager.GetMigratorPlatforms().Count,
					MigratorPlatformsManager.GetPlatformDirectoryByID("any"));
			});
			Assert.Equal(new object[] { "InvalidOperationException", 0, null }, result);
			Assert.Throws<ArgumentException>(() => MigratorPlatformsManager.GetPlatformByID(""));
		}

		[Fact]
		public void PlatformIdsMeetInXmlForm()
		{
			// Case, underscores, hyphens and repeated or surrounding spaces all give the same
			// form.
			foreach (string id in new[] { "Sample Platform", "sample_platform", "sample-platform", " SAMPLE  Platform " })
				Assert.Equal("sample-platform", PlatformIDFormatConverter.TryConvertToXMLFormat(id, true));
			Assert.Equal("linux", PlatformIDFormatConverter.TryConvertToXMLFormat("Linux", true));

			foreach (string id in new[] { "1st Platform", "a/b", "___" })
			{
				Assert.Equal(id, PlatformIDFormatConverter.TryConvertToXMLFormat(id, false));
				// These IDs have no valid form: with false they come back unchanged, with true
				// they throw.
				Assert.Throws<ArgumentException>(() => PlatformIDFormatConverter.TryConvertToXMLFormat(id, true));
			}
		}
	}
}
