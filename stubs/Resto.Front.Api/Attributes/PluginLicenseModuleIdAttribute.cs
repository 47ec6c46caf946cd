// Stand-in for the iikoFront plug-in API: the licence module id of a plug-in entry class.
using System;

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The licence module the host checks before it creates the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>Creates the attribute.</summary>
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        /// <summary>The licence module id.</summary>
        public int ModuleId { get; }
    }
}
