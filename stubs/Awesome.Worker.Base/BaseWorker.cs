// Stand-in for the Awesome.Worker.Base library: a periodic background worker.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// After <see cref="Start"/> calls <see cref="Elapsed"/> every interval on a thread-pool thread.
    /// A tick due while the previous one runs is skipped; an exception is logged and the next tick
    /// still comes. <see cref="Dispose"/> stops the timer and waits for a running tick.
    /// </summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly object _sync = new object();
        private readonly object _tickLock = new object();
        private Timer _timer;
        private volatile bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
        }

        protected ILogger Logger { get; }

        /// <summary>
        /// Starts ticking; the first tick comes after one interval. A second call does nothing.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_disposed || _timer != null)
                {
                    return;
                }

                _timer = new Timer(OnTimer, null, _interval, _interval);
            }

            Logger.Information("Worker {WorkerName} запущен, интервал {Interval}", _name, _interval);
        }

        /// <summary>
        /// One tick of work.
        /// </summary>
        public abstract void Elapsed();

        /// <summary>
        /// Stops the timer and waits for a running tick to end. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            Timer timer;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                timer = _timer;
                _timer = null;
            }

            timer?.Dispose();
            // Waits for a running tick (re-entrant when called from Elapsed itself).
            lock (_tickLock)
            {
            }

            Logger.Information("Worker {WorkerName} остановлен", _name);
        }

        private void OnTimer(object state)
        {
            if (!Monitor.TryEnter(_tickLock))
            {
                Logger.Debug("Worker {WorkerName}: предыдущий тик ещё выполняется, тик пропущен", _name);
                return;
            }

            try
            {
                if (!_disposed)
                {
                    Elapsed();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Worker {WorkerName}: ошибка в тике", _name);
            }
            finally
            {
                Monitor.Exit(_tickLock);
            }
        }
    }
}
