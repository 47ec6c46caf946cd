using System.Windows;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Views
{
    /// <summary>
    /// A non-modal window that hosts one ReactiveUI view as its content.
    /// </summary>
    public class DialogWindow : Window, IHostWindow
    {
        /// <summary>
        /// Creates the window sized to its content, centred and above the front's window.
        /// </summary>
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            MinWidth = 300;
            MaxHeight = SystemParameters.WorkArea.Height;
        }
    }
}
