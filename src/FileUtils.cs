/*
 * Wraps kernel32 file and directory calls so that copy, move, delete, listing and creation can
 * work on paths longer than the usual limit. Before most native calls, a path has forward slashes
 * turned into backslashes and gets the extended-length prefix. Public methods check their
 * arguments and test existence with FindFirstFileW probes (IsFileExists, IsDirectoryExists). They
 * then call the native function and turn a nonzero last Win32 error into Win32Exception. Directory
 * operations are built recursively from GetFiles, GetDirectories and the file operations. A failed
 * native move falls back to copy-then-delete, and an access-denied delete clears the read-only
 * attribute and retries.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ForeignMigratorCore
{
    public static class FileUtils
    {
        // Constants

        const string m_extendLimitPrefix = @"\\?\";
        /// <summary>
        /// Extended-length prefixes: convertToUnlimitPath puts the first in front of local paths,
        /// and puts the second in place of the two leading backslashes of UNC paths. The UNC prefix
        /// itself begins with the plain prefix, which removeUnlimitPrefix has to allow for.
        /// </summary>
        const string m_extendUNCLimitPrefix = @"\\?\UNC\";
        /// <summary>
        /// Compared against ToInt64 of a returned handle; a handle of all ones reads as -1 in both
        /// 32-bit and 64-bit processes.
        /// </summary>
        const long INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// GetFileAttributesW reports failure as 0xFFFFFFFF; callers cast the FILE_ATTRIBUTE result
        /// to int, where that value becomes -1 and equals this constant.
        /// </summary>
        const long INVALID_FILE_ATTRIBUTES = -1;
        /// <summary>
        /// Win32 error codes tested against Marshal.GetLastWin32Error: the two not-found codes turn
        /// existence probes into false, and access denied starts the read-only retry.
        /// </summary>
        const long ERROR_FILE_NOT_FOUND = 2;
        const long ERROR_PATH_NOT_FOUND = 3;
        const long ERROR_ACCESS_DENIED = 5;
        const uint IO_REPARSE_TAG_MOUNT_POINT = (0xA0000003);

        /// <summary>
        /// SetLastError = true on every import lets Marshal.GetLastWin32Error, and so
        /// checkWin32Error, read the error the call left behind.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool copyFileEx(
            [MarshalAs(UnmanagedType.LPWStr)] string lpExistingFileName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpNewFileName,
            IntPtr lpProgressRoutine,
            IntPtr lpData,
            ref bool pbCancel,
            COPY_FILE dwCopyFlags
        );

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool moveFileEx(
            [MarshalAs(UnmanagedType.LPWStr)] string lpExistingFileName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpNewFileName,
            MOVEFILE dwFlags
        );

        [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool createDirectory(
            [MarshalAs(UnmanagedType.LPWStr)] string lpNewDirectory,
            IntPtr lpSecurityAttributes
        );

        [DllImport("kernel32.dll", EntryPoint = "RemoveDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool removeDirectory (
            [MarshalAs(UnmanagedType.LPWStr)] string lpPathName
        );

        /// <summary>
        /// Returns a search handle that must be released with findClose; the listing loops below do
        /// that in a finally block, so an exception from a child operation still releases it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr findFirstFile(
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
            out WIN32_FIND_DATA lpFindFileData
        );

        [DllImport("kernel32.dll", EntryPoint = "FindNextFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool findNextFile(
            IntPtr hFindFile,
            out WIN32_FIND_DATA lpFindFileData
        );

        [DllImport("kernel32.dll", EntryPoint = "FindClose", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool findClose(
            IntPtr hFindFile
        );

        [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool deleteFile(
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName
        );

        [DllImport("kernel32.dll", EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool setFileAttributes(
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
            FileAttributes dwFileAttributes
        );

        [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int getLongPathName(
            [MarshalAs(UnmanagedType.LPWStr)]   string lpszShortPath,
            StringBuilder lpszLongPath,
            int cchBuffer
        );

        /// <summary>
        /// Called only by RemoveReparsePoint, which passes BACKUP_SEMANTICS and OPEN_REPARSE_POINT
        /// through the combined FILE_ATTRIBUTE flags argument.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr createFile(
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
            ACCESS dwDesiredAccess,
            FILE_SHARE dwShareMode,
            IntPtr lpSecurityAttributes,
            CREATION_DISPOSITION dwCreationDisposition,
            FILE_ATTRIBUTE dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool deviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped
        );

        /// <summary>
        /// Declared to return FILE_ATTRIBUTE so the reparse and directory bits can be tested
        /// directly; the failure value arrives as all ones.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern FILE_ATTRIBUTE getFileAttributes(
            [MarshalAs(UnmanagedType.LPWStr)] string lpFileName
        );

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool closeHandle(
            IntPtr hObject
        );

        /// <summary>
        /// Throws only when the thread's last Win32 error is nonzero; the parameterless
        /// Win32Exception reads that same error for its code and message. If a failed call left the
        /// error at zero, this returns and the caller carries on.
        /// </summary>
        static void checkWin32Error()
        {
            int err = Marshal.GetLastWin32Error();
            if (err != 0)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// FindFirstFileW signals failure with INVALID_HANDLE_VALUE; the zero check also treats a
        /// null handle as invalid.
        /// </summary>
        static bool isValidFindFileHandle(IntPtr findFile)
        {
            return findFile != IntPtr.Zero && findFile.ToInt64() != INVALID_HANDLE_VALUE;
        }

        // Methods

        public static bool IsFileExists(string fileName)
        {
            // Reports whether the name matches an existing entry that is not a directory.
            // FindFirstFileW is called on the prefixed path itself: a not-found or path-not-found
            // error gives false, and any other error throws. A match that is a directory also
            // gives false. The handle is closed before the attribute test, which reads only the
            // filled struct.
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (fileName == String.Empty)
            {
                throw new ArgumentException("fileName");
            }
            WIN32_FIND_DATA findData;
            IntPtr findFile = findFirstFile(convertToUnlimitPath(normalizeSeparator(fileName)), out findData);
            if (!isValidFindFileHandle(findFile))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_FILE_NOT_FOUND && err != ERROR_PATH_NOT_FOUND)
                {
                    throw new Win32Exception(err);
                }
                return false;
            }
            findClose(findFile);
            return (findData.dwFileAttributes & FileAttributes.Directory) == 0;
        }

        /// <summary>
        /// Overload that never replaces an existing destination.
        /// </summary>
        public static void CopyFile(string source, string destination)
        {
            CopyFile(source, destination, false);
        }

        public static void CopyFile(string source, string destination, bool overwrite)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source == String.Empty)
            {
                throw new ArgumentException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (destination == String.Empty)
            {
                throw new ArgumentException("destination");
            }
            // Checked first, so a missing source surfaces as FileNotFoundException instead of a
            // Win32Exception from the copy.
            if (!IsFileExists(source))
            {
                throw new FileNotFoundException(source);                
            }
            string sourceBuf = convertToUnlimitPath(normalizeSeparator(source));
            string destinationBuf = convertToUnlimitPath(normalizeSeparator(destination));
            bool cancel = false;
            // No progress routine is passed and cancel is never set, so the copy either completes
            // or fails. With overwrite false, FAIL_IF_EXISTS makes an existing destination fail
            // the call, and checkWin32Error turns that into an exception.
            bool result = copyFileEx(sourceBuf, destinationBuf, IntPtr.Zero, IntPtr.Zero, ref cancel,
                overwrite ? COPY_FILE.NONE : COPY_FILE.FAIL_IF_EXISTS
            );
            if (!result)
            {
                checkWin32Error();
            }
        }

        public static void MoveFile(string source, string destination)
        {
            MoveFile(source, destination, false);
        }

        public static void MoveFile(string source, string destination, bool overwrite)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source == String.Empty)
            {
                throw new ArgumentException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (destination == String.Empty)
            {
                throw new ArgumentException("destination");
            }
            if (!IsFileExists(source))
            {
                throw new FileNotFoundException(source);
            }
            // Same separator replacement as normalizeSeparator, written inline.
            string sourceBuf = convertToUnlimitPath(source.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            string destinationBuf = convertToUnlimitPath(destination.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            // MOVEFILE_COPY_ALLOWED is not passed, so a move the system cannot do as a rename,
            // such as one across volumes, fails here and takes the fallback below.
            bool result = moveFileEx(sourceBuf, destinationBuf, overwrite ? MOVEFILE.REPLACE_EXISTING : MOVEFILE.NONE);
            if (!result)
            {
                // The fallback uses the original arguments, which CopyFile and DeleteFile
                // normalize again. The source is deleted only after CopyFile returns, so if the
                // copy throws the source stays in place.
                CopyFile(source, destination, overwrite);
                DeleteFile(source);
            }
        }

        public static void DeleteFile(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            if (fileName == String.Empty)
            {
                throw new ArgumentException("fileName");
            }
            fileName = convertToUnlimitPath(normalizeSeparator(fileName));
            bool result = deleteFile(fileName);
            // On access denied, the read-only bit is cleared and the delete is tried once more;
            // any other error throws with the saved code.
            if (!result)
            {
                // Read at once, before any other call can overwrite the thread's last error.
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_ACCESS_DENIED)
                {
                    // Example: attributes 0x21 (read-only plus archive) become 0x20 after the mask
                    // below, leaving archive set.
                    int attr = (int)getFileAttributes(fileName);
                    if (attr == INVALID_FILE_ATTRIBUTES)
                    {
                        checkWin32Error();
                    }
                    result = setFileAttributes(fileName, (FileAttributes)(attr & ~(int)FileAttributes.ReadOnly));
                    if (!result)
                    {
                        checkWin32Error();
                    }
                    result = deleteFile(fileName);
                    if (!result)
                    {
                        checkWin32Error();
                    }
                }
                else
                {
                    throw new Win32Exception(err);
                }
            }            
        }

        public static string[] GetFiles(string path)
        {
            return GetFiles(path, null);
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            // Lists the files, not directories, directly inside path that match searchPattern;
            // null or empty means "*". Each entry is Path.Combine of the caller's own path and the
            // found name, so it keeps the caller's form rather than the prefixed one. An existing
            // directory with no match gives an empty array, and the search error is not inspected.
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            if (!IsDirectoryExists(path))
            {
                throw new DirectoryNotFoundException(path);
            }

            // The pattern "*." is not passed to FindFirstFileW. Instead all files are listed and
            // those whose Path.GetExtension is empty are kept.
            if (searchPattern == "*.")
            {
                return getFilesWithoutExtension(path);
            }

            ArrayList result = new ArrayList();
            string pathBuf = Path.Combine(
                convertToUnlimitPath(normalizeSeparator(path)),
                searchPattern == null || searchPattern == string.Empty ? "*" : searchPattern
            );
            WIN32_FIND_DATA findData;

            IntPtr findFile = findFirstFile(pathBuf, out findData);
            if (isValidFindFileHandle(findFile))
            {
                try
                {
                    do
                    {
                        // Skips empty names, the dot entries and anything carrying the directory
                        // attribute.
                        if (findData.cFileName != String.Empty && findData.cFileName != "." && findData.cFileName != ".." &&
                            ((findData.dwFileAttributes & FileAttributes.Directory) == 0))
                        {
                            result.Add(Path.Combine(path, findData.cFileName));
                        }
                    } while (findNextFile(findFile, out findData));
                }
                finally
                {
                    findClose(findFile);
                }
            }
            return (string[])result.ToArray(typeof(string));
        }


        /// <summary>
        /// Delete all files with specified name pattern from directories tree.
        /// </summary>
        /// <remarks>
        /// Usage of this function is similar to SCC deleting command. It is functionally similar to:
        /// <code>
        ///     del /f /s filenamePatternToDelete
        /// </code>
        /// </remarks>
        public static void DeleteAllFileEntiresFromTree(string path, string filenamePatternToDelete)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            if (filenamePatternToDelete == null)
            {
                throw new ArgumentNullException("filenamePatternToDelete");
            }
            if (filenamePatternToDelete == String.Empty)
            {
                throw new ArgumentException("filenamePatternToDelete");
            }
            if (!IsDirectoryExists(path))
            {
                throw new DirectoryNotFoundException(path);
            }

            // The pattern is applied in each directory, while subdirectories are listed with no
            // pattern, so the recursion reaches every non-reparse directory whatever its name.
            foreach (string file in GetFiles(path, filenamePatternToDelete))
            {
                DeleteFile(file);
            }

            foreach (string directory in GetDirectories(path))
            {
                // Reparse-point directories are not descended into, so links leading out of the
                // tree are not followed and nothing inside them is deleted.
                if (!IsReparseDir(directory))
                {
                    DeleteAllFileEntiresFromTree(directory, filenamePatternToDelete);
                }
            }

        }

        public static bool IsDirectoryExists(string directoryName)
        {
            // Null or empty input throws from normalizeSeparator. A search is run inside the
            // directory, and a valid handle means the directory exists. Only ERROR_PATH_NOT_FOUND
            // maps to false; every other failure throws.
            directoryName = normalizeSeparator(directoryName);
            WIN32_FIND_DATA findData;
            // Example: "C:\data" becomes "C:\data\*" and then "\\?\C:\data\*"; "C:\data\" becomes
            // "C:\data\*" without a doubled backslash.
            string pathBuf = directoryName[directoryName.Length - 1] == '\\' ? directoryName + "*" : directoryName + "\\*";
            IntPtr findFile = findFirstFile(convertToUnlimitPath(pathBuf), out findData);
            if (!isValidFindFileHandle(findFile))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_PATH_NOT_FOUND)
                {
                    throw new Win32Exception(err);
                }
                return false;
            }
            findClose(findFile);
            return true;
        }

        public static void MoveDirectory(string source, string destination)
        {
            MoveDirectory(source, destination, false);
        }

        public static void MoveDirectory(string source, string destination, bool overwrite)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source == String.Empty)
            {
                throw new ArgumentException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (destination == String.Empty)
            {
                throw new ArgumentException("destination");
            }
            if (!IsDirectoryExists(source))
            {
                throw new DirectoryNotFoundException(source);
            }
            string sourceBuf = convertToUnlimitPath(normalizeSeparator(source));
            string destinationBuf = convertToUnlimitPath(normalizeSeparator(destination));
            // The whole tree is first tried as a single rename. If that fails, the destination is
            // created when missing, and each file is moved with MoveFile, which itself may fall
            // back to copy and delete. Each child directory is then moved recursively, and the
            // emptied source is removed without recursion, so anything left behind makes that
            // final removal throw.
            bool result = moveFileEx(sourceBuf, destinationBuf, overwrite ? MOVEFILE.REPLACE_EXISTING : MOVEFILE.NONE);
            if (!result)
            {                
                if (!IsDirectoryExists(destinationBuf))
                {
                    CreateDirectory(destinationBuf);
                }
                // sourceBuf carries the prefix, so the listed paths do too, and Path.GetFileName
                // takes just the last part for the destination name.
                foreach (string file in GetFiles(sourceBuf))
                {
                    MoveFile(file, Path.Combine(destinationBuf, Path.GetFileName(file)), overwrite);
                }
                foreach (string childDir in GetDirectories(sourceBuf))
                {
                    MoveDirectory(childDir, Path.Combine(destinationBuf, Path.GetFileName(childDir)), overwrite);
                }
                RemoveDirectory(sourceBuf);
            }
        }

        public static void CreateDirectory(string directoryName)
        {
            CreateDirectory(directoryName, false);
        }

        public static void CreateDirectory(string directoryName, bool overwrite)
        {
            if (directoryName == null)
            {
                throw new ArgumentNullException("directoryName");
            }
            if (directoryName == String.Empty)
            {
                throw new ArgumentException("directoryName");
            }
            string directoryNameBuf = convertToUnlimitPath(normalizeSeparator(directoryName));
            // An existing directory is left untouched when overwrite is false; with overwrite true
            // it is removed with all its contents and then created again empty.
            if (IsDirectoryExists(directoryNameBuf))
            {
                if (!overwrite)
                {
                    return;
                }
                RemoveDirectory(directoryNameBuf, true);
            }
            // Resolves to the private string overload, which also creates any missing parent
            // directories.
            createDirectory(directoryNameBuf);
        }

        public static void RemoveDirectory(string directoryName)
        {
            RemoveDirectory(directoryName, false);
        }

        public static void RemoveDirectory(string directoryName, bool recursive) {
            if (directoryName == null)
            {
                throw new ArgumentNullException("directoryName");
            }
            if (directoryName == String.Empty)
            {
                throw new ArgumentException("directoryName");
            }

            directoryName = convertToUnlimitPath(normalizeSeparator(directoryName));

            // Read before anything is deleted: for a reparse point the recursive walk is skipped,
            // so the contents of the link target are never listed or deleted.
            bool isDirReparse = IsReparseDir(directoryName);
            if (recursive && !isDirReparse)
            {
                WIN32_FIND_DATA findData;
                // Appends "\*", or just "*" after a trailing backslash, so the search lists the
                // directory's entries.
                string pathBuf = directoryName[directoryName.Length - 1] == '\\' ? directoryName + "*" : directoryName + "\\*";
                IntPtr findFile = findFirstFile(pathBuf, out findData);
                if (isValidFindFileHandle(findFile))
                {
                    try
                    {
                        do
                        {
                            // Subdirectories recurse with the same flag; files go through
                            // DeleteFile, which also handles read-only files.
                            if (findData.cFileName != "." && findData.cFileName != "..")
                            {
                                if ((findData.dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                                {
                                    RemoveDirectory(Path.Combine(directoryName, findData.cFileName), recursive);
                                }
                                else
                                {
                                    DeleteFile(Path.Combine(directoryName, findData.cFileName));                                 
                                }
                            }
                        }
                        while (findNextFile(findFile, out findData));
                    }
                    finally
                    {
                        findClose(findFile);
                    }
                }
                else
                {
                    // A missing directory ends the call quietly, without trying to remove
                    // anything; other search errors throw.
                    int err = Marshal.GetLastWin32Error();
                    if (err != ERROR_FILE_NOT_FOUND && err != ERROR_PATH_NOT_FOUND)
                    {
                        throw new Win32Exception(err);
                    }
                    return;
                }
            }

            // The reparse data is removed first, then the directory entry itself through
            // removeDirectory below.
            if (isDirReparse)
            {
                RemoveReparsePoint(directoryName);
            }

            // Non-recursive calls come straight here, so a directory that still has entries fails
            // to be removed and that error is thrown.
            bool result = removeDirectory(directoryName);
            if (!result)
            {
                int err = Marshal.GetLastWin32Error();
                // Access denied triggers the same read-only clearing and single retry as
                // DeleteFile.
                if (err == ERROR_ACCESS_DENIED)
                {
                    int attr = (int)getFileAttributes(directoryName);
                    if (attr == INVALID_FILE_ATTRIBUTES)
                    {
                        checkWin32Error();
                    }
                    result = setFileAttributes(directoryName, (FileAttributes)(attr & ~(int)FileAttributes.ReadOnly));
                    if (!result)
                    {
                        checkWin32Error();
                    }
                    result = removeDirectory(directoryName);
                    if (!result)
                    {
                        checkWin32Error();
                    }
                }
                else
                {
                    throw new Win32Exception(err);
                }
            }
        }

        public static string[] GetDirectories(string path)
        {
            return GetDirectories(path, null);
        }

        public static string[] GetDirectories(string path, string searchPattern)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }

            if (!IsDirectoryExists(path))
            {
                throw new DirectoryNotFoundException(path);
            }

            // For "*." the unfiltered listing is fetched by a recursive call and filtered to names
            // with no extension. Example: children "bin" and "v1.2" yield only "bin", because the
            // extension of "v1.2" is ".2".
            if (searchPattern == "*.")
            {
                return Array.FindAll(GetDirectories(path), delegate(string directory) { return Path.GetExtension(directory) == String.Empty; });
            }

            ArrayList result = new ArrayList();            
            WIN32_FIND_DATA findData;
            string pathBuf = Path.Combine(
                convertToUnlimitPath(normalizeSeparator(path)), 
                searchPattern == null || searchPattern == string.Empty ? "*" : searchPattern
            );
            IntPtr findFile = findFirstFile(pathBuf, out findData);
            if (isValidFindFileHandle(findFile))
            {
                try
                {
                    do
                    {
                        // Reparse-point directories carry the directory attribute and so are
                        // included; DeleteAllFileEntiresFromTree screens them out with
                        // IsReparseDir.
                        if (findData.cFileName != "." && findData.cFileName != ".." &&
                            (findData.dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            result.Add(Path.Combine(path, findData.cFileName));
                        }
                    } while (findNextFile(findFile, out findData));
                }
                finally
                {
                    findClose(findFile);
                }
            }
            return (string[])result.ToArray(typeof(string));
        }

        /// <summary>
        /// Calculate relative path of the directory
        /// </summary>
        /// <param name="original">The original folder for relative path</param>
        /// <param name="path">The folder path</param>
        public static string ReletivePath(string original, string path)
        {
            // Trailing separators are trimmed so they do not produce an empty last segment when
            // splitting.
            original = original.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string[] origList = original.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string[] pathList = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            int i;

            for (i = 0; i < origList.Length && i < pathList.Length; i++)
            {
                // Segments compare case-insensitively, so "C:\A" and "c:\a" count as the same.
                if (String.Compare(origList[i], pathList[i], true) != 0)
                    break;
            }

            // With no common first segment, such as different drives, path is returned unchanged
            // rather than in a relative form.
            if (i == 0)
                return path;

            StringBuilder relPath = new StringBuilder();
            // Example: original "C:\a\b" and path "C:\a\c\d" share two segments, so i = 2. One
            // ".." is written for "b", then "c" and "d" are appended, giving "..\c\d".
            for (int j = i; j < origList.Length; j++)
            {
                if (relPath.Length != 0)
                    relPath.Append(Path.DirectorySeparatorChar);
                relPath.Append("..");
            }
            for (int j = i; j < pathList.Length; j++)
            {
                if (relPath.Length != 0)
                    relPath.Append(Path.DirectorySeparatorChar);
                relPath.Append(pathList[j]);
            }
            // Equal paths leave both loops empty and produce an empty string.
            return relPath.ToString();
        }

        public static void CopyDirectory(string source, string destination)
        {
            CopyDirectory(source, destination, false);
        }

        public static void CopyDirectory(string source, string destination, bool overwrite)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source == String.Empty)
            {
                throw new ArgumentException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (destination == String.Empty)
            {
                throw new ArgumentException("destination");
            }
            if (!IsDirectoryExists(source))
            {
                throw new DirectoryNotFoundException(source);
            }
            // CreateDirectory is called without overwrite, so an existing destination and its
            // current files are kept. The overwrite flag applies only to each file copy, where
            // false makes an already existing file throw.
            CreateDirectory(destination);

            string[] files = GetFiles(source);
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string destinationBuf = Path.Combine(destination, fileName);
                CopyFile(file, destinationBuf, overwrite);
            }
            string[] directories = GetDirectories(source);
            foreach (string directory in directories)
            {
                string directoryName = Path.GetFileName(directory);
                string destinationBuf = Path.Combine(destination, directoryName);
                // Recursion copies every subdirectory, reparse points included, by copying their
                // contents.
                CopyDirectory(directory, destinationBuf, overwrite);
            }
        }

        public static void CopyDirectoryFiles(string source, string destination)
        {
            CopyDirectoryFiles(source, destination, false);
        }

        public static void CopyDirectoryFiles(string source, string destination, bool overwrite)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source == String.Empty)
            {
                throw new ArgumentException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (destination == String.Empty)
            {
                throw new ArgumentException("destination");
            }
            if (!IsDirectoryExists(source))
            {
                throw new DirectoryNotFoundException(source);
            }
            
            // Copies only the top-level files and does not create the destination; subdirectories
            // are ignored.
            string[] files = GetFiles(source);
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string destinationBuf = Path.Combine(destination, fileName);
                CopyFile(file, destinationBuf, overwrite);
            }
        }

        public static bool IsReparseDir(string directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("reparseDirName");
            }
            if (directory == String.Empty)
            {
                throw new ArgumentException("reparseDirName");
            }
            // Works on any path. Attributes that cannot be read, for example for a missing path,
            // give false instead of an exception; otherwise the REPARSE_POINT bit decides.
            directory = convertToUnlimitPath(normalizeSeparator(directory));
            FILE_ATTRIBUTE attr = getFileAttributes(directory);
            return (int)attr != INVALID_FILE_ATTRIBUTES && (attr & FILE_ATTRIBUTE.REPARSE_POINT) != 0;
        }

        public static void RemoveReparsePoint(string path)
        {
            // BACKUP_SEMANTICS is needed for CreateFileW to open a directory, and
            // OPEN_REPARSE_POINT opens the reparse point itself rather than the object it points
            // to. A failed open throws before the try block, so there is no handle to close.
            IntPtr handle = createFile(convertToUnlimitPath(normalizeSeparator(path)), ACCESS.GENERIC_WRITE, FILE_SHARE.WRITE, IntPtr.Zero, CREATION_DISPOSITION.OPEN_EXISTING, FILE_ATTRIBUTE.BACKUP_SEMANTICS | FILE_ATTRIBUTE.OPEN_REPARSE_POINT, IntPtr.Zero);
            if (handle.ToInt64() == INVALID_HANDLE_VALUE)
            {
                checkWin32Error();
            }
            IntPtr reparseBufPtr = IntPtr.Zero;
            try
            {
                // Only the header is sent: the mount-point tag, a zero data length and an empty
                // GUID. Marshal.SizeOf gives 4 + 2 + 2 + 16 = 24 bytes for the input buffer.
                REPARSE_GUID_DATA_BUFFER reparseBuf;
                reparseBuf.ReparseTag = IO_REPARSE_TAG_MOUNT_POINT;
                reparseBuf.ReparseDataLength = 0;
                reparseBuf.ReparseGuid = Guid.Empty;
                reparseBuf.Reserved = 0;

                reparseBufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(reparseBuf));
                Marshal.StructureToPtr(reparseBuf, reparseBufPtr, true);

                uint bytesReturned;
                uint inBufferSizeBuf = System.Convert.ToUInt32(Marshal.SizeOf(reparseBuf));

                // Example: (9 << 16) | (0 << 14) | (43 << 2) | 0 = 0x90000 | 0xAC = 0x900AC.
                uint controlCode = CTL_CODE(9 /* File system */, 43, 0 /*method buffered*/, 0 /*FILE_ANY_ACCESS*/);
                // No output buffer is requested. On failure the path goes into the message and the
                // Win32 error becomes the inner exception.
                if (!deviceIoControl(handle, controlCode, reparseBufPtr, inBufferSizeBuf, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero))
                {
                    throw new Exception(String.Format("Cannot remove reparse point '{0}'!", path), new Win32Exception());
                }
            }
            finally
            {
                // Runs on success and on failure; the unmanaged buffer is freed only if allocation
                // got as far as returning a pointer.
                closeHandle(handle);
                if (reparseBufPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(reparseBufPtr);
                }
            }
        }

        public static void CreateDirectoriesTree(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("Directory name is empty", "directory");

            if (!Path.IsPathRooted(directory))
                throw new ArgumentException("Directory name is not rooted", "directory");

            // Parents are created first, by recursion on Path.GetDirectoryName. Example: with only
            // "C:\" present, "C:\a\b" recurses to "C:\a", which recurses to "C:\" and returns
            // because it exists; then "C:\a" and "C:\a\b" are created in that order. If the root
            // itself is missing, GetDirectoryName returns null and the next call throws
            // ArgumentException.
            if (IsDirectoryExists(directory))
                return;

            // A file already holding the name is reported as ArgumentException before any
            // directory creation is tried.
            if (IsFileExists(directory))
                throw new ArgumentException(string.Format("Unable to create directory. Directory name already used by file {0}", directory));

            CreateDirectoriesTree(Path.GetDirectoryName(directory));
            CreateDirectory(directory);
        }

        // Private methods

        static string[] getFilesWithoutExtension(string path)
        {
            // Lists every file through GetFiles and keeps those whose Path.GetExtension is empty:
            // "readme" is kept, "a.txt" is not.
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("Argument 'path' contains empty string");
            }
            ArrayList result = new ArrayList();
            foreach (string fileName in FileUtils.GetFiles(path))
            {
                if (Path.GetExtension(fileName) == String.Empty)
                {
                    result.Add(fileName);
                }
            }
            return (string[])result.ToArray(typeof(string));
        }

        private static string getLongPathName(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }

            // Two calls are made. With a zero-size buffer, the API returns the needed length
            // including the terminating null, and that length sizes the StringBuilder for the
            // second call. A zero return from either call means failure.
            int result = getLongPathName(path, null, 0);
            if (result == 0)
            {
                checkWin32Error();
            }
            StringBuilder longPath = new StringBuilder(result);
            result = getLongPathName(path, longPath, result);
            if (result == 0)
            {
                checkWin32Error();
            }

            return longPath.ToString();
        }

        static string normalizeSeparator(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }

            // Rejects null and empty input and turns AltDirectorySeparatorChar into
            // DirectorySeparatorChar, for example "C:/a/b" into "C:\a\b". Every public method that
            // normalizes its argument therefore rejects those inputs too.
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        private static void createDirectory(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            // Expects a prefixed path, as CreateDirectory passes. The prefix is stripped, the rest
            // is split into segments, and the path is rebuilt one segment at a time. The native
            // CreateDirectoryW is called only for segments that do not exist yet.
            char[] separators = new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar };
            string[] pathList;
            if (isUnlimitPath(path))
            {
                pathList = removeUnlimitPrefix(path).Split(separators);
            }
            else
            {
                pathList = path.Split(separators);
            }
            bool result;
            // Example: "\\?\C:\a\b" splits into "C:", "a", "b". tmpPath starts as "\\?\C:\", then
            // "\\?\C:\a" and "\\?\C:\a\b" are each created if missing. The UNC prefix is kept when
            // the input began with it.
            string tmpPath = (path.IndexOf(m_extendUNCLimitPrefix) == 0 ? m_extendUNCLimitPrefix : m_extendLimitPrefix) + pathList[0] + Path.DirectorySeparatorChar;
            for (int i = 1; i < pathList.Length; ++i)
            {
                // Empty segments, from doubled or trailing separators, are skipped.
                if (pathList[i] != String.Empty)
                {
                    tmpPath = Path.Combine(tmpPath, pathList[i]);
                    if (!IsDirectoryExists(tmpPath))
                    {
                        result = createDirectory(tmpPath, IntPtr.Zero);
                        if (!result)
                        {
                            checkWin32Error();
                        }
                    }
                }
            }
        }

        private static bool isUnlimitPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            // Tests both prefixes at position 0; because the UNC prefix starts with the plain one,
            // the first test alone already matches both.
            return (path.IndexOf(m_extendLimitPrefix) == 0 || path.IndexOf(m_extendUNCLimitPrefix) == 0);
        }

        private static string convertToUnlimitPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            // Already prefixed paths are returned as they are, so converting twice gives the same
            // result. Example: "C:\x" becomes "\\?\C:\x", and "\\srv\share\x" loses its two
            // leading backslashes to become "\\?\UNC\srv\share\x".
            if (path.IndexOf(m_extendLimitPrefix) == 0 || path.IndexOf(m_extendUNCLimitPrefix) == 0)
            {
                return path;
            }
            else if (path.IndexOf(@"\\") != 0)
            {
                return m_extendLimitPrefix + path;
            }
            else
            {
                return m_extendUNCLimitPrefix + path.Substring(2, path.Length - 2);
            }
        }

        private static string removeUnlimitPrefix(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (path == String.Empty)
            {
                throw new ArgumentException("path");
            }
            // The UNC prefix is kept out of the first branch because it also starts with the plain
            // prefix; otherwise "\\?\UNC\srv\share" would become "UNC\srv\share" instead of
            // "srv\share".
            if (path.IndexOf(m_extendLimitPrefix) == 0 && path.IndexOf(m_extendUNCLimitPrefix) != 0)
            {
                return path.Replace(m_extendLimitPrefix, String.Empty);
            }
            else if (path.IndexOf(m_extendUNCLimitPrefix) == 0)
            {
                return path.Replace(m_extendUNCLimitPrefix, String.Empty);
            }
            else
            {
                return path;
            }
        }

        private static byte[] intPtrToByteArray(IntPtr ptr, int len)
        {
            // Copies len bytes from unmanaged memory, one ReadByte at a time; ptr must point to at
            // least len readable bytes.
            byte[] byteArray = new byte[len];
            for (int i = 0; i < len; i++) {
                byteArray[i] = Marshal.ReadByte(ptr, i);
            }
            return byteArray;
        }

        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Packs an I/O control code: device type from bit 16 up, access at bit 14, function
            // shifted left by 2, and method in the lowest bits.
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        // Inner types

        [Flags]
        enum ACCESS : uint
        {
            /// <summary>
            /// Generic access rights for the desired-access argument of CreateFileW;
            /// RemoveReparsePoint asks for write access.
            /// </summary>
            GENERIC_READ    = 0x80000000,
            GENERIC_WRITE   = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL     = 0x10000000
        }

        /// <summary>
        /// Flags for CopyFileEx; CopyFile passes only NONE or FAIL_IF_EXISTS.
        /// </summary>
        [Flags]
        enum COPY_FILE : int
        {
            NONE = 0,
            FAIL_IF_EXISTS = 0x00000001,
            RESTARTABLE = 0x00000002,
            OPEN_SOURCE_FOR_WRITE = 0x00000004,
            ALLOW_DECRYPTED_DESTINATION = 0x00000008
        }

        /// <summary>
        /// OPEN_EXISTING makes CreateFileW fail, rather than create something, when the path is
        /// missing.
        /// </summary>
        enum CREATION_DISPOSITION : uint
        {
            CREATE_NEW = 1,
            CREATE_ALWAYS = 2,
            OPEN_EXISTING = 3,
            OPEN_ALWAYS = 4,
            TRUNCATE_EXISTING = 5
        }

        /// <summary>
        /// Combines file attributes with CreateFileW flags, because CreateFileW takes both in one
        /// argument; the same enum types the result of GetFileAttributesW.
        /// </summary>
        [Flags]
        enum FILE_ATTRIBUTE : uint
        {
            READONLY            = 0x00000001,
            HIDDEN              = 0x00000002,
            SYSTEM              = 0x00000004,
            DIRECTORY           = 0x00000010,
            ARCHIVE             = 0x00000020,
            DEVICE              = 0x00000040,
            NORMAL              = 0x00000080,
            TEMPORARY           = 0x00000100,
            SPARSE_FILE         = 0x00000200,
            REPARSE_POINT       = 0x00000400,
            COMPRESSED          = 0x00000800,
            OFFLINE             = 0x00001000,
            NOT_CONTENT_INDEXED = 0x00002000,
            ENCRYPTED           = 0x00004000,
            WRITE_THROUGH       = 0x80000000,
            OVERLAPPED          = 0x40000000,
            NO_BUFFERING        = 0x20000000,
            RANDOM_ACCESS       = 0x10000000,
            SEQUENTIAL_SCAN     = 0x08000000,
            DELETE_ON_CLOSE     = 0x04000000,
            BACKUP_SEMANTICS    = 0x02000000,
            POSIX_SEMANTICS     = 0x01000000,
            OPEN_REPARSE_POINT  = 0x00200000,
            OPEN_NO_RECALL      = 0x00100000,
            FIRST_PIPE_INSTANCE = 0x00080000
        }

        /// <summary>
        /// Sharing mode for CreateFileW.
        /// </summary>
        [Flags]
        enum FILE_SHARE : uint
        {
            READ   = 0x00000001,
            WRITE  = 0x00000002,
            DELETE = 0x00000004
        }

        struct IO_REPARSE_DATA_BUFFER
        {
            public uint reparseTag;
            public short reparseDataLength;
            public short reserved;
            public short substituteNameOffset;
            public short substituteNameLength;
            public short printNameOffset;
            public short printNameLength;
            public IntPtr GenericReparseBuffer;
        }

        /// <summary>
        /// Flags for MoveFileEx; callers pass only NONE or REPLACE_EXISTING.
        /// </summary>
        [Flags]
        enum MOVEFILE : int
        {
            NONE = 0,
            REPLACE_EXISTING = 0x00000001,
            COPY_ALLOWED = 0x00000002,
            DELAY_UNTIL_REBOOT = 0x00000004,
            WRITE_THROUGH = 0x00000008,
            CREATE_HARDLINK = 0x00000010,
            FAIL_IF_NOT_TRACKABLE = 0x00000020,
        }

        /// <summary>
        /// Header of a reparse buffer with a GUID and no data payload. Field order and sizes must
        /// match the native layout, because Marshal.StructureToPtr copies it field by field into
        /// unmanaged memory.
        /// </summary>
        struct REPARSE_GUID_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public Guid ReparseGuid;
        }

        /// <summary>
        /// Filled by FindFirstFileW and FindNextFileW. The fixed-size strings hold 260 and 14
        /// characters, and dwFileAttributes is typed as System.IO.FileAttributes so the listing
        /// code can test FileAttributes.Directory directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        struct WIN32_FIND_DATA
        {
            public System.IO.FileAttributes dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)]
            public string cAlternateFileName;
        }
    }
}
