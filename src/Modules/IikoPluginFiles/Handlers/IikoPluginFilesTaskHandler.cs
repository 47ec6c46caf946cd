using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.App.Modules.IikoPluginFiles.Helpers;
using Plugin.App.Modules.IikoPluginFiles.Interfaces;
using Plugin.App.Modules.IikoPluginFiles.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.Modules.IikoPluginFiles.Handlers
{
    /// <summary>
    /// Because of the Precreation attribute the handler must subscribe in its constructor. All six
    /// remote task names are registered there, and each one maps to a private handler below.
    /// </summary>
    [Precreation]
    public sealed class IikoPluginFilesTaskHandler : IEventsHandler
    {
        /// <summary>
        /// The updater log folder is a fixed machine path. The front-office logs folder, by
        /// contrast, is resolved at runtime through the integration service.
        /// </summary>
        private const string UpdaterLogsFolderPath = "C:\\ProgramData\\VersionControl\\UpdateSystem\\logs";

        private readonly ITerminalService _terminalService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly IIikoPluginFilesExportService _exportService;
        private readonly ILogger _logger;

        public IikoPluginFilesTaskHandler(
            ITerminalService terminalService,
            IPluginIntegrationService integrationService,
            IIikoPluginFilesExportService exportService,
            ILogger logger)
        {
            _terminalService = terminalService;
            _integrationService = integrationService;
            _exportService = exportService;
            _logger = logger;

            // The get_configs payload can carry a list of directory names. An empty or missing
            // list exports the whole plugins root.
            _terminalService.SubscribeTaskCreated<IikoConfigsTaskPayload>(
                "iiko_plugin_files_get_configs",
                OnGetConfigs);

            // The listing tasks take an untyped object payload because they read nothing from it.
            _terminalService.SubscribeTaskCreated<object>(
                "iiko_plugin_files_list_config_directories",
                OnListConfigDirectories);

            _terminalService.SubscribeTaskCreated<object>(
                "iiko_plugin_files_iiko_log_file_names",
                OnIikoLogFileNames);

            _terminalService.SubscribeTaskCreated<object>(
                "iiko_plugin_files_updater_log_file_names",
                OnUpdaterLogFileNames);

            // Both log-loading tasks share LoadLogTaskPayload and differ only in the folder they
            // read from.
            _terminalService.SubscribeTaskCreated<LoadLogTaskPayload>(
                "iiko_plugin_files_load_iiko_log",
                OnLoadIikoLog);

            _terminalService.SubscribeTaskCreated<LoadLogTaskPayload>(
                "iiko_plugin_files_load_updater_log",
                OnLoadUpdaterLog);
        }

        /// <summary>
        /// Completes the task with a zip attachment. The zip is deleted in finally whether the call
        /// succeeds or fails, so it must not be needed after TaskCompleteAsync returns.
        /// </summary>
        private void OnGetConfigs(TerminalTask<IikoConfigsTaskPayload> task)
        {
            // This starts as null so that finally can pass it to DeleteIfExists even when the
            // export throws before a path exists.
            string? zipPath = null;

            try
            {
                string pluginsPath = IikoPathsHelper.GetPluginsRootPath(_integrationService);
                IReadOnlyList<string> selectedDirectories = IikoPathsHelper.NormalizeDirectoryNames(task.Payload?.Directories);
                // Zero selected names means everything under the plugins root. Any other count
                // exports only the resolved subdirectories.
                zipPath = selectedDirectories.Count == 0
                    ? _exportService.ExportDirectoryToZip("GetConfigs", pluginsPath)
                    : ExportSelectedConfigDirectories(pluginsPath, selectedDirectories);

                // The code blocks with Wait so the attachment is still on disk while the
                // completion is being sent. Returning early would let finally delete it first.
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    new { },
                    attachment: zipPath).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "IikoPluginFiles failed for get_configs");
                // Failures are logged and then reported back with the exception as the payload, so
                // the remote caller always gets a completion.
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Failed,
                    payload: ex).Wait();
            }
            finally
            {
                _exportService.DeleteIfExists(zipPath);
            }
        }

        /// <summary>
        /// Returns the plugins root path together with its config directory names, so the caller
        /// can choose names for get_configs.
        /// </summary>
        private void OnListConfigDirectories(TerminalTask<object> task)
        {
            try
            {
                string pluginsPath = IikoPathsHelper.GetPluginsRootPath(_integrationService);
                IReadOnlyList<string> directories = IikoPathsHelper.GetConfigDirectoryNames(pluginsPath);

                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    new
                    {
                        SourcePath = pluginsPath,
                        Directories = directories
                    }).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "IikoPluginFiles failed for list_config_directories");
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Failed,
                    payload: ex).Wait();
            }
        }

        /// <summary>
        /// Names are resolved against the plugins root before export, and only the resolved
        /// directories go into the zip.
        /// </summary>
        private string ExportSelectedConfigDirectories(string pluginsRootPath, IReadOnlyList<string> directoryNames)
        {
            IReadOnlyList<string> resolvedDirectories =
                IikoPathsHelper.ResolveConfigDirectoryNames(pluginsRootPath, directoryNames);

            return _exportService.ExportSubdirectoriesToZip(
                "GetConfigs",
                pluginsRootPath,
                resolvedDirectories);
        }

        private void OnIikoLogFileNames(TerminalTask<object> task)
        {
            try
            {
                string logsFolder = IikoPathsHelper.GetIikoLogsFolderPath(_integrationService);
                object result = ListLogFiles(logsFolder);

                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    result).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "IikoPluginFiles failed for iiko_log_file_names");
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Failed,
                    payload: ex).Wait();
            }
        }

        private void OnUpdaterLogFileNames(TerminalTask<object> task)
        {
            try
            {
                // If the fixed updater folder is missing, ListLogFiles gives an empty list rather
                // than an error.
                object result = ListLogFiles(UpdaterLogsFolderPath);

                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    result).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "IikoPluginFiles failed for updater_log_file_names");
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Failed,
                    payload: ex).Wait();
            }
        }

        /// <summary>
        /// The front-office logs folder is resolved inside the try in LoadLogAttachment, so a
        /// failed lookup ends the task as Failed.
        /// </summary>
        private void OnLoadIikoLog(TerminalTask<LoadLogTaskPayload> task)
        {
            LoadLogAttachment(
                task,
                () => IikoPathsHelper.GetIikoLogsFolderPath(_integrationService),
                "load_iiko_log");
        }

        private void OnLoadUpdaterLog(TerminalTask<LoadLogTaskPayload> task)
        {
            LoadLogAttachment(
                task,
                () => UpdaterLogsFolderPath,
                "load_updater_log");
        }

        /// <summary>
        /// The file name is validated first, and the service then builds a temporary copy for the
        /// attachment. That copy is removed in finally once completion has been sent or has failed.
        /// </summary>
        private void LoadLogAttachment(TerminalTask<LoadLogTaskPayload> task, Func<string> getLogsFolder, string operationName)
        {
            string? tempFilePath = null;

            try
            {
                string fileName = IikoPathsHelper.ValidateLogFileName(task.Payload?.FileName);
                tempFilePath = _exportService.CreateLogFileCopy(getLogsFolder(), fileName);

                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    new { },
                    attachment: tempFilePath).Wait();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "IikoPluginFiles failed for {OperationName}", operationName);
                _terminalService.TaskCompleteAsync(
                    task.Id,
                    TerminalTaskStatus.Failed,
                    payload: ex).Wait();
            }
            finally
            {
                _exportService.DeleteIfExists(tempFilePath);
            }
        }

        /// <summary>
        /// A missing folder gives an empty sequence. Otherwise the result has one entry per file,
        /// newest creation time first, materialised with ToList so the timestamps are read only
        /// once.
        /// </summary>
        private static IEnumerable<object> ListLogFiles(string logsFolder)
        {
            if (!Directory.Exists(logsFolder))
            {
                return Array.Empty<object>();
            }

            return Directory
                .EnumerateFiles(logsFolder)
                .Select(item =>
                {
                    FileInfo fileInfo = new FileInfo(item);
                    return new
                    {
                        FileName = Path.GetFileName(item),
                        fileInfo.Length,
                        CreationTime = File.GetCreationTime(item),
                        LastAccessTime = File.GetLastAccessTime(item),
                        LastWriteTime = File.GetLastWriteTime(item)
                    };
                })
                .OrderByDescending(item => item.CreationTime)
                .Cast<object>()
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}
