/*
 * Four snake-case status strings, declared from sent through ready for cooking and cooking started
 * to cooking completed.
 */
namespace Plugin.App.OrderSnapshotLivestate.Models
{
    public static class OrderSnapshotStatuses
    {
        public const string Sent = "sent";
        public const string ReadyForCooking = "ready_for_cooking";
        public const string CookingStarted = "cooking_started";
        public const string CookingCompleted = "cooking_completed";
    }
}
