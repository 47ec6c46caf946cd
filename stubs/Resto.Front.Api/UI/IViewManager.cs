// Stand-in for the iikoFront plug-in API: the view manager handed to a plug-ins menu callback.
namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The host's UI for the user who pressed a plug-ins menu button.
    /// </summary>
    public interface IViewManager
    {
        /// <summary>True when the current user has administrator rights.</summary>
        bool IsCurrentUserAdministrator { get; }
    }
}
