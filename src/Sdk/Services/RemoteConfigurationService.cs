using System;
using System.IO;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Models;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Keeps a configuration as a JSON file in the plug-in's configuration folder. Every Get returns
    /// an independent copy, so an edited copy changes nothing until it is saved.
    /// </summary>
    public abstract class RemoteConfigurationService<T> where T : class
    {
        private readonly ITerminalService _terminalService;
        private readonly GeneralTerminalInfo _generalTerminal;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        protected RemoteConfigurationService(ITerminalService terminalService, GeneralTerminalInfo generalTerminal,
            IAppCache appCache, ILogger logger)
        {
            _terminalService = terminalService;
            _generalTerminal = generalTerminal;
            _appCache = appCache;
            _logger = logger;
        }

        /// <summary>Name of the configuration file.</summary>
        protected abstract string ConfigFileName { get; }

        /// <summary>The configuration used while no file is saved.</summary>
        protected abstract T GetDefaultConfig();

        private string ConfigFilePath => Path.Combine(_generalTerminal.ConfigFolderPath, ConfigFileName);

        /// <summary>
        /// The saved configuration, or the default one when no readable file exists; a new copy on
        /// each call.
        /// </summary>
        public T Get()
        {
            var json = _appCache.GetOrAdd(ConfigFilePath, ReadFile);
            if (json != null)
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(json) ?? GetDefaultConfig();
                }
                catch (JsonException ex)
                {
                    _logger.Error(ex, "Не удалось прочитать конфигурацию {File}, используется конфигурация по умолчанию", ConfigFilePath);
                }
            }

            return GetDefaultConfig();
        }

        /// <summary>
        /// Writes the configuration to its file and refreshes the cache; throws when the file cannot
        /// be written.
        /// </summary>
        public void Save(T config)
        {
            var json = JsonConvert.SerializeObject(config, Formatting.Indented);
            Directory.CreateDirectory(_generalTerminal.ConfigFolderPath);
            File.WriteAllText(ConfigFilePath, json);
            _appCache.Add(ConfigFilePath, json);
            _logger.Information("Конфигурация сохранена в {File}", ConfigFilePath);
        }

        private string ReadFile()
        {
            try
            {
                return File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath) : null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Не удалось прочитать файл конфигурации {File}", ConfigFilePath);
                return null;
            }
        }
    }
}
