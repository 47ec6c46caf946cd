/*
 * Plugs FrontPlugin and GeneralConstantsService into the SDK's WPF entry-point base class. It
 * supplies a bare Serilog logger configuration and passes container pre-building straight to the
 * base class.
 */
using System.Reflection;
using Autofac;
using Resto.Front.Api.Attributes;
using Plugin.Sdk;
using Plugin.App;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Serilog;
using Serilog.Events;

// ReSharper disable once CheckNamespace

namespace Plugin
{
    [PluginLicenseModuleId(21016318)]
    public sealed class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService>
    {
        protected override LoggerConfiguration GetLoggerConfiguration()
        {
            // The returned configuration sets no sinks or minimum level of its own.
            return new LoggerConfiguration();
        }
        
        public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            return base.PreBuild(builder, assembly);
        }
    }
}
