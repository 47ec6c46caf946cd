// Stand-in for iikoFront's start-up: creates the in-memory host, loads the plug-in assembly and checks its licence.
using System;
using System.IO;
using System.Reflection;
using Resto.Front.Api.InMemory;

namespace FrontHost
{
    /// <summary>
    /// Does iikoFront's part and no more: host, plug-in assembly, entry class, licence check.
    /// Usage: <c>mono FrontHost.exe [path/to/Plugin.dll]</c> (default: src/bin/Debug/net48/Plugin.dll).
    /// </summary>
    internal static class Program
    {
        private const string DefaultPluginPath = "src/bin/Debug/net48/Plugin.dll";

        private static int Main(string[] args)
        {
            var pluginPath = Path.GetFullPath(args.Length > 0 ? args[0] : DefaultPluginPath);
            if (!File.Exists(pluginPath))
            {
                Console.Error.WriteLine($"Plug-in assembly not found: {pluginPath}");
                return 1;
            }

            var root = Path.Combine(Path.GetTempPath(), "FrontHost-" + Guid.NewGuid().ToString("N"));
            var pluginsRoot = Directory.CreateDirectory(Path.Combine(root, "Plugins")).FullName;
            var logsFolder = Directory.CreateDirectory(Path.Combine(root, "Logs")).FullName;
            try
            {
                using (var host = new InMemoryHost(pluginsRoot, logsFolder))
                {
                    Console.WriteLine($"Loading {pluginPath}");
                    var result = host.LoadPlugin(Assembly.LoadFrom(pluginPath));
                    Console.WriteLine(result.Message);
                    return result.EntryTypeName != null && result.ModuleId != null ? 0 : 1;
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
