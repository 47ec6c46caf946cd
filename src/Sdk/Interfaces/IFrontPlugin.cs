using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// The plug-in's part of the start: its own registrations and the hooks the SDK calls after the
    /// container is built and when it is stopped.
    /// </summary>
    public interface IFrontPlugin
    {
        /// <summary>Tags attached to the plug-in's log events.</summary>
        Dictionary<string, string> GetTags(IComponentContext context);

        /// <summary>Adds the plug-in's registrations after the SDK's scan, so they win.</summary>
        void Configuration(ContainerBuilder builder);

        /// <summary>Called once the container is built and the precreated classes exist.</summary>
        void Run(IContainer container, CompositeDisposable subscription);

        /// <summary>Called first when the plug-in is stopped.</summary>
        void Stop(IContainer container);
    }
}
