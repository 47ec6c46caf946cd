using System.Collections.Generic;

namespace Plugin.App.Modules.IikoPluginFiles.Interfaces
{
    /// <summary>
    /// Builds the temporary files sent as task attachments: zips of plugin folders and copies of
    /// log files.
    /// </summary>
    public interface IIikoPluginFilesExportService
    {
        /// <summary>
        /// Zips the directory's contents into a temporary file and returns its path.
        /// </summary>
        string ExportDirectoryToZip(string exportName, string directoryPath);

        /// <summary>
        /// Zips the given subdirectories of <paramref name="rootPath"/>, each under its own name in
        /// the archive, into a temporary file and returns its path.
        /// </summary>
        string ExportSubdirectoriesToZip(string exportName, string rootPath, IReadOnlyList<string> subdirectories);

        /// <summary>
        /// Copies one log file (which its writer may hold open) to a temporary path and returns it;
        /// a missing file throws.
        /// </summary>
        string CreateLogFileCopy(string logsFolder, string fileName);

        /// <summary>
        /// Deletes the file; does nothing for a null or empty path or a missing file.
        /// </summary>
        void DeleteIfExists(string? path);
    }
}
