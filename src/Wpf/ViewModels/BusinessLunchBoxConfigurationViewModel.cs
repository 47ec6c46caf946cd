/*
 * Provides the settings screen that picks which numbered boxes serve business lunches and which
 * cooking place types count for them, editing an OrderPickupConfig in place. The constructor fills
 * two DynamicData source lists from the config and from the operation service, and each list
 * mirrors itself, sorted by Name, into a bindable collection for the view. SaveCommand copies the
 * checkbox states back into the config, persists it through the remote configuration service,
 * invokes the optional callback, then closes the window. Both commands log their exceptions
 * through subscriptions that are disposed when the window closes.
 */
using System;
using System.Collections.Generic;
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

public class BusinessLunchBoxConfigurationViewModel : ReactiveObject, IRoutableViewModel
{
    private readonly RemoteConfigurationService<OrderPickupConfig> _configurationService;
    private readonly CompositeDisposable _disposables;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;
    private readonly Action<OrderPickupConfig> _onConfigSaved;
    /// <summary>
    /// The same instance the caller passed in, so Save overwrites the caller's object and the
    /// callback receives that mutated object.
    /// </summary>
    private readonly OrderPickupConfig _originalConfig;
    [Reactive] public SourceList<BusinessBoxCheckboxModel> BoxChoiseList { get; set; }
    [Reactive] public IObservableCollection<BusinessBoxCheckboxModel> BoxChoiseListBindable { get; set; }
    [Reactive] public SourceList<OrderTypeCheckboxModel> CookingPlaceTypeList { get; set; }
    [Reactive] public IObservableCollection<OrderTypeCheckboxModel> CookingPlaceTypeListBindable { get; set; }

    /// <summary>
    /// Casts HostScreen to AppRouterScreen on each access, so a host of any other type makes this
    /// property, and therefore Close, throw.
    /// </summary>
    public Dispatcher Dispatcher => ((AppRouterScreen)HostScreen).View.Dispatcher;
    public string UrlPathSegment => nameof(BusinessLunchBoxConfigurationViewModel);
    public IScreen HostScreen { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public BusinessLunchBoxConfigurationViewModel(ILogger logger, IScreen screen, IOperationService operationService, RemoteConfigurationService<OrderPickupConfig> configurationService, OrderPickupConfig config, Action<OrderPickupConfig> onConfigSaved)
    {
        _logger = logger;
        _onConfigSaved = onConfigSaved;
        _operationService = operationService;
        _configurationService = configurationService;
        _originalConfig = config ?? throw new ArgumentNullException(nameof(config));

        HostScreen = screen;
        #region BusinessLunchBoxes

        BoxChoiseList = new SourceList<BusinessBoxCheckboxModel>();
        BoxChoiseListBindable = new ObservableCollectionExtended<BusinessBoxCheckboxModel>();

        // The checkboxes themselves are added to the view collection in Name order, so toggling
        // one in the UI changes the object Save later reads.
        BoxChoiseList.Connect()
            .Sort(SortExpressionComparer<BusinessBoxCheckboxModel>.Ascending(prodGroup => prodGroup.Name))
            .Bind(BoxChoiseListBindable)
            .Subscribe();

        // Ids run from 1 to BoxCount inclusive. A BoxCount of zero or less creates no checkboxes,
        // and Save then writes an empty BoxTypes dictionary.
        for (int i = 1; i <= _originalConfig.BoxCount; i++)
        {
            // A box is checked only when BoxTypes holds its id mapped to BusinessLunch. A missing
            // id is shown unchecked.
            var businessBox = new BusinessBoxCheckboxModel
            {
                Id = i,
                Name = $"Выбрать бокс №{i} для бизнес-ланча",
                Selected = _originalConfig.BoxTypes.ContainsKey(i) && _originalConfig.BoxTypes[i] == BoxType.BusinessLunch
            };

            BoxChoiseList.Add(businessBox);
        }
        #endregion

        #region CookingPlaces

        CookingPlaceTypeList = new SourceList<OrderTypeCheckboxModel>();
        CookingPlaceTypeListBindable = new ObservableCollectionExtended<OrderTypeCheckboxModel>();

        CookingPlaceTypeList.Connect()
            .Sort(SortExpressionComparer<OrderTypeCheckboxModel>.Ascending(prodGroup => prodGroup.Name))
            .Bind(CookingPlaceTypeListBindable)
            .Subscribe();

        // Types are read once here. A saved id that the service no longer returns gets no checkbox
        // and is dropped on the next Save.
        CookingPlaceTypeList.AddRange(_operationService.GetCookingPlaceTypes().Select(x => new OrderTypeCheckboxModel
        {
            Id = x.Id,
            Name = x.Name,
            Selected = _originalConfig.BusinessLunchCookingPlaceIds.Contains(x.Id)
        }));
        #endregion

        SaveCommand = ReactiveCommand.Create(Save);
        CloseCommand = ReactiveCommand.Create(Close);

        var disposables = new CompositeDisposable();

        // Without these subscriptions an exception thrown inside Save or Close would go unhandled
        // through ThrownExceptions rather than only being logged.
        disposables.Add(SaveCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при сохранении конфигурации")));
        disposables.Add(CloseCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, "Ошибка при закрытии окна")));
        _disposables = disposables;
    }

    private void Save()
    {
        // Replaces the whole dictionary with one entry per checkbox, so ids above the current
        // BoxCount are discarded. Example: BoxCount 3 with only box 2 checked gives {1: Regular,
        // 2: BusinessLunch, 3: Regular}.
        _originalConfig.BoxTypes = BoxChoiseList.Items.Select(x => x.Selected 
            ? new KeyValuePair<int, BoxType>(x.Id, BoxType.BusinessLunch) 
            : new KeyValuePair<int, BoxType>(x.Id, BoxType.Regular)).ToDictionary(x=> x.Key, x=> x.Value);
        _originalConfig.BusinessLunchCookingPlaceIds = CookingPlaceTypeList.Items.Where(x=> x.Selected).Select(x => x.Id).ToList();
        // If persisting throws, the callback and Close are skipped and the window stays open,
        // though the config object has already been changed above.
        _configurationService.Save(_originalConfig);
        _onConfigSaved?.Invoke(_originalConfig);
        Close();
    }

    private void Close()
    {
        // Invoke runs the close synchronously on the view's thread, so the command waits until the
        // window is closed.
        Dispatcher.Invoke(() =>
        {
            ((AppRouterScreen)HostScreen).View.Close();
            // Disposed only after the window has closed, so an error while closing still reaches
            // the command's error logging.
            _disposables.Dispose();
        });
    }
}
