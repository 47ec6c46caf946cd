using System.Collections.Generic;

namespace Plugin.App.Modules.IikoPluginFiles.Models
{
    /// <summary>
    /// Payload of the get_configs task.
    /// </summary>
    public sealed class IikoConfigsTaskPayload
    {
        /// <summary>
        /// Names of the plugins root's subdirectories to export; missing or empty exports the
        /// whole root.
        /// </summary>
        public List<string>? Directories { get; set; }
    }
}
