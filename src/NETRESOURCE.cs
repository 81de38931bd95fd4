/*
 * Managed mirror of the Win32 NETRESOURCE structure; sequential layout and automatic character set
 * let interop marshal it to native calls.
 */
namespace ForeignMigratorCore
{
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
	internal struct NETRESOURCE
	{
		public uint dwScope;
		public uint dwType;
		public uint dwDisplayType;
		public uint dwUsage;
		public string lpLocalName;
		public string lpRemoteName;
		public string lpComment;
		public string lpProvider;
	}
}
