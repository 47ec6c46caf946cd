using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>
    /// Gives the plug-in's views one plain look: larger text and spaced controls for a touch
    /// screen. Has no fields, so it is created under Mono too.
    /// </summary>
    public class ResourceService
    {
        /// <summary>
        /// Merges the plug-in theme into a view's resources; call it after InitializeComponent.
        /// </summary>
        public void SetTheme(ResourceDictionary resources)
        {
            resources?.MergedDictionaries.Add(CreateTheme());
        }

        /// <summary>
        /// Implicit styles for the controls the views use.
        /// </summary>
        private static ResourceDictionary CreateTheme()
        {
            var theme = new ResourceDictionary();
            theme[typeof(TextBlock)] = CreateStyle(typeof(TextBlock), new Thickness(4));
            theme[typeof(Button)] = CreateStyle(typeof(Button), new Thickness(4),
                new Setter(FrameworkElement.MinWidthProperty, 90.0),
                new Setter(FrameworkElement.MinHeightProperty, 40.0),
                new Setter(Control.PaddingProperty, new Thickness(10, 4, 10, 4)));
            theme[typeof(CheckBox)] = CreateStyle(typeof(CheckBox), new Thickness(4),
                new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            theme[typeof(TextBox)] = CreateStyle(typeof(TextBox), new Thickness(4),
                new Setter(FrameworkElement.MinWidthProperty, 120.0));
            return theme;
        }

        private static Style CreateStyle(Type targetType, Thickness margin, params Setter[] setters)
        {
            var style = new Style(targetType);
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 16.0));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, margin));
            foreach (var setter in setters)
            {
                style.Setters.Add(setter);
            }
            return style;
        }
    }
}
