// Stand-in for the iikoFront plug-in API: the static context through which the host hands its services to a plug-in.
namespace Resto.Front.Api
{
    /// <summary>
    /// Services of the running host. The host fills them before it creates the plug-in's entry class.
    /// </summary>
    public static class PluginContext
    {
        /// <summary>Operations on orders, kitchen orders, printers and the plug-ins menu.</summary>
        public static IOperationService Operations { get; set; }

        /// <summary>Change notifications of the host.</summary>
        public static INotificationService Notifications { get; set; }

        /// <summary>Paths and other integration data of the host.</summary>
        public static IPluginIntegrationService Integration { get; set; }
    }
}
