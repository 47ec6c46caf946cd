/*
 * Builds the texts for a routed screen telling the user that an order is already placed, and
 * closes its window on command. The constructor stores the order number and cells, derives the
 * message, box, cells and hint texts once through BuildDisplayData, then creates CloseCommand and
 * a subscription that logs its exceptions. BuildDisplayData runs only from the constructor, so
 * later changes to OrderNumber do not update MessageText. Close runs on the host window's
 * dispatcher, closes the view and then disposes the logging subscription.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Collections.Generic;
using Plugin.App.Models.Placement;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    public class AlreadyPlacedViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        /// <summary>
        /// Holds the subscription to CloseCommand errors; Close disposes it.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;

        public AlreadyPlacedViewModel(
            ILogger logger,
            IScreen screen,
            string orderNumber,
            List<PlacementCell> placementCells)
        {
            _logger = logger;
            HostScreen = screen;

            OrderNumber = orderNumber;
            // A null list becomes an empty one, so the empty-input branch of BuildDisplayData
            // handles it.
            PlacementCells = placementCells ?? new List<PlacementCell>();

            // Must come after OrderNumber and PlacementCells are assigned, because it reads both.
            BuildDisplayData();

            CloseCommand = ReactiveCommand.Create(Close);

            var disposables = new CompositeDisposable();
            disposables.Add(CloseCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, "Ошибка при закрытии окна 'Заказ уже размещен'");
            }));
            _disposables = disposables;
        }

        [Reactive] public string OrderNumber { get; set; }
        public List<PlacementCell> PlacementCells { get; }

        [Reactive] public string MessageText { get; set; }
        [Reactive] public string BoxText { get; set; }
        [Reactive] public string CellsText { get; set; }
        [Reactive] public string HintText { get; set; }

        /// <summary>
        /// Reads the dispatcher of the window held by the host screen; Close uses it to run on that
        /// window's UI thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;
        public string UrlPathSegment { get; } = nameof(AlreadyPlacedViewModel);
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        private void BuildDisplayData()
        {

            // Сообщение
            MessageText = $"Заказ №{OrderNumber} уже размещен";
            HintText = "Положите собранные позиции на уже выданные подносы";

            // Данные о размещении
            if (PlacementCells == null || PlacementCells.Count == 0)
            {
                // With no cells, dashes stand in for the box and cell numbers.
                BoxText = $"В боксе №-";
                CellsText = $"В ячейках -";
                return;
            }

            // Группировка по шкафу
            var grouped = PlacementCells
                .OrderBy(c => c.CabinetNum)
                .ThenBy(c => c.Num)
                .GroupBy(c => c.CabinetNum)
                .ToList();

            // Sorting by cabinet and then by cell number before grouping keeps groups in cabinet
            // order and cell numbers ascending within each group; cells (cabinet 2, num 5), (1,
            // 3), (1, 1) give two groups, so BoxText is "Боксов: 2" and CellsText is "Бокс №1: №1,
            // №3; Бокс №2: №5".
            if (grouped.Count == 1)
            {
                var cab = grouped[0].Key;
                var numbers = string.Join(", ", grouped[0].Select(c => $"№{c.Num}"));
                BoxText = $"В боксе №{cab}";
                CellsText = $"В ячейках {numbers}";
            }
            else
            {
                // На нескольких шкафах: собираем строки по каждому шкафу
                BoxText = $"Боксов: {grouped.Count}";
                // Each cabinet becomes its own "Бокс №N: ..." segment, and the segments are joined
                // with semicolons.
                CellsText = string.Join("; ", grouped.Select(g =>
                    $"{$"Бокс №{g.Key}: {string.Join(", ", g.Select(c => $"№{c.Num}"))}"}"));
            }
        }

        private void Close()
        {
            // Invoke blocks until the close and the disposal have run on the window's UI thread.
            Dispatcher.Invoke(() =>
            {
                (HostScreen as AppRouterScreen).View.Close();
                // Disposed only after the window has closed, so an error while closing still reaches
                // the command's error logging.
                _disposables.Dispose();
            });
        }
    }
}
