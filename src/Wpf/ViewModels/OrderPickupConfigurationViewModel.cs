/*
 * Lets the user edit order pickup settings and writes them back into the config object the caller
 * passed in. The constructor copies the config's values into its own properties, replacing
 * out-of-range numbers, so edits stay local until Save copies them back, invokes the callback with
 * that same object and closes the window. The three sub-dialogs opened through the view service
 * work differently: their callbacks write their chosen IDs into the config as soon as they report
 * a save, without waiting for Save here. Every command's exceptions are logged through
 * subscriptions that Close disposes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.Placement;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
	public class OrderPickupConfigurationViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly CompositeDisposable _disposables;
		private readonly ILogger _logger;
		private readonly Action<OrderPickupConfig> _onConfigSaved;
		private readonly IViewService _viewService;
		/// <summary>
		/// The caller's own config instance, which is not copied: Save and the sub-dialog callbacks
		/// mutate it in place.
		/// </summary>
		private readonly OrderPickupConfig _originalConfig;

		private int _boxCount;
		private int _cellCountPerBox;
		private int _overdueDelayMinutes;
		private int _autoServeDelayMinutes;
		private int _traySelectionCloseDelaySeconds;

		public ObservableCollection<string> ProcessingSources { get; }
		[Reactive]
		public string NewSourceText { get; set; }
		[Reactive]
		public bool ProcessOrdersWithoutSource { get; set; }
		[Reactive]
		public bool ProcessHallOrders { get; set; }
		[Reactive]
		public bool CloseSelfDeliveryOnServed { get; set; }
		
		/// <summary>
		/// Values below 1 are clamped to 1, so a bound field that receives 0 or -5 stores 1. Change
		/// notification is raised only when the stored value actually changes. The other four
		/// numeric properties follow the same rule.
		/// </summary>
		public int BoxCount
		{
			get => _boxCount;
			set
			{
				var newValue = value < 1 ? 1 : value;
				if (_boxCount == newValue)
					return;
				_boxCount = newValue;
				this.RaisePropertyChanged(nameof(BoxCount));
			}
		}
		public int CellCountPerBox
		{
			get => _cellCountPerBox;
			set
			{
				var newValue = value < 1 ? 1 : value;
				if (_cellCountPerBox == newValue)
					return;
				_cellCountPerBox = newValue;
				this.RaisePropertyChanged(nameof(CellCountPerBox));
			}
		}
		
		public int OverdueDelayMinutes
		{
			get => _overdueDelayMinutes;
			set
			{
				var newValue = value < 1 ? 1 : value;
				if (_overdueDelayMinutes == newValue)
					return;
				_overdueDelayMinutes = newValue;
				this.RaisePropertyChanged(nameof(OverdueDelayMinutes));
			}
		}
		
		public int AutoServeDelayMinutes
		{
			get => _autoServeDelayMinutes;
			set
			{
				var newValue = value < 1 ? 1 : value;
				if (_autoServeDelayMinutes == newValue)
					return;
				_autoServeDelayMinutes = newValue;
				this.RaisePropertyChanged(nameof(AutoServeDelayMinutes));
			}
		}

		public int TraySelectionCloseDelaySeconds
		{
			get => _traySelectionCloseDelaySeconds;
			set
			{
				var newValue = value < 1 ? 1 : value;
				if (_traySelectionCloseDelaySeconds == newValue)
					return;
				_traySelectionCloseDelaySeconds = newValue;
				this.RaisePropertyChanged(nameof(TraySelectionCloseDelaySeconds));
			}
		}

		[Reactive]
		public string CloudApiLogin { get; set; }
		
		[Reactive]
		public string OrganizationId { get; set; }
		
		/// <summary>
		/// Requires HostScreen to be an AppRouterScreen that has a view. Close uses this dispatcher
		/// to run on that window's thread.
		/// </summary>
		public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

		public OrderPickupConfigurationViewModel(
			ILogger logger,
			IScreen screen,
			IViewService viewService,
			OrderPickupConfig config,
			Action<OrderPickupConfig> onConfigSaved)
		{
			_logger = logger;
			_onConfigSaved = onConfigSaved;
			_viewService = viewService;
			_originalConfig = config ?? throw new ArgumentNullException(nameof(config));
			HostScreen = screen;

			// The list is copied, so adding or removing sources does not touch the config until
			// Save. A null list starts as empty.
			ProcessingSources = new ObservableCollection<string>(config.ProcessingSources ?? new List<string>());
			ProcessOrdersWithoutSource = config.ProcessOrdersWithoutSource;
			ProcessHallOrders = config.ProcessHallOrders;
			CloseSelfDeliveryOnServed = config.CloseSelfDeliveryOnServed;
			BoxCount = config.BoxCount;
			CellCountPerBox = config.CellCountPerBox;
			// Non-positive stored delays get defaults before the setter's clamp applies. For
			// example, a stored 0 becomes 15 here, while BoxCount 0 only reaches 1 through its
			// setter.
			OverdueDelayMinutes = config.OverdueDelayMinutes <= 0 ? 15 : config.OverdueDelayMinutes;
			AutoServeDelayMinutes = config.AutoServeDelayMinutes <= 0 ? 15 : config.AutoServeDelayMinutes;
			TraySelectionCloseDelaySeconds = config.TraySelectionCloseDelaySeconds <= 0 ? 4 : config.TraySelectionCloseDelaySeconds;
			NewSourceText = string.Empty;

			CloudApiLogin = config.CloudApiLogin;
			OrganizationId = config.OrganizationId;
			
			// The add command is enabled only while NewSourceText contains a non-whitespace
			// character.
			AddSourceCommand = ReactiveCommand.Create(
				AddSource,
				this.WhenAnyValue(x => x.NewSourceText, text => !string.IsNullOrWhiteSpace(text)));

			RemoveSourceCommand = ReactiveCommand.Create<string>(RemoveSource);
			SaveCommand = ReactiveCommand.Create(Save);
			CloseCommand = ReactiveCommand.Create(Close);
			ShowCellsOverviewCommand = ReactiveCommand.Create(ShowCellsOverview);
			ShowOrderTypeIgnoreConfiguration = ReactiveCommand.Create(ShowOrderTypeIgnore);
			ShowBusinessLunchBoxConfiguration = ReactiveCommand.Create(ShowBusinessLunchBox);
			ShowCookingPlaceTypeConfiguration = ReactiveCommand.Create(ShowCookingPlaceType);

			// These subscriptions are collected so Close can dispose them together. Without them,
			// an exception in a command would go unlogged.
			var disposables = new CompositeDisposable();
			disposables.Add(
				AddSourceCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при добавлении источника")));
			disposables.Add(
				RemoveSourceCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при удалении источника")));
			disposables.Add(
				SaveCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при сохранении конфигурации")));
			disposables.Add(
				CloseCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при закрытии окна")));
			disposables.Add(
				ShowCellsOverviewCommand.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при открытии визуализации ячеек")));
			disposables.Add(
				ShowOrderTypeIgnoreConfiguration.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при открытии настройки игнорируемых типов заказов")));
			disposables.Add(
				ShowBusinessLunchBoxConfiguration.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при открытии настройки боксов бизнес-ланча")));
			disposables.Add(
				ShowCookingPlaceTypeConfiguration.ThrownExceptions.Subscribe(ex =>
					_logger.Error(ex, "Ошибка при открытии настройки мест приготовления")));

			_disposables = disposables;
		}

		public string UrlPathSegment => "OrderPickupConfigurationViewModel";
		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> AddSourceCommand { get; }
		public ReactiveCommand<string, Unit> RemoveSourceCommand { get; }
		public ReactiveCommand<Unit, Unit> SaveCommand { get; }
		public ReactiveCommand<Unit, Unit> CloseCommand { get; }
		public ReactiveCommand<Unit, Unit> ShowCellsOverviewCommand { get; }
		public ReactiveCommand<Unit, Unit> ShowOrderTypeIgnoreConfiguration { get; }
		public ReactiveCommand<Unit, Unit> ShowBusinessLunchBoxConfiguration { get; }
		public ReactiveCommand<Unit, Unit> ShowCookingPlaceTypeConfiguration { get; }

		private void AddSource()
		{
			// This guard covers direct calls that bypass the command's enabled check.
			if (string.IsNullOrWhiteSpace(NewSourceText))
				return;

			var source = NewSourceText.Trim();
			// Duplicates are checked case-insensitively after trimming. If "Kiosk" is listed,
			// typing " kiosk " adds nothing, and the text stays in the box because it is cleared
			// only on a successful add.
			if (!ProcessingSources.Contains(source, StringComparer.OrdinalIgnoreCase))
			{
				ProcessingSources.Add(source);
				NewSourceText = string.Empty;
			}
		}

		private void RemoveSource(string source)
		{
			if (string.IsNullOrEmpty(source))
				return;

			// The stored entry is found case-insensitively, so passing "kiosk" removes a stored
			// "Kiosk". Only the first match is removed, which is enough because AddSource keeps
			// entries unique.
			var toRemove = ProcessingSources.FirstOrDefault(s => string.Equals(s, source, StringComparison.OrdinalIgnoreCase));
			if (toRemove != null)
				ProcessingSources.Remove(toRemove);
		}

		private void Save()
		{
			// ToList gives the config its own list, detached from the bound ObservableCollection.
			_originalConfig.ProcessingSources = ProcessingSources.ToList();
			_originalConfig.ProcessOrdersWithoutSource = ProcessOrdersWithoutSource;
			_originalConfig.ProcessHallOrders = ProcessHallOrders;
			_originalConfig.CloseSelfDeliveryOnServed = CloseSelfDeliveryOnServed;
			_originalConfig.BoxCount = BoxCount;
			_originalConfig.CellCountPerBox = CellCountPerBox;
			_originalConfig.OverdueDelayMinutes = OverdueDelayMinutes;
			_originalConfig.AutoServeDelayMinutes = AutoServeDelayMinutes;
			_originalConfig.TraySelectionCloseDelaySeconds = TraySelectionCloseDelaySeconds;
			_originalConfig.CloudApiLogin = CloudApiLogin;
			_originalConfig.OrganizationId = OrganizationId;
			
			// Nothing here persists the config; the callback is its only outlet. Close runs
			// afterwards, so the window closes even if no callback was supplied.
			_onConfigSaved?.Invoke(_originalConfig);
			Close();
		}

		private void ShowCellsOverview()
		{
			_viewService.ShowCellsOverviewDialog();
		}

		private void ShowOrderTypeIgnore()
		{
			// The dialog receives the live config. The callback copies back only
			// OrderTypeIgnoreIds, so other values in savedConfig are not applied here.
			_viewService.ShowOrderTypeIgnoreConfigurationDialog(_originalConfig,
				savedConfig =>
				{
					try
					{
						// Обновляем игнорируемые типы заказов из сохраненной конфигурации
						_originalConfig.OrderTypeIgnoreIds = savedConfig.OrderTypeIgnoreIds;
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Ошибка при сохранении конфигурации");
					}
				});
		}

		private void ShowBusinessLunchBox()
		{
			_viewService.ShowBusinessLunchBoxConfigurationDialog(_originalConfig,
				savedConfig =>
				{
					try
					{
						// Only AcceptedCookingPlaceIds is taken from the dialog's result.
						_originalConfig.AcceptedCookingPlaceIds = savedConfig.AcceptedCookingPlaceIds;
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Ошибка при сохранении конфигурации");
					}
				});
		}

		private void ShowCookingPlaceType()
		{
			_viewService.ShowCookingPlaceTypeConfigurationDialog(_originalConfig,
				savedConfig =>
				{
					try
					{
						// Only AcceptedCookingPlaceIds is taken from the dialog's result.
						_originalConfig.AcceptedCookingPlaceIds = savedConfig.AcceptedCookingPlaceIds;
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Ошибка при сохранении конфигурации");
					}
				});
		}

		private void Close()
		{
			// Invoke runs synchronously on the window's dispatcher, so Close works even when a
			// command runs off the UI thread.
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
