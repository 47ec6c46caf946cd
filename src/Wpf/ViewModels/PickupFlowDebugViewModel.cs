/*
 * Runs a debug series of the pickup flow from a small window. The operator enters an iteration
 * count, and StartAsync clamps it and passes it, with a progress reporter and a cancellation
 * token, to the injected delegate. ApplyProgress turns each progress report into the phase and
 * statistics texts. IsRunning and _runCts are the shared run state: IsRunning disables the start
 * command and switches the secondary button between cancel and stop, while _runCts exists only for
 * the duration of one run. The window closes itself when a run finishes or fails, but stays open
 * after a stop; the secondary button then closes it.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Plugin.App.Wpf.Logger;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Окно управления отладкой размещения.
    /// </summary>
    public class PickupFlowDebugViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Inclusive bounds that StartAsync applies to the parsed count; numbers outside them are
        /// clamped rather than rejected, while text that does not parse is rejected.
        /// </summary>
        private const int MinIterations = 1;

        private const int MaxIterations = 100;

        private readonly ILogger _logger;
        /// <summary>
        /// Receives the iteration count, a progress reporter and the run's token; it should throw
        /// OperationCanceledException when stopped, so StartAsync treats the end as a stop rather
        /// than an error.
        /// </summary>
        private readonly Func<int, IProgress<PickupFlowDebugRunProgress>, CancellationToken, Task> _onRunRequested;
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Non-null only between the start of a run and its finally block; CancelOrAbort reads it
        /// to stop the run.
        /// </summary>
        private CancellationTokenSource _runCts;

        public PickupFlowDebugViewModel(
            ILogger logger,
            IScreen screen,
            Func<int, IProgress<PickupFlowDebugRunProgress>, CancellationToken, Task> onRunRequested)
        {
            _logger = logger;
            // The delegate is required and is checked here, so a missing one fails at construction
            // instead of on the first start.
            _onRunRequested = onRunRequested ?? throw new ArgumentNullException(nameof(onRunRequested));

            HostScreen = screen;

            // Default count shown in the input box before the operator types anything.
            IterationsText = "5";
            StatusMessage = string.Empty;
            RunPhaseText = string.Empty;
            RunStatsText = string.Empty;

            SecondaryButtonLegend = "ОТМЕНА";

            // Enabled only while IsRunning is false, so a second run cannot replace _runCts while
            // the first is in progress.
            StartCommand = ReactiveCommand.CreateFromTask(
                StartAsync,
                this.WhenAnyValue(x => x.IsRunning).Select(busy => !busy));

            // Always enabled, because it has to work during a run in order to stop it.
            CancelCommand = ReactiveCommand.Create(CancelOrAbort);

            _disposables.Add(StartCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, "Ошибка в команде старта отладки размещения")));

            _disposables.Add(CancelCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, "Ошибка при кнопке отмены/стоп окна отладки размещения")));
            // WhenAnyValue emits the current value on subscription, so the label is correct from
            // the start and flips back after every run.
            _disposables.Add(this.WhenAnyValue(x => x.IsRunning)
                .Subscribe(running =>
                {
                    SecondaryButtonLegend = running ? "СТОП" : "ОТМЕНА";
                }));
        }

        [Reactive]
        public string IterationsText { get; set; }

        [Reactive]
        public string StatusMessage { get; set; }

        [Reactive]
        public bool IsRunning { get; set; }

        /// <summary>
        /// Что сейчас происходит (подсказка для оператора).
        /// </summary>
        [Reactive]
        public string RunPhaseText { get; set; }

        /// <summary>
        /// Счётчики текущего/всего цикла и диагностика.
        /// </summary>
        [Reactive]
        public string RunStatsText { get; set; }

        /// <summary>
        /// Подпись соседней с запуском кнопки (до/после старта).
        /// </summary>
        [Reactive]
        public string SecondaryButtonLegend { get; set; }

        /// <summary>
        /// Requires HostScreen to be an AppRouterScreen whose View is a Window; Close relies on the
        /// same cast.
        /// </summary>
        public Dispatcher Dispatcher => ((Window)(HostScreen as AppRouterScreen).View).Dispatcher;

        /// <inheritdoc />
        public string UrlPathSegment => nameof(PickupFlowDebugViewModel);

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> StartCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        private async Task StartAsync()
        {
            StatusMessage = string.Empty;
            RunPhaseText = "Подготовка к запуску…";
            RunStatsText = string.Empty;

            // Text such as "abc", an empty box, or a number too large for int fails here; the run
            // does not start and the window stays open.
            if (!int.TryParse(IterationsText?.Trim(), out var iterations))
            {
                StatusMessage =
                    $"Введите целое число от {MinIterations} до {MaxIterations}.";
                RunPhaseText = string.Empty;
                return;
            }

            // Example: "0" or "-3" becomes 1, and "250" becomes 100.
            if (iterations < MinIterations)
            {
                iterations = MinIterations;
            }

            if (iterations > MaxIterations)
            {
                iterations = MaxIterations;
            }

            _runCts = new CancellationTokenSource();
            IsRunning = true;
            bool cancelled = false;

            try
            {
                // Progress<T> posts each report to the synchronization context captured here, so
                // ApplyProgress sets the bound properties on that context rather than on the
                // delegate's thread.
                var progress = new Progress<PickupFlowDebugRunProgress>(ApplyProgress);
                // Resuming on the captured context keeps the property updates and Close in the
                // catch and finally blocks on that context.
                await _onRunRequested(iterations, progress, _runCts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Marking the stop keeps the window open in finally, so the stop message stays
                // visible.
                cancelled = true;
                RunPhaseText = "Остановлено по кнопке «СТОП».";
            }
            catch (Exception ex)
            {
                // The error is handled here and not rethrown, so StartCommand.ThrownExceptions
                // does not see it; the status text is set, but the window then closes in finally.
                _logger.Error(
                    ex,
                    "Ошибка при выполнении отладки размещения из окна управления");

                StatusMessage = "Ошибка выполнения — см. лог.";
            }
            finally
            {
                // Clearing IsRunning re-enables StartCommand and switches the secondary button
                // back to ОТМЕНА.
                IsRunning = false;
                _runCts?.Dispose();
                _runCts = null;

                if (!cancelled)
                {
                    Close();
                }
            }
        }

        private void ApplyProgress(PickupFlowDebugRunProgress p)
        {
            if (p == null)
            {
                return;
            }

            RunPhaseText = p.PhaseCaption ?? string.Empty;

            // With TotalCycles 10 and CycleIndex 3, 10 - 3 + 1 = 8 cycles remain counting the
            // current one, and 3 - 1 = 2 are fully done; Math.Max keeps both from going negative
            // when the index is zero or past the total.
            int cyclesStillToReachEnd = Math.Max(0, p.TotalCycles - p.CycleIndex + 1);
            int cyclesFullyDoneSoFar = Math.Max(0, p.CycleIndex - 1);

            RunStatsText =
                $"Циклов полностью пройдено: {cyclesFullyDoneSoFar} из {p.TotalCycles}. " +
                $"До конца серии осталось циклов (включая текущий): {cyclesStillToReachEnd}. " +
                $"Заказов создано: {p.OrdersCreatedSoFar}. " +
                $"Полных успехов (размещение записано): {p.FullSuccessSoFar}.";
        }

        private void CancelOrAbort()
        {
            // During a run the button only requests cancellation and returns; the delegate has to
            // observe the token, and the window stays open until the next click closes it.
            if (IsRunning)
            {
                _runCts?.Cancel();
                return;
            }

            Close();
        }

        /// <summary>
        /// Закрытие хоста
        /// </summary>
        private void Close()
        {
            // Closing on the window's dispatcher thread; disposal after it ends the caption
            // subscription and error logging.
            Dispatcher.Invoke(() =>
            {
                ((Window)(HostScreen as AppRouterScreen).View).Close();
                // Disposed only after the window has closed, so an error while closing still reaches
                // the command's error logging.
                _disposables.Dispose();
            });
        }
    }
}
