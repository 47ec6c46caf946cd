namespace Plugin.App.Modules.IikoPluginFiles.Models
{
    /// <summary>
    /// Payload of the load_iiko_log and load_updater_log tasks.
    /// </summary>
    public sealed class LoadLogTaskPayload
    {
        /// <summary>
        /// Bare name of the log file inside the logs folder.
        /// </summary>
        public string? FileName { get; set; }
    }
}
