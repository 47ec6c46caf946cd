/*
 * Shows every order type reported by the operation service as a checkbox, pre-checked when its ID
 * is already in the config's ignore list. A DynamicData pipeline keeps a bindable copy of the
 * source list sorted by name for the view. Save turns the checked items into the new ignore list
 * on the caller's config, persists it through the configuration service, notifies the callback and
 * closes the window. Command errors are logged until Close disposes those subscriptions.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Serilog;

using Plugin.App.Wpf.Models;

namespace Plugin.App.Wpf.ViewModels
{
	public class OrderTypeIgnoreConfigurationViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly RemoteConfigurationService<OrderPickupConfig> _configurationService;
		private readonly CompositeDisposable _disposables;
		private readonly IOperationService _operationService;
		private readonly ILogger _logger;
		private readonly Action<OrderPickupConfig> _onConfigSaved;
		private readonly OrderPickupConfig _originalConfig;

		[Reactive]
		public string NewSourceText { get; set; }
		[Reactive]
		public SourceList<OrderTypeCheckboxModel> OrderTypeList { get; set; }
		[Reactive]
		public IObservableCollection<OrderTypeCheckboxModel> OrderTypeListBindable { get; set; }
		
		public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

		public OrderTypeIgnoreConfigurationViewModel(
			ILogger logger,
			IScreen screen,
			IOperationService operationService,
			RemoteConfigurationService<OrderPickupConfig> configurationService,
			OrderPickupConfig config,
			Action<OrderPickupConfig> onConfigSaved)
		{
			_logger = logger;
			_onConfigSaved = onConfigSaved;
			_operationService = operationService;
			_configurationService = configurationService;
			
			_originalConfig = config ?? throw new ArgumentNullException(nameof(config));
			
			HostScreen = screen;

			NewSourceText = string.Empty;
			OrderTypeList = new SourceList<OrderTypeCheckboxModel>();
			OrderTypeListBindable = new ObservableCollectionExtended<OrderTypeCheckboxModel>();
			
			// The pipeline is connected before AddRange so the initial items flow into the
			// bindable collection. When one change set exceeds 25 changes, the bound collection is
			// reset instead of being updated item by item.
			OrderTypeList
				.Connect()
				.Sort(SortExpressionComparer<OrderTypeCheckboxModel>.Ascending(prodGroup => prodGroup.Name))
				.Bind(OrderTypeListBindable, 25)
				.Subscribe();
			
			// Selected means the order type is ignored, so each checkbox's starting state mirrors
			// the saved ignore list.
			OrderTypeList.AddRange(
				_operationService.GetOrderTypes().Select(x =>
					new OrderTypeCheckboxModel
					{
						Id = x.Id,
						Name = x.Name,
						Selected = _originalConfig.OrderTypeIgnoreIds.Contains(x.Id)
					}));
			
			SaveCommand = ReactiveCommand.Create(Save);
			CloseCommand = ReactiveCommand.Create(Close);

			var disposables = new CompositeDisposable();
			disposables.Add(
				SaveCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при сохранении конфигурации")
				));
			disposables.Add(
				CloseCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при закрытии окна")
				));

			_disposables = disposables;
		}

		public string UrlPathSegment => "OrderTypeIgnoreConfigurationViewModel";
		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> SaveCommand { get; }
		public ReactiveCommand<Unit, Unit> CloseCommand { get; }

		private void Save()
		{
			// IDs come from the unsorted source list, not the name-sorted view. Leaving everything
			// unchecked stores an empty list, so no order type is ignored.
			_originalConfig.OrderTypeIgnoreIds = OrderTypeList.Items.Where(x=>x.Selected).Select(x=>x.Id).ToList();
			
			// The config is persisted before the callback runs, so the callback sees an already
			// saved instance.
			_configurationService.Save(_originalConfig);
			_onConfigSaved?.Invoke(_originalConfig);
			
			Close();
		}

		private void Close()
		{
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
