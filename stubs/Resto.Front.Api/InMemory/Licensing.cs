// Stand-in for iikoFront's licence check and the outcome of loading a plug-in.
namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The licence check. No licence can be obtained on this machine, so every module is refused;
    /// there is no key, setting or date that changes the answer.
    /// </summary>
    internal static class LicenseService
    {
        public static bool IsModuleLicensed(int moduleId) => false;
    }

    /// <summary>Outcome of <see cref="InMemoryHost.LoadPlugin"/>.</summary>
    public sealed class PluginLoadResult
    {
        internal PluginLoadResult(string entryTypeName, int? moduleId, IFrontPlugin plugin, string message)
        {
            EntryTypeName = entryTypeName;
            ModuleId = moduleId;
            Plugin = plugin;
            Message = message;
        }

        /// <summary>Full name of the entry class found, or null.</summary>
        public string EntryTypeName { get; }
        /// <summary>The licence module id of the entry class, or null.</summary>
        public int? ModuleId { get; }
        /// <summary>The created plug-in; null when it was not created.</summary>
        public IFrontPlugin Plugin { get; }
        /// <summary>What happened, for the console.</summary>
        public string Message { get; }
    }
}
