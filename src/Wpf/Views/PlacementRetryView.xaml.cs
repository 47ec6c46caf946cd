using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    public partial class PlacementRetryView : UserControl, IViewFor<PlacementRetryViewModel>
    {
        /// <summary>
        /// Dependency property holding the view model for IViewFor.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(PlacementRetryViewModel), typeof(PlacementRetryView));

        public PlacementRetryView()
        {
            // No bindings or theming are set up here, so the retry and cancel buttons stay unbound
            // by this code.
            InitializeComponent();
        }

        public PlacementRetryViewModel ViewModel
        {
            get => (PlacementRetryViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => this.ViewModel;
            set => this.ViewModel = (PlacementRetryViewModel)value;
        }
    }
}
