// Stands in for ReactiveUI.WPF's activation (its ActivationForViewFetcher), which is not served:
// WPF views get WhenActivated from their Loaded and Unloaded events.
using System;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI
{
    /// <summary>
    /// Tells ReactiveUI when a WPF view is active: activated on Loaded, deactivated on Unloaded.
    /// Registered at start as Splat's <see cref="IActivationForViewFetcher"/>.
    /// </summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        /// <inheritdoc />
        public int GetAffinityForView(Type view)
        {
            return typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;
        }

        /// <inheritdoc />
        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement element)
            {
                return Observable.Empty<bool>();
            }

            var loaded = Observable.FromEvent<RoutedEventHandler, bool>(
                handler => (_, _) => handler(true),
                h => element.Loaded += h,
                h => element.Loaded -= h);
            var unloaded = Observable.FromEvent<RoutedEventHandler, bool>(
                handler => (_, _) => handler(false),
                h => element.Unloaded += h,
                h => element.Unloaded -= h);

            // A view that is already loaded counts as active at once.
            return loaded.Merge(unloaded)
                .StartWith(element.IsLoaded)
                .DistinctUntilChanged();
        }
    }
}
