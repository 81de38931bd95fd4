/*
 * Copies, checks, deletes and lists directories. It works on paths directly, or through
 * administrative share paths from BuildRemotePath when the base class has found the host to be
 * remote. Each method takes a flag that says whether a path is already local, and the shorter
 * overloads set those flags.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Directory operations on a local or remote host.
	/// </summary>
	public class RemoteHostDirectory : RemoteHostFileSystemBase
	{
		public RemoteHostDirectory(string hostName, string user, string password): base(hostName, user, password)
		{
		}
		
		
		
		public override void Copy(string src, bool localSrc, string dest, bool localDest, bool overwrite)
		{
			try {
				if (!workInLocalMachine) {
					// Only paths not marked as local are rewritten; on the local machine all paths
					// are used unchanged.
					src = localSrc ? src : BuildRemotePath(src);
					dest = localDest ? dest : BuildRemotePath(dest);
				}
				FileUtils.CopyDirectory(src, dest, overwrite);
			} catch (Exception ex) {
				// Copy and Delete pass failures to Msc.HandleException instead of throwing them
				// directly.
				Msc.HandleException(ex);
			}
		}
		
		public override void Copy(string src, string dest, bool overwrite)
		{
			// The short form copies from the host to this machine.
			Copy(src, false, dest, true, overwrite);
		}
		
		public override bool Exists(string path, bool local)
		{
			if (!workInLocalMachine) {
				path = local ? path : BuildRemotePath(path);
			}
			return Directory.Exists(path);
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
				// The delete is recursive: the directory is removed together with all its
				// contents.
				Directory.Delete(path, true);
			} catch (Exception ex) {
				Msc.HandleException(ex);
			}
		}
		
		public override void Delete(string path)
		{
			Delete(path, false);
		}
		
		
		public string[] GetFiles(string path, bool local)
		{
			if (!workInLocalMachine) {
				path = local ? path : BuildRemotePath(path);
			}
			// The returned paths carry the same prefix as the path passed in, so for a remote host
			// they are share paths. Unlike Copy and Delete, this method does not catch errors.
			return Directory.GetFiles(path);
		}
		
		public string[] GetFiles(string path)
		{
			return GetFiles(path, false);
		}
		
		public string[] GetDirectories(string path, bool local)
		{
			if (!workInLocalMachine) {
				path = local ? path : BuildRemotePath(path);
			}
			return Directory.GetDirectories(path);
		}
		
		public string[] GetDirectories(string path)
		{
			return GetDirectories(path, false);
		}
		
		
		
		
	}
}
