using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Threading;
using Serilog;
using Plugin.App.Models.Placement;
using Plugin.App.Wpf.Views;
using Plugin.App.Wpf.Logger;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Plugin.Sdk.Wpf.Views;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// ViewModel для окна подсказки о размещении заказа
    /// </summary>
    public class PlacementHintViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;

        public PlacementHintViewModel(
            ILogger logger,
            IScreen screen,
            string orderNumber,
            List<PlacementCell> placementCells)
        {
            _logger = logger;
            HostScreen = screen;
            OrderNumber = orderNumber;
            // A null cell list becomes empty, so the display shows box 0 and no cells rather than
            // failing.
            PlacementCells = placementCells ?? new List<PlacementCell>();

            // Инициализация свойств для отображения
            InitializeDisplayProperties();

            // Команда закрытия
            CloseCommand = ReactiveCommand.Create(Close);

            // Обработка исключений
            _disposables = new CompositeDisposable();
            _disposables.Add(CloseCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, "Ошибка при закрытии окна размещения");
                }));
        }

        #region Свойства

        /// <summary>
        /// Номер заказа
        /// </summary>
        [Reactive]
        public string OrderNumber { get; set; }

        /// <summary>
        /// Список ячеек для размещения
        /// </summary>
        public List<PlacementCell> PlacementCells { get; }

        /// <summary>
        /// Номер бокса (используется первый бокс из списка ячеек)
        /// </summary>
        [Reactive]
        public int BoxNumber { get; set; }

        /// <summary>
        /// Список номеров ячеек в боксе (через запятую)
        /// </summary>
        [Reactive]
        public string CellNumbersText { get; set; }

        public Dispatcher Dispatcher => ((Window)(HostScreen as AppRouterScreen).View).Dispatcher;

        /// <inheritdoc />
        public string UrlPathSegment => nameof(PlacementHintViewModel);

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        #endregion

        #region Методы

        private void InitializeDisplayProperties()
        {
            // Box 0 with empty text means there is no placement; the null check cannot be true,
            // because the constructor always sets a list.
            if (PlacementCells == null || PlacementCells.Count == 0)
            {
                BoxNumber = 0;
                CellNumbersText = string.Empty;
                return;
            }

            // Получаем номер бокса из первой ячейки (предполагаем, что все ячейки в одном боксе)
            BoxNumber = PlacementCells[0].CabinetNum;

            // Проверяем, что все ячейки в одном боксе
            var boxNumbers = PlacementCells.Select(c => c.CabinetNum).Distinct().ToList();
            // Cells in several boxes are only logged; the window still shows just the first cell's
            // box, so any cells in other boxes still appear in the list under that box.
            if (boxNumbers.Count > 1)
            {
                _logger.Warning("Обнаружены ячейки в разных боксах для заказа {OrderNumber}. Боксы: {Boxes}. Используется первый бокс: {BoxNumber}",
                    OrderNumber, string.Join(", ", boxNumbers), BoxNumber);
            }

            // Формируем список номеров ячеек
            var cellNumbers = PlacementCells
                .OrderBy(c => c.Num)
                .Select(c => $"№{c.Num}")
                .ToList();

            CellNumbersText = string.Join(", ", cellNumbers);
        }

        /// <summary>
        /// Закрытие хоста
        /// </summary>
        private void Close()
        {
            // Closing has to happen on the window's thread.
            Dispatcher.Invoke(() =>
            {
                ((Window)(HostScreen as AppRouterScreen).View).Close();
                // Disposed only after the window has closed, so an error while closing still reaches
                // the command's error logging.
                _disposables.Dispose();
            });
        }

        #endregion
    }
}
