/*
 * Builds the temporary attachments for the plugin-file tasks: zip archives of one directory or of
 * chosen subdirectories, and copies of single log files. Both zip exports go through WriteZip,
 * which creates a uniquely named archive in the temp folder and hands the open ZipArchive to a
 * callback that walks the directories with AddDirectory. When writing fails, the partial output is
 * deleted through DeleteIfExists and the exception is rethrown, so a returned path always points
 * to a finished file. Returned files are not deleted here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Plugin.App.Modules.IikoPluginFiles.Interfaces;
using Serilog;

namespace Plugin.App.Modules.IikoPluginFiles.Services
{
    /// <summary>
    /// Writes the attachments of the plugin-file tasks into the temp folder. Source files are
    /// opened with FileShare.ReadWrite, so files their writers hold open (logs) can still be read.
    /// </summary>
    public sealed class IikoPluginFilesExportService : IIikoPluginFilesExportService
    {
        private readonly ILogger _logger;

        public IikoPluginFilesExportService(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public string ExportDirectoryToZip(string exportName, string directoryPath)
        {
            // The check runs before WriteZip creates anything, so a missing directory throws
            // without leaving an empty archive behind.
            RequireDirectory(directoryPath);

            // The empty prefix puts the contents at the archive root. An empty directory yields an
            // archive with no entries.
            return WriteZip(exportName, archive => AddDirectory(archive, directoryPath, string.Empty));
        }

        /// <inheritdoc />
        public string ExportSubdirectoriesToZip(string exportName, string rootPath, IReadOnlyList<string> subdirectories)
        {
            RequireDirectory(rootPath);

            return WriteZip(exportName, archive =>
            {
                // A null list still produces a valid archive, just an empty one.
                foreach (var subdirectory in subdirectories ?? Array.Empty<string>())
                {
                    var path = Path.Combine(rootPath, subdirectory);
                    // A missing subdirectory throws inside the callback, so WriteZip deletes the
                    // partly written archive and rethrows.
                    RequireDirectory(path);
                    // Trimming keeps GetFileName from returning "" on a trailing separator. For
                    // example, root "C:\Plugins" and name "Conf\" give "C:\Plugins\Conf\", which
                    // trims to "C:\Plugins\Conf" and gives the prefix "Conf/".
                    AddDirectory(archive, path, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + "/");
                }
            });
        }

        /// <inheritdoc />
        public string CreateLogFileCopy(string logsFolder, string fileName)
        {
            var sourcePath = Path.Combine(logsFolder, fileName);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException($"Файл лога не найден: {sourcePath}", sourcePath);
            }

            // The GUID sits between the name and the extension, so repeated copies of one log
            // never collide: "front.log" becomes "front_<32 hex digits>.log".
            var copyPath = Path.Combine(
                Path.GetTempPath(),
                $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}{Path.GetExtension(fileName)}");

            try
            {
                // The target uses CreateNew, which throws rather than overwriting an existing
                // file.
                using (var source = OpenShared(sourcePath))
                using (var target = new FileStream(copyPath, FileMode.CreateNew, FileAccess.Write))
                {
                    source.CopyTo(target);
                }
            }
            catch
            {
                // Removes a partial copy. The bare throw keeps the original exception and its
                // stack.
                DeleteIfExists(copyPath);
                throw;
            }

            _logger.Information("Создана копия лога {Source} → {Copy}", sourcePath, copyPath);
            return copyPath;
        }

        /// <inheritdoc />
        public void DeleteIfExists(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Called from finally blocks: a failure is only logged, so it cannot hide the
            // original outcome.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Не удалось удалить временный файл {Path}", path);
            }
        }

        private string WriteZip(string exportName, Action<ZipArchive> fill)
        {
            // The name has the form "<exportName>_yyyyMMdd_HHmmss_<guid>.zip" in local time. A
            // blank export name falls back to "export".
            var zipPath = Path.Combine(
                Path.GetTempPath(),
                $"{(string.IsNullOrWhiteSpace(exportName) ? "export" : exportName)}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");

            try
            {
                // The archive is disposed inside the try. Its closing data is written before the
                // path is returned, and a failure while finishing still reaches the cleanup.
                using (var stream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    fill(archive);
                }
            }
            catch
            {
                DeleteIfExists(zipPath);
                throw;
            }

            _logger.Information("Создан архив {ExportName}: {ZipPath}", exportName, zipPath);
            return zipPath;
        }

        /// <summary>
        /// Adds the directory's files and subdirectories under <paramref name="prefix"/> ("" or
        /// "name/"). Entry names always use '/', whatever the platform's separator; empty
        /// directories get an entry of their own.
        /// </summary>
        private static void AddDirectory(ZipArchive archive, string directoryPath, string prefix)
        {
            var empty = true;

            foreach (var file in Directory.GetFiles(directoryPath))
            {
                empty = false;
                var entry = archive.CreateEntry(prefix + Path.GetFileName(file), CompressionLevel.Optimal);
                using (var source = OpenShared(file))
                using (var target = entry.Open())
                {
                    source.CopyTo(target);
                }
            }

            foreach (var subdirectory in Directory.GetDirectories(directoryPath))
            {
                empty = false;
                // Prefixes nest on recursion: "Conf/" then "Conf/Sub/".
                AddDirectory(archive, subdirectory, prefix + Path.GetFileName(subdirectory) + "/");
            }

            // The root call has the prefix "", which gets no entry. A nested empty folder gets a
            // "name/" entry so that it survives extraction.
            if (empty && prefix.Length > 0)
            {
                archive.CreateEntry(prefix);
            }
        }

        private static FileStream OpenShared(string path)
        {
            // FileShare.Delete also lets the writer delete or rename the file while it is being
            // read.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static void RequireDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"Папка не найдена: {path}");
            }
        }
    }
}
