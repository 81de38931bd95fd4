/*
 * Does for single files what RemoteHostDirectory does for directories: non-local paths are
 * rewritten to share paths the same way, then passed to File.Copy, File.Exists or File.Delete.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ForeignMigratorCore
{
	/// <summary>
	/// File operations on a local or remote host.
	/// </summary>
	public class RemoteHostFile : RemoteHostFileSystemBase
	{
		
		public RemoteHostFile(string hostName, string user, string password): base(hostName, user, password)
		{
		}
		
		
		public override void Copy(string src, bool localSrc, string dest, bool localDest, bool overwrite)
		{
			try {
				if (!workInLocalMachine) {
					src = localSrc ? src : BuildRemotePath(src);
					dest = localDest ? dest : BuildRemotePath(dest);
				}
				File.Copy(src, dest, overwrite);
			} catch (Exception ex) {
				Msc.HandleException(ex);
			}
		}
		
		public override void Copy(string src, string dest, bool overwrite)
		{
			// Copies a file from the host to a local destination.
			Copy(src, false, dest, true, overwrite);
		}
		
		public override bool Exists(string path, bool local)
		{
			if (!workInLocalMachine) {
				path = local ? path : BuildRemotePath(path);
			}
			// File.Exists returns false instead of throwing when the path cannot be reached, so
			// false can also mean the share was unreachable.
			return File.Exists(path);
		}
		
		public override bool Exists(string path)
		{
			return Exists(path, false);
		}
		
		public override void Delete(string path, bool local)
		{
			try {
				if (!workInLocalMachine) {
					path = local ? path : BuildRemotePath(path);
				}
				// Errors here go to Msc.HandleException.
				File.Delete(path);
			} catch (Exception ex) {
				Msc.HandleException(ex);
			}
		}
		
		public override void Delete(string path)
		{
			Delete(path, false);
		}
		
		
	}
}
