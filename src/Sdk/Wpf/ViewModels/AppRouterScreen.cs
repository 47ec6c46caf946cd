using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
    /// <summary>
    /// The screen of one dialog window: view models close their dialog through <see cref="View"/>.
    /// </summary>
    public class AppRouterScreen : IScreen
    {
        /// <summary>
        /// Creates the screen for a window that is already created.
        /// </summary>
        public AppRouterScreen(IHostWindow? view)
        {
            View = view;
            Router = new RoutingState();
        }

        /// <inheritdoc />
        public RoutingState Router { get; }

        /// <summary>
        /// The window hosting the dialog (a <see cref="System.Windows.Window"/> at run time).
        /// </summary>
        public IHostWindow? View { get; }
    }
}
