using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api;

namespace Plugin.App.Modules.IikoPluginFiles.Helpers
{
    /// <summary>
    /// Folders of the front and checks of the names a remote task asks for. The checks are the only
    /// guard against reading outside those folders.
    /// </summary>
    public static class IikoPathsHelper
    {
        /// <summary>
        /// The folder that holds the plugins and their configuration folders.
        /// </summary>
        public static string GetPluginsRootPath(IPluginIntegrationService integrationService)
        {
            if (integrationService == null) throw new ArgumentNullException(nameof(integrationService));

            return RequirePath(integrationService.GetPluginsRootPath(), "Папка плагинов не задана");
        }

        /// <summary>
        /// The front's logs folder.
        /// </summary>
        public static string GetIikoLogsFolderPath(IPluginIntegrationService integrationService)
        {
            if (integrationService == null) throw new ArgumentNullException(nameof(integrationService));

            return RequirePath(integrationService.GetLogsFolderPath(), "Папка логов iikoFront не задана");
        }

        /// <summary>
        /// Trims the names and drops blanks and duplicates; an empty list when nothing was asked for.
        /// </summary>
        public static IReadOnlyList<string> NormalizeDirectoryNames(IEnumerable<string>? names)
        {
            if (names == null)
            {
                return Array.Empty<string>();
            }

            return names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Names of the subdirectories of the plugins root, sorted.
        /// </summary>
        public static IReadOnlyList<string> GetConfigDirectoryNames(string pluginsPath)
        {
            return Directory.GetDirectories(pluginsPath)
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Maps the names to existing subdirectories of <paramref name="root"/>. Throws when a name
        /// is not a plain directory name (a path, "..") or no such subdirectory exists.
        /// </summary>
        public static IReadOnlyList<string> ResolveConfigDirectoryNames(string root, IReadOnlyList<string> names)
        {
            var rootFullPath = Path.GetFullPath(root);
            var resolved = new List<string>();
            var rejected = new List<string>();

            foreach (var name in names ?? Array.Empty<string>())
            {
                if (!IsPlainName(name))
                {
                    rejected.Add(name);
                    continue;
                }

                // A plain name cannot leave the root, so only its existence is left to check.
                if (!Directory.Exists(Path.Combine(rootFullPath, name)))
                {
                    rejected.Add(name);
                    continue;
                }

                resolved.Add(name);
            }

            if (rejected.Count > 0)
            {
                throw new ArgumentException($"Неизвестные или недопустимые папки: {string.Join(", ", rejected)}", nameof(names));
            }

            return resolved;
        }

        /// <summary>
        /// Returns the bare file name; throws on null, blank, a directory separator or "..".
        /// </summary>
        public static string ValidateLogFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("Имя файла лога не задано", nameof(fileName));
            }

            if (!IsPlainName(fileName))
            {
                throw new ArgumentException($"Недопустимое имя файла лога: {fileName}", nameof(fileName));
            }

            return fileName;
        }

        /// <summary>
        /// A single path segment: no separators of either platform, no drive colon, no "..",
        /// nothing rooted, no invalid characters.
        /// </summary>
        private static bool IsPlainName(string? name)
        {
            return !string.IsNullOrWhiteSpace(name)
                   && name != "."
                   && !name.Contains("..")
                   && name.IndexOfAny(new[] { '/', '\\', ':', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0
                   && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && !Path.IsPathRooted(name);
        }

        private static string RequirePath(string path, string error)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException(error);
            }

            return path;
        }
    }
}
