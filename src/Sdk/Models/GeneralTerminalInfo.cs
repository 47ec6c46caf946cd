using System;

namespace Plugin.Sdk.Models
{
    /// <summary>
    /// The terminal the plug-in runs on and the folder that keeps its configuration files.
    /// </summary>
    public class GeneralTerminalInfo
    {
        /// <summary>Host terminal id (empty when the host has none).</summary>
        public Guid TerminalId { get; set; }

        /// <summary>Id of the host terminal's group (empty when the host has none).</summary>
        public Guid TerminalsGroupId { get; set; }

        /// <summary>Folder of the plug-in's configuration files.</summary>
        public string ConfigFolderPath { get; set; }
    }
}
