using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
    /// <summary>
    /// Checks on the host's view manager.
    /// </summary>
    public static class ViewManagerExtensions
    {
        /// <summary>
        /// True only when the current user has administrator rights on the host; false for a null
        /// view manager.
        /// </summary>
        public static bool CheckAdminPermission(this IViewManager vm)
        {
            return vm != null && vm.IsCurrentUserAdministrator;
        }
    }
}
