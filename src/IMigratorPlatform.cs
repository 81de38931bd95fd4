namespace ForeignMigratorCore
{
	/// <summary>A migrator platform plug-in, found by MigratorPlatformsManager in a *MigratorPlatform.dll.</summary>
	public interface IMigratorPlatform
	{
		/// <summary>Gets the platform identifier.</summary>
		string PlatformID { get; }
	}
}
