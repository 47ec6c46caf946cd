/*
 * Shows a list of overdue orders and lets the operator mark each one as removed or as issued, then
 * close the window. The constructor wraps every incoming OverdueOrderInfo in an
 * OverdueOrderItemViewModel. Each marking command reports the order's id through the matching
 * injected callback and then drops the row from Orders. Close runs on the window's dispatcher and
 * disposes the error-logging subscriptions, so command errors after it are no longer logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Threading;
using Serilog;
using Plugin.App.Models;
using Plugin.App.Wpf.Views;
using Plugin.App.Wpf.Logger;
using ReactiveUI;
using Plugin.Sdk.Wpf.Views;
using Plugin.Sdk.Wpf.ViewModels;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// ViewModel для окна просроченных заказов
    /// </summary>
    public class OverdueOrdersViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Holds the three ThrownExceptions subscriptions; it is disposed only in Close.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        /// <summary>
        /// Both callbacks may be null; the marking methods then only log and remove the row.
        /// </summary>
        private readonly Action<Guid> _onOrderRemoved;
        private readonly Action<Guid> _onOrderIssued;

        public OverdueOrdersViewModel(
            ILogger logger,
            IScreen screen,
            List<OverdueOrderInfo> overdueOrders,
            Action<Guid> onOrderRemoved,
            Action<Guid> onOrderIssued)
        {
            _logger = logger;
            _onOrderRemoved = onOrderRemoved;
            _onOrderIssued = onOrderIssued;
            HostScreen = screen;

            // Инициализируем коллекцию заказов
            Orders = new ObservableCollection<OverdueOrderItemViewModel>();
            // A null list yields an empty window instead of an exception, and rows keep the order
            // of the incoming list.
            foreach (var order in overdueOrders ?? new List<OverdueOrderInfo>())
            {
                Orders.Add(new OverdueOrderItemViewModel(order));
            }

            // Команды для кнопок
            MarkAsRemovedCommand = ReactiveCommand.Create<OverdueOrderItemViewModel>(MarkAsRemoved);
            // No canExecute observable is given, so both marking commands stay enabled even when
            // Orders is empty; the row to mark arrives as the command parameter.
            MarkAsIssuedCommand = ReactiveCommand.Create<OverdueOrderItemViewModel>(MarkAsIssued);
            ContinueCommand = ReactiveCommand.Create(Continue);

            // Обработка исключений
            _disposables = new CompositeDisposable();
            // Subscribing to ThrownExceptions keeps a failing command from passing its exception
            // to ReactiveUI's default handler; here it is only logged and the window stays open.
            _disposables.Add(MarkAsRemovedCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, "Ошибка при отметке заказа как убран");
                }));

            _disposables.Add(MarkAsIssuedCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, "Ошибка при отметке заказа как выдан");
                }));

            _disposables.Add(ContinueCommand.ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, "Ошибка при продолжении");
                }));
        }

        #region Свойства

        /// <summary>
        /// Коллекция просроченных заказов
        /// </summary>
        public ObservableCollection<OverdueOrderItemViewModel> Orders { get; }

        /// <summary>
        /// Диспетчер UI потока
        /// </summary>
        public Dispatcher Dispatcher => ((Window)(HostScreen as AppRouterScreen).View).Dispatcher;

        /// <summary>
        /// Путь к сегменту URL
        /// </summary>
        public string UrlPathSegment => "OverdueOrdersViewModel";

        /// <summary>
        /// Хост экрана
        /// </summary>
        public IScreen HostScreen { get; }

        /// <summary>
        /// The parameter is the row to mark; MarkAsRemoved ignores a null parameter.
        /// </summary>
        public ReactiveCommand<OverdueOrderItemViewModel, Unit> MarkAsRemovedCommand { get; }

        public ReactiveCommand<OverdueOrderItemViewModel, Unit> MarkAsIssuedCommand { get; }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }
        #endregion

        #region Методы

        private void MarkAsRemoved(OverdueOrderItemViewModel orderItem)
        {
            if (orderItem == null)
                return;

            _logger.Information("Заказ {OrderNumber} отмечен как убран (перевод в статус Подано)", orderItem.OrderNumber);
            // The callback runs before the row is removed, so if it throws, the row stays in the
            // list and the exception goes to the command's error log.
            _onOrderRemoved?.Invoke(orderItem.OrderId);
            // Removing a row that is not in Orders leaves the collection unchanged.
            Orders.Remove(orderItem);
        }

        private void MarkAsIssued(OverdueOrderItemViewModel orderItem)
        {
            if (orderItem == null)
                return;

            _logger.Information("Заказ {OrderNumber} отмечен как выдан (перевод в статус Подано)", orderItem.OrderNumber);
            // Same order as MarkAsRemoved: the issued callback runs first, then the row is
            // removed, so a failing callback leaves the row visible.
            _onOrderIssued?.Invoke(orderItem.OrderId);
            Orders.Remove(orderItem);
        }

        private void Continue()
        {
            // Closing does not check whether rows remain; unmarked orders are left without any
            // callback.
            Close();
        }

        /// <summary>
        /// Закрытие хоста
        /// </summary>
        private void Close()
        {
            // Invoke blocks until the window has closed on its own thread, so the call works from
            // the command's thread as well as from the UI thread.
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
