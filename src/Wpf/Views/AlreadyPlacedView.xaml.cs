/*
 * WPF user control that shows an AlreadyPlacedViewModel and exposes it through a dependency
 * property and the non-generic IViewFor interface used by ReactiveUI. The constructor loads the
 * XAML, registers an empty activation block and applies the theme to its own resources when Splat
 * resolves a ResourceService.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    public partial class AlreadyPlacedView : UserControl, IViewFor<AlreadyPlacedViewModel>
    {
        public AlreadyPlacedView()
        {
            InitializeComponent();
            
            this.WhenActivated(disposable =>
            {
            });

            // Применение стилей/тем при наличии сервиса ресурсов
            if (Splat.Locator.Current?.GetService<Plugin.Sdk.Wpf.Services.ResourceService>() is { } resourceService)
            {
                resourceService.SetTheme(Resources);
            }
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(AlreadyPlacedViewModel), typeof(AlreadyPlacedView));

        public AlreadyPlacedViewModel ViewModel
        {
            get => (AlreadyPlacedViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws InvalidCastException for an object of any other type, while null
            // passes through.
            set => ViewModel = (AlreadyPlacedViewModel)value;
        }
    }
}
