using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows.Threading;

namespace Plugin.Sdk
{
    /// <summary>
    /// Rx scheduler that runs work on the UI dispatcher thread; delayed work waits on a timer and is
    /// then posted to the dispatcher. Rx's own DispatcherScheduler is not used: it calls Dispatcher
    /// overloads that Mono's WindowsBase does not implement, and the start must run there too.
    /// </summary>
    internal sealed class UiDispatcherScheduler : LocalScheduler
    {
        private readonly Dispatcher _dispatcher;

        public UiDispatcherScheduler(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <inheritdoc />
        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var work = new SingleAssignmentDisposable();
            Timer timer = null;

            void Post() => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!work.IsDisposed)
                {
                    work.Disposable = action(this, state);
                }
            }));

            var due = Scheduler.Normalize(dueTime);
            if (due == TimeSpan.Zero)
            {
                Post();
            }
            else
            {
                timer = new Timer(_ => Post(), null, due, Timeout.InfiniteTimeSpan);
            }

            return new CompositeDisposable(work, Disposable.Create(() => timer?.Dispose()));
        }
    }
}
