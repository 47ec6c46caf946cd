/*
 * String tags naming which kind of object changed: an order or a kitchen order.
 */
namespace Plugin.App.OrderSnapshotLivestate.Models
{
    public static class OrderChangeSources
    {
        public const string Order = "IOrder";
        public const string KitchenOrder = "IKitchenOrder";
    }
}
