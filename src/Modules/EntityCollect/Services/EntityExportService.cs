using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using Plugin.App.Modules.EntityCollect.Helpers;
using Plugin.App.Modules.EntityCollect.Interfaces;
using Resto.Front.Api.Data.Common;
using Serilog;

namespace Plugin.App.Modules.EntityCollect.Services
{
    /// <inheritdoc />
    public sealed class EntityExportService : IEntityExportService
    {
        private readonly ILogger _logger;

        /// <summary>Сервис экспорта JSON-выгрузок сущностей.</summary>
        public EntityExportService(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public string ExportToZip(string exportName, object? result)
        {
            // A millisecond timestamp keeps repeated exports under the same name apart, for
            // example EntityCollect_Orders_20240101_120000123.
            string safeName = $"EntityCollect_{exportName}_{DateTime.Now:yyyyMMdd_HHmmssfff}";
            string tempFolder = Path.Combine(Path.GetTempPath(), safeName);
            Directory.CreateDirectory(tempFolder);

            try
            {
                WriteResult(tempFolder, result);

                // The zip sits next to the work folder, not inside it. CreateFromDirectory would
                // fail if the target already existed, so any stale file is removed first.
                string zipPath = tempFolder + ".zip";
                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // The final false leaves out the folder name itself, so the entries sit at the
                // archive root.
                ZipFile.CreateFromDirectory(tempFolder, zipPath, CompressionLevel.Optimal, false);

                FileInfo zipInfo = new FileInfo(zipPath);
                _logger.Information(
                    "EntityCollect export created: {ExportName}, path: {ZipPath}, size: {SizeKb:F2} KB",
                    exportName,
                    zipInfo.FullName,
                    zipInfo.Length / 1024.0);

                return zipPath;
            }
            finally
            {
                // Only the temporary folder is removed here. The zip is returned, and the caller
                // owns it and must delete it.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }
        }

        /// <inheritdoc />
        public void DeleteIfExists(string filePath)
        {
            // Null and empty paths are ignored, so callers can pass a path that was never
            // assigned.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Layout depends on the result. Null becomes result.json holding null, a byte array
        /// becomes result.bin, and a string becomes result.txt. A non-dictionary sequence gives one
        /// file per item, or [] when it is empty. Anything else, dictionaries included, becomes a
        /// single result.json.
        /// </summary>
        private static void WriteResult(string workDirectory, object? result)
        {
            if (result == null)
            {
                File.WriteAllText(Path.Combine(workDirectory, "result.json"), "null", Encoding.UTF8);
                return;
            }

            if (result is byte[] bytes)
            {
                File.WriteAllBytes(Path.Combine(workDirectory, "result.bin"), bytes);
                return;
            }

            if (result is string textSingle)
            {
                File.WriteAllText(Path.Combine(workDirectory, "result.txt"), textSingle, Encoding.UTF8);
                return;
            }

            // Dictionaries are excluded so that they serialise as one JSON object instead of being
            // split into key-value pair files.
            if (result is IEnumerable enumerable and not IDictionary)
            {
                int index = 0;
                bool hasItems = false;

                foreach (object? item in enumerable)
                {
                    hasItems = true;
                    string fileName = BuildItemFileName(item, index);
                    string filePath = Path.Combine(workDirectory, fileName);
                    WriteSingleItem(filePath, item);
                    index++;
                }

                if (!hasItems)
                    File.WriteAllText(Path.Combine(workDirectory, "result.json"), "[]", Encoding.UTF8);

                return;
            }

            WriteSingleItem(Path.Combine(workDirectory, "result.json"), result);
        }

        private static void WriteSingleItem(string filePath, object? item)
        {
            if (item is byte[] bytes)
            {
                File.WriteAllBytes(filePath, bytes);
                return;
            }

            string json = EntityJsonSerializer.Serialize(item);
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// The index prefix keeps names unique and ordered even when two items have the same Id or
        /// type, for example 0003_IOrder.json.
        /// </summary>
        private static string BuildItemFileName(object? item, int index)
        {
            if (item is IEntity entity)
                return $"{index:D4}_{entity.Id}.json";

            if (item != null)
                return $"{index:D4}_{item.GetType().Name}.json";

            return $"{index:D4}.json";
        }
    }
}
