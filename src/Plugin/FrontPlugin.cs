/*
 * Registers the plugin's services in the Autofac container. These are the orders livestate client
 * options, one shared livestate client, HTTP clients, one shared LazyCache cache, and whatever
 * OrderSnapshotLivestateModule adds. GetTags returns an empty set, and Run and Stop do nothing, so
 * all behaviour comes from what the container builds and creates.
 */
using System.Collections.Generic;
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using Autofac;
using System.Net.Http;
using Clients.Orders.Livestate;
using Clients.Orders.Livestate.Models;
using LazyCache;
using Plugin.App;
using Plugin.App.OrderSnapshotLivestate;
using Plugin.App.Services;
using Plugin.App.Workers;
using Plugin.Sdk.Services;

// ReSharper disable once CheckNamespace

namespace Plugin
{
    public class FrontPlugin : IFrontPlugin
    {
        private const string OrdersLivestateServer = "http://203.0.113.10:30000";

        public Dictionary<string, string> GetTags(IComponentContext context)
        {
            return new Dictionary<string, string>();
        }

        public void Configuration(ContainerBuilder builder)
        {
            // Clients resolving OrdersLivestateClientOptions get ORDERS_LIVESTATE_SERVER, or else the
            // fixed server address, rebuilt on each resolve.
            builder.Register(_ => new OrdersLivestateClientOptions
                    {
                        Server = System.Environment.GetEnvironmentVariable("ORDERS_LIVESTATE_SERVER") ?? OrdersLivestateServer
                    }).AsSelf();
            builder.RegisterType<OrdersLivestateClient>().As<Clients.Orders.Livestate.Interfaces.IOrdersLivestateClient>().SingleInstance();
            // No lifetime is set, so each resolve gets a new HttpClient, unlike the
            // single-instance livestate client and cache.
            builder.Register(c => new HttpClient()).As<HttpClient>();
            builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();
            // The module adds its own registrations to this same builder, after the shared client
            // and cache.
            OrderSnapshotLivestateModule.Register(builder);
        }

        /// <summary>
        /// Left empty: nothing is started or subscribed here.
        /// </summary>
        public void Run(IContainer container, System.Reactive.Disposables.CompositeDisposable subscription)
        {
        }

        public void Stop(IContainer container)
        {

        }
    }
}
