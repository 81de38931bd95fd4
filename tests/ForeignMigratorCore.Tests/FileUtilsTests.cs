/*
 * Tests FileUtils against a Unix file system. Each test instance gets its own temporary root, Make
 * builds files and folders under it, and Names reduces paths to ordinally sorted file names.
 * Several asserts expect Win32Exception carrying Windows error codes: 80 for file exists, 2 for
 * file not found and 145 for directory not empty. Symbolic links made with ln -s play the part of
 * reparse points, and /dev/shm serves as a second file system for moves.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ForeignMigratorCore.Tests
{
	public class FileUtilsTests
	{
		/// <summary>
		/// xUnit creates a new class instance for each test, so each test works in a fresh folder.
		/// </summary>
		readonly string m_root = Temp.NewDirectory();

		/// <summary>
		/// Null content means a folder. Otherwise a file is written, with its parent folders
		/// created first.
		/// </summary>
		string Make(string relative, string content = null)
		{
			string path = Path.Combine(m_root, relative);
			if (content == null)
				Directory.CreateDirectory(path);
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, content);
			}
			return path;
		}

		static string[] Names(string[] paths)
		{
			// With ordinal order ".hidden" sorts before "a.txt", because '.' comes before every
			// letter.
			return paths.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
		}

		[Fact]
		public void ExistenceOfFilesAndFolders()
		{
			string file = Make("dir/a.txt", "a");
			Assert.True(FileUtils.IsFileExists(file));
			Assert.False(FileUtils.IsFileExists(Path.GetDirectoryName(file)));
			Assert.False(FileUtils.IsFileExists(Path.Combine(m_root, "dir/missing.txt")));
			Assert.False(FileUtils.IsFileExists(Path.Combine(m_root, "missing/missing.txt")));
			Assert.True(FileUtils.IsDirectoryExists(Path.Combine(m_root, "dir")));
			// A trailing slash still counts as the same existing folder.
			Assert.True(FileUtils.IsDirectoryExists(Path.Combine(m_root, "dir") + "/"));
			Assert.False(FileUtils.IsDirectoryExists(Path.Combine(m_root, "missing")));
			Assert.False(FileUtils.IsDirectoryExists(file));
			Assert.Throws<ArgumentNullException>(() => FileUtils.IsFileExists(null));
			// Null gives ArgumentNullException, while an empty string gives ArgumentException.
			Assert.Throws<ArgumentException>(() => FileUtils.IsFileExists(""));
		}

		[Fact]
		public void CopyMoveAndDeleteFiles()
		{
			string source = Make("a.txt", "first");
			string target = Make("b.txt", "second");
			// Without the overwrite flag, an existing target fails with code 80.
			Assert.Equal(80, Assert.Throws<Win32Exception>(() => FileUtils.CopyFile(source, target)).NativeErrorCode);
			FileUtils.CopyFile(source, target, true);
			Assert.Equal("first", File.ReadAllText(target));
			Assert.Throws<FileNotFoundException>(() => FileUtils.CopyFile(Path.Combine(m_root, "none.txt"), target));
			Assert.Throws<ArgumentException>(() => FileUtils.CopyFile(source, ""));

			string moved = Path.Combine(Make("sub"), "moved.txt");
			FileUtils.MoveFile(source, moved);
			Assert.False(File.Exists(source));
			Assert.Equal("first", File.ReadAllText(moved));
			File.WriteAllText(source, "again");
			FileUtils.MoveFile(source, moved, true);
			Assert.Equal("again", File.ReadAllText(moved));

			// onto another file system the file is copied, then its source deleted
			string other = Path.Combine("/dev/shm", Guid.NewGuid().ToString("N"));
			// The Guid-named target avoids clashing with anything already in /dev/shm.
			FileUtils.MoveFile(moved, other);
			Assert.False(File.Exists(moved));
			Assert.Equal("again", File.ReadAllText(other));
			FileUtils.MoveFile(other, moved);

			File.SetAttributes(moved, FileAttributes.ReadOnly);
			// A read-only file is still deleted.
			FileUtils.DeleteFile(moved);
			Assert.False(File.Exists(moved));
			// Deleting the same file a second time fails with code 2.
			Assert.Equal(2, Assert.Throws<Win32Exception>(() => FileUtils.DeleteFile(moved)).NativeErrorCode);
		}

		[Fact]
		public void ListFilesAndFoldersWithPatterns()
		{
			Make("list/a.txt", "");
			Make("list/b.log", "");
			Make("list/noext", "");
			Make("list/.hidden", "");
			Make("list/sub1");
			Make("list/sub2/c.txt", "");
			string list = Path.Combine(m_root, "list");

			// Without a pattern the call lists dot files but neither folders nor files inside
			// subfolders, so sub2/c.txt is absent.
			Assert.Equal(new[] { ".hidden", "a.txt", "b.log", "noext" }, Names(FileUtils.GetFiles(list)));
			// Matching ignores case, so "*.TXT" finds a.txt.
			Assert.Equal(new[] { "a.txt" }, Names(FileUtils.GetFiles(list, "*.TXT")));
			// As on Windows, "*.*" also matches names with no dot.
			Assert.Equal(new[] { ".hidden", "a.txt", "b.log", "noext" }, Names(FileUtils.GetFiles(list, "*.*")));
			Assert.Equal(new[] { "a.txt", "b.log" }, Names(FileUtils.GetFiles(list, "?.*")));
			// "*." matches only names without an extension, so both subfolders match it at 1025.
			Assert.Equal(new[] { "noext" }, Names(FileUtils.GetFiles(list, "*.")));
			Assert.Empty(FileUtils.GetFiles(list, "*.none"));
			Assert.Equal(new[] { "sub1", "sub2" }, Names(FileUtils.GetDirectories(list)));
			Assert.Equal(new[] { "sub2" }, Names(FileUtils.GetDirectories(list, "*2")));
			Assert.Equal(new[] { "sub1", "sub2" }, Names(FileUtils.GetDirectories(list, "*.")));
			// The returned paths are full paths, not bare names.
			Assert.StartsWith(list, FileUtils.GetFiles(list, "a.txt").Single());
			Assert.Throws<DirectoryNotFoundException>(() => FileUtils.GetFiles(Path.Combine(m_root, "none")));
			Assert.Throws<DirectoryNotFoundException>(() => FileUtils.GetDirectories(Path.Combine(m_root, "none")));
		}

		[Fact]
		public void CreateAndRemoveFolders()
		{
			string tree = Path.Combine(m_root, "x", "y", "z");
			FileUtils.CreateDirectoriesTree(tree);
			Assert.True(Directory.Exists(tree));
			// Calling it again on an existing tree raises no error.
			FileUtils.CreateDirectoriesTree(tree);
			string file = Make("x/file", "");
			Assert.Throws<ArgumentException>(() => FileUtils.CreateDirectoriesTree(file));
			// A path that names a file, or a relative path, is rejected with ArgumentException.
			Assert.Throws<ArgumentException>(() => FileUtils.CreateDirectoriesTree("relative/path"));

			string created = Path.Combine(m_root, "c1", "c2");
			FileUtils.CreateDirectory(created);
			Assert.True(Directory.Exists(created));
			File.WriteAllText(Path.Combine(created, "f"), "");
			// Without the flag an existing folder keeps its contents; with true at 1048 it is
			// emptied.
			FileUtils.CreateDirectory(created);
			Assert.True(File.Exists(Path.Combine(created, "f")));
			FileUtils.CreateDirectory(created, true);
			Assert.Empty(Directory.GetFileSystemEntries(created));

			string x = Path.Combine(m_root, "x");
			// x still holds y/z and a file, so the plain remove fails with 145.
			Assert.Equal(145, Assert.Throws<Win32Exception>(() => FileUtils.RemoveDirectory(x)).NativeErrorCode);
			File.SetAttributes(file, FileAttributes.ReadOnly);
			// The recursive remove also deletes the read-only file.
			FileUtils.RemoveDirectory(x, true);
			Assert.False(Directory.Exists(x));
			// Removing a folder that is already gone raises no error.
			FileUtils.RemoveDirectory(x, true);
			Assert.False(FileUtils.IsReparseDir(x));
		}

		[Fact]
		public void MoveAndCopyFolders()
		{
			Make("src/a.txt", "a");
			Make("src/deep/b.txt", "b");
			string source = Path.Combine(m_root, "src");

			string copy = Path.Combine(m_root, "copy");
			FileUtils.CopyDirectory(source, copy);
			Assert.Equal("b", File.ReadAllText(Path.Combine(copy, "deep", "b.txt")));
			File.WriteAllText(Path.Combine(copy, "a.txt"), "changed");
			// copy/a.txt already exists, so copying without overwrite fails with 80.
			Assert.Equal(80, Assert.Throws<Win32Exception>(() => FileUtils.CopyDirectory(source, copy)).NativeErrorCode);
			FileUtils.CopyDirectory(source, copy, true);
			Assert.Equal("a", File.ReadAllText(Path.Combine(copy, "a.txt")));

			string files = Make("files");
			FileUtils.CopyDirectoryFiles(source, files);
			// Only top-level files are copied; the deep folder is left out.
			Assert.Equal(new[] { "a.txt" }, Directory.GetFileSystemEntries(files).Select(Path.GetFileName));

			string moved = Path.Combine(m_root, "moved");
			FileUtils.MoveDirectory(source, moved);
			Assert.False(Directory.Exists(source));
			Assert.Equal("b", File.ReadAllText(Path.Combine(moved, "deep", "b.txt")));
			string other = Path.Combine("/dev/shm", Guid.NewGuid().ToString("N"));
			FileUtils.MoveDirectory(moved, other);
			FileUtils.MoveDirectory(other, moved);
			Assert.False(Directory.Exists(other));
			Assert.Equal("b", File.ReadAllText(Path.Combine(moved, "deep", "b.txt")));

			// into a folder that exists: the contents are merged, replacing files only with overwrite, and the source goes
			Make("more/c.txt", "c");
			Make("more/deep/b.txt", "new b");
			string more = Path.Combine(m_root, "more");
			// deep/b.txt exists on both sides, so the merge without overwrite fails with 80.
			Assert.Equal(80, Assert.Throws<Win32Exception>(() => FileUtils.MoveDirectory(more, moved)).NativeErrorCode);
			FileUtils.MoveDirectory(more, moved, true);
			Assert.False(Directory.Exists(more));
			Assert.Equal(new[] { "a.txt", "c.txt", "deep" }, Directory.GetFileSystemEntries(moved).Select(Path.GetFileName).OrderBy(n => n));
			Assert.Equal("new b", File.ReadAllText(Path.Combine(moved, "deep", "b.txt")));
			// source was moved away at 1080, so copying it now finds no folder.
			Assert.Throws<DirectoryNotFoundException>(() => FileUtils.CopyDirectory(source, copy));
		}

		[Fact]
		public void DeletePatternFromTree()
		{
			Make("t/a.tmp", "");
			Make("t/keep.txt", "");
			Make("t/s/b.tmp", "");
			Make("t/s/s2/c.tmp", "");
			// a linked folder is a reparse point: what lies behind it is outside the tree
			string outside = Make("outside/d.tmp", "");
			// The link lives inside t and points to the outside folder, which holds d.tmp.
			Process.Start("ln", "-s \"" + Path.GetDirectoryName(outside) + "\" \"" + Path.Combine(m_root, "t", "link") + "\"").WaitForExit();
			FileUtils.DeleteAllFileEntiresFromTree(Path.Combine(m_root, "t"), "*.tmp");
			Assert.True(File.Exists(outside));
			// File.Delete removes the link itself and leaves its target alone.
			File.Delete(Path.Combine(m_root, "t", "link"));
			// All three .tmp files inside the tree are gone and keep.txt stays.
			Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(Path.Combine(m_root, "t"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
			Assert.Throws<ArgumentException>(() => FileUtils.DeleteAllFileEntiresFromTree(m_root, ""));
		}

		[Fact]
		public void RelativePath()
		{
			// The trailing slash on the target is ignored, and the result climbs two levels out of
			// /srv/a/b.
			Assert.Equal("../../c/d", FileUtils.ReletivePath("/srv/a/b", "/srv/c/d/"));
			// Path parts are compared without regard to case.
			Assert.Equal("sub", FileUtils.ReletivePath("/SRV/a", "/srv/a/sub"));
			Assert.Equal("", FileUtils.ReletivePath("/srv/a", "/srv/a"));
			// With no common root, the target comes back unchanged.
			Assert.Equal("other/x", FileUtils.ReletivePath("srv/a", "other/x"));
		}

		[Fact]
		public void ReparseFolderIsSeenAndRemovedWithoutItsTarget()
		{
			string target = Make("target/inside.txt", "kept");
			string holder = Make("holder");
			string link = Path.Combine(holder, "link");
			Process.Start("ln", "-s \"" + Path.GetDirectoryName(target) + "\" \"" + link + "\"").WaitForExit();

			// A link to a folder counts both as a reparse folder and as an existing directory.
			Assert.True(FileUtils.IsReparseDir(link));
			Assert.False(FileUtils.IsReparseDir(holder));
			Assert.True(FileUtils.IsDirectoryExists(link));
			// Removing holder deletes the link, not the files it points to.
			FileUtils.RemoveDirectory(holder, true);
			Assert.False(Directory.Exists(holder));
			Assert.Equal("kept", File.ReadAllText(target));
			Assert.Throws<ArgumentNullException>(() => FileUtils.IsReparseDir(null));
			// Assert.Throws requires the exact type, so a plain folder must raise System.Exception
			// itself, not a subclass.
			Assert.Throws<Exception>(() => FileUtils.RemoveReparsePoint(Path.GetDirectoryName(target)));
		}
	}
}
