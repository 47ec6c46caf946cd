/*
 * Provides the settings screen that picks which cooking place types an OrderPickupConfig accepts,
 * editing that config in place. The constructor turns every cooking place type from the operation
 * service into a checkbox, checked when its id is already accepted, and mirrors the list, sorted
 * by Name, into a bindable collection for the view. SaveCommand writes the checked ids back,
 * persists the config remotely, invokes the optional callback and closes the window, and
 * exceptions from either command are logged until the close disposes those subscriptions.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Wpf.ViewModels;

public class CookingPlacesConfigurationViewModel : ReactiveObject, IRoutableViewModel
{
    private readonly RemoteConfigurationService<OrderPickupConfig> _configurationService;
    private readonly CompositeDisposable _disposables;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;
    private readonly Action<OrderPickupConfig> _onConfigSaved;
    /// <summary>
    /// Save writes into this caller-supplied object directly instead of building a new config.
    /// </summary>
    private readonly OrderPickupConfig _originalConfig;
    [Reactive] public SourceList<OrderTypeCheckboxModel> CookingPlaceTypeList { get; set; }
    [Reactive] public IObservableCollection<OrderTypeCheckboxModel> CookingPlaceTypeListBindable { get; set; }
    
    /// <summary>
    /// Throws if HostScreen is not an AppRouterScreen, and Close depends on it.
    /// </summary>
    public Dispatcher Dispatcher => ((AppRouterScreen)HostScreen).View.Dispatcher;
    public string UrlPathSegment => nameof(CookingPlacesConfigurationViewModel);
    public IScreen HostScreen { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public CookingPlacesConfigurationViewModel(ILogger logger, IScreen screen, IOperationService operationService, RemoteConfigurationService<OrderPickupConfig> configurationService, OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
    {
        _logger = logger;
        _onConfigSaved = onConfigSaved;
        _operationService = operationService;
        _configurationService = configurationService;
        _originalConfig = config ?? throw new ArgumentNullException(nameof(config));

        HostScreen = screen;

        #region CookingPlaces

        CookingPlaceTypeList = new SourceList<OrderTypeCheckboxModel>();
        CookingPlaceTypeListBindable = new ObservableCollectionExtended<OrderTypeCheckboxModel>();

        CookingPlaceTypeList.Connect()
            .Sort(SortExpressionComparer<OrderTypeCheckboxModel>.Ascending(prodGroup => prodGroup.Name))
            .Bind(CookingPlaceTypeListBindable)
            .Subscribe();

        // Ids in AcceptedCookingPlaceIds that the service no longer reports get no checkbox and
        // are lost on Save.
        CookingPlaceTypeList.AddRange(_operationService.GetCookingPlaceTypes().Select(x => new OrderTypeCheckboxModel
        {
            Id = x.Id,
            Name = x.Name,
            Selected = _originalConfig.AcceptedCookingPlaceIds.Contains(x.Id)
        }));
        #endregion

        SaveCommand = ReactiveCommand.Create(Save);
        CloseCommand = ReactiveCommand.Create(Close);

        var disposables = new CompositeDisposable();

        disposables.Add(SaveCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при сохранении конфигурации")));
        disposables.Add(CloseCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при закрытии окна")));
        _disposables = disposables;
    }

    private void Save()
    {
        // The list is rebuilt from checked boxes in their source-list order. Example: types A, B
        // and C with only C checked give a list containing just C's id, and with none checked it
        // is empty.
        _originalConfig.AcceptedCookingPlaceIds = CookingPlaceTypeList.Items.Where(x=> x.Selected).Select(x => x.Id).ToList();
        // A failure here skips the callback and Close, leaving the window open with the config
        // already modified.
        _configurationService.Save(_originalConfig);
        _onConfigSaved?.Invoke(_originalConfig);
        Close();
    }

    private void Close()
    {
        // Invoke blocks until the close has run on the view's thread.
        Dispatcher.Invoke(() =>
        {
            ((AppRouterScreen)HostScreen).View.Close();
            // Disposed only after the window has closed, so an error while closing still reaches
            // the command's error logging.
            _disposables.Dispose();
        });
    }
}
