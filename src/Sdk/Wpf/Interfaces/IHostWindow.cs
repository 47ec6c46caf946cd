using System;
using System.Windows.Threading;

namespace Plugin.Sdk.Wpf.Interfaces
{
    /// <summary>
    /// The window behind <see cref="Plugin.Sdk.Wpf.ViewModels.AppRouterScreen.View"/>. Only
    /// WindowsBase types appear here, so the screen and the view models load under Mono; the real
    /// implementation is <see cref="Plugin.Sdk.Wpf.Views.DialogWindow"/>.
    /// </summary>
    public interface IHostWindow
    {
        /// <summary>
        /// The dispatcher of the thread that owns the window.
        /// </summary>
        Dispatcher Dispatcher { get; }

        /// <summary>
        /// Raised once the window has closed, by its own close button as well.
        /// </summary>
        event EventHandler Closed;

        /// <summary>
        /// Closes the window; call it on the window's own thread.
        /// </summary>
        void Close();
    }
}
