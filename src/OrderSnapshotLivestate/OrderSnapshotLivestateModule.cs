/*
 * Registers the order snapshot services with an Autofac container builder, each as a single
 * instance, so the container creates each type once and hands that same object to all its
 * consumers. Register must run before the builder's container is built, or the registrations will
 * not take effect.
 */
using Autofac;
using Plugin.App.OrderSnapshotLivestate.Interfaces;
using Plugin.App.OrderSnapshotLivestate.Services;

namespace Plugin.App.OrderSnapshotLivestate;

public static class OrderSnapshotLivestateModule
{
    public static void Register(ContainerBuilder builder)
    {
        builder.RegisterType<MainTerminalGuard>()
               .As<IMainTerminalGuard>()
               .SingleInstance();

        builder.RegisterType<TerminalIdentityProvider>()
               .As<ITerminalIdentityProvider>()
               .SingleInstance();

        // Registered without As, so this type resolves only by its concrete class, not through an
        // interface.
        builder.RegisterType<OrderItemsMapper>().SingleInstance();
        builder.RegisterType<PickupCellsMapper>().As<IPickupCellsMapper>().SingleInstance();
        builder.RegisterType<LoyaltyContextMapper>().As<ILoyaltyContextMapper>().SingleInstance();
        builder.RegisterType<OrderCoreMapper>().SingleInstance();
        builder.RegisterType<OrderSnapshotBuilder>().As<IOrderSnapshotBuilder>().SingleInstance();
        builder.RegisterType<OrderStatusResolver>().As<IOrderStatusResolver>().SingleInstance();
        builder.RegisterType<OrderSnapshotSectionsPayloadBuilder>().SingleInstance();
        builder.RegisterType<OrderSnapshotPublisher>().As<IOrderSnapshotPublisher>().SingleInstance();

        builder.RegisterType<OrderSnapshotProcessingCoordinator>()
               .As<IOrderSnapshotProcessingCoordinator>()
               .SingleInstance();
    }
}
