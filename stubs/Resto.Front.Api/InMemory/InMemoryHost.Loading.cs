// Stand-in for iikoFront's plug-in loading: find the entry class, check its licence module, create it only if licensed.
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Attributes;

namespace Resto.Front.Api.InMemory
{
    public sealed partial class InMemoryHost
    {
        /// <summary>
        /// Loads a plug-in as iikoFront does: finds the public class implementing
        /// <see cref="IFrontPlugin"/>, reads its <see cref="PluginLicenseModuleIdAttribute"/> and asks
        /// the licence check. The entry class is created only for a licensed module, which the
        /// licence stand-in never grants.
        /// </summary>
        public PluginLoadResult LoadPlugin(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Under Mono, types that need WPF do not load; the entry class does not need it.
                types = e.Types.Where(t => t != null).ToArray();
            }

            // Matched by name, so an entry class bound to another load of this API assembly is found too.
            var entryType = types.FirstOrDefault(t => t.IsPublic && t.IsClass && !t.IsAbstract
                && t.GetInterfaces().Any(i => i.FullName == typeof(IFrontPlugin).FullName));
            if (entryType == null)
                return new PluginLoadResult(null, null, null, $"No public class implementing {typeof(IFrontPlugin).FullName} in {assembly.GetName().Name}.");

            var moduleAttribute = entryType.GetCustomAttributesData()
                .FirstOrDefault(a => a.AttributeType.FullName == typeof(PluginLicenseModuleIdAttribute).FullName);
            if (moduleAttribute == null)
                return new PluginLoadResult(entryType.FullName, null, null, $"Plug-in {entryType.FullName} has no licence module id; it was not created.");

            var moduleId = (int)moduleAttribute.ConstructorArguments[0].Value;
            if (!LicenseService.IsModuleLicensed(moduleId))
                return new PluginLoadResult(entryType.FullName, moduleId, null, $"Module {moduleId} is not licensed; plug-in {entryType.FullName} was not created.");

            var plugin = (IFrontPlugin)Activator.CreateInstance(entryType);
            _plugins.Add(plugin);
            return new PluginLoadResult(entryType.FullName, moduleId, plugin, $"Plug-in {entryType.FullName} (module {moduleId}) started.");
        }
    }
}
