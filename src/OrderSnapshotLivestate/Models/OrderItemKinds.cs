/*
 * Lowercase string tags that tell product items apart from compound items.
 */
namespace Plugin.App.OrderSnapshotLivestate.Models
{
    public static class OrderItemKinds
    {
        public const string Product = "product";
        public const string Compound = "compound";
    }
}
