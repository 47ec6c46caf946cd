/*
 * Lowercase string tags for three order types: restaurant, pickup and delivery.
 */
namespace Plugin.App.OrderSnapshotLivestate.Models
{
    public static class OrderSnapshotOrderTypes
    {
        public const string Restaurant = "restaurant";
        public const string Pickup = "pickup";
        public const string Delivery = "delivery";
    }
}
