using System.IO;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Provides an interface for files to be sent from a sender
    /// </summary>
    /// <remarks>
    /// This interface has been defined to allow the client and
    /// server (i.e. Agent and Core) use a common syntax for sending
    /// files.
    /// </remarks>
    public interface IFileSender
    {
        /// <summary>
        /// Check if the given filename exists on the remote (or local) server.
        /// </summary>
        /// <param name="remoteFileName">Name of the remote file.</param>
        bool ExistsFile(string remoteFileName);

        /// <summary>
        /// Check if the given directory name exists on the remote (or local) server.
        /// </summary>
        /// <param name="remoteDirectoryName">Name of the directory.</param>
        bool ExistsDirectory(string remoteDirectoryName);

        /// <summary>
        /// Gets the name of the short directory.
        /// </summary>
        /// <param name="remoteDirectoryName">Name of the directory.</param>
        string DirectoryShortName(string remoteDirectoryName);

        /// <summary>
        /// Gets the file stream with the remote file name.
        /// </summary>
        /// <param name="remoteFileName">The remote file name.</param>
        FileStream GetStream(string remoteFileName);

        /// <summary>
        /// Gets the file names in the remote directory name.
        /// </summary>
        /// <param name="remoteDirectoryName">Name of the directory.</param>
        string[] GetFiles(string remoteDirectoryName);

        /// <summary>
        /// Gets the directory names in remote directory name.
        /// </summary>
        /// <param name="remoteDirectoryName">Name of the directory.</param>
        string[] GetDirectories(string remoteDirectoryName);
    }
}
