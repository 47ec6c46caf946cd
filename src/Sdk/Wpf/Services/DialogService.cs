using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.Interfaces;
using Serilog;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>
    /// Shows notifications as a small modal window on the UI dispatcher. Holds only the dispatcher
    /// and the logger, so it is created under Mono too; there the WPF call fails and is logged.
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly Dispatcher _dispatcher;
        private readonly ILogger _logger;

        public DialogService(Dispatcher dispatcher, ILogger logger)
        {
            _dispatcher = dispatcher;
            _logger = logger;
        }

        /// <inheritdoc />
        public void ShowNotification(string title, string message, string buttonText)
        {
            _logger.Information("Уведомление «{Title:l}»: {Message}", title, message);
            try
            {
                // This overload is the one Mono's WindowsBase implements as well.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        ShowMessageWindow(title, message, buttonText);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Не удалось показать уведомление «{Title:l}»", title);
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Не удалось передать уведомление «{Title:l}» в UI-поток", title);
            }
        }

        /// <summary>
        /// The only WPF code of the service: kept apart (and never inlined) so that a missing WPF
        /// fails at this call and not in the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowMessageWindow(string title, string message, string buttonText)
        {
            var button = new Button
            {
                Content = buttonText,
                IsDefault = true,
                IsCancel = true,
                MinWidth = 100,
                Margin = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480,
                Margin = new Thickness(12, 12, 12, 0),
                FontSize = 16
            });
            panel.Children.Add(button);

            var window = new Window
            {
                Title = title,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            button.Click += (_, _) => window.Close();
            window.ShowDialog();
        }
    }
}
