/*
 * Adds a button to the plugins menu when constructed, and lets an administrator edit the order
 * pickup configuration from that button. On each press the handler checks admin permission through
 * the view manager, reads the current configuration and opens the configuration dialog with a save
 * callback. The callback saves the edited configuration, rebuilds the cell occupancy cache, and
 * reports the result through a notification and the log. The button stays registered until Dispose
 * releases the handle that the menu registration returned.
 */
using System;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Handlers;

[Precreation]
public class ConfigurationButtonHandler : IEventsHandler
{
    private readonly ILogger _logger;
    private readonly IOperationService _operationService;
    private readonly IViewService _viewService;
    private readonly RemoteConfigurationService<OrderPickupConfig> _configurationService;
    private readonly IDialogService _dialogService;
    private readonly IFreeCellsService _freeCellsService;
    /// <summary>
    /// Handle returned by AddButtonToPluginsMenu; disposing it is the only way this class takes the
    /// button back out of the menu.
    /// </summary>
    private readonly IDisposable _menuButton;

    public ConfigurationButtonHandler(ILogger logger, 
        IOperationService operationService,
        IViewService viewService,
        RemoteConfigurationService<OrderPickupConfig> configurationService,
        IDialogService dialogService,
        IFreeCellsService freeCellsService)
    {
        _logger = logger;
        _operationService = operationService;
        _viewService = viewService;
        _configurationService = configurationService;
        _dialogService = dialogService;
        _freeCellsService = freeCellsService;

        // Добавляем кнопку в меню плагинов
        _menuButton = _operationService.AddButtonToPluginsMenu("Настройка инфракрасных зон выдачи", 
            OnConfigurationButtonPressed);
    }

    public void Dispose()
    {
        // The null-conditional call means a null handle from the menu registration does not make
        // Dispose throw.
        _menuButton?.Dispose();
    }

    /// <summary>
    /// Item1 is the view manager used for the permission check; the receipt printer in Item2 is not
    /// used here.
    /// </summary>
    private void OnConfigurationButtonPressed((Resto.Front.Api.UI.IViewManager, IReceiptPrinter) tuple)
    {
        try
        {
            // Проверяем права доступа - только администраторы могут редактировать конфигурацию
            if (!tuple.Item1.CheckAdminPermission())
            {
                // A user who is not an administrator only sees this notice, and the dialog is
                // never opened.
                _dialogService.ShowNotification("Ошибка доступа", 
                    "Недостаточно прав для изменения конфигурации. Требуются права администратора.", 
                    "ОК");
                return;
            }

            // The configuration is read again on each press rather than held in this handler, so
            // the dialog starts from whatever the service returns now.
            var config = _configurationService.Get();

            // Открываем диалог конфигурации
            _viewService.ShowConfigurationDialog(config, savedConfig =>
            {
                try
                {
                    // Сохраняем конфигурацию
                    _configurationService.Save(savedConfig);

                    // The cache rebuild has its own try, so if it fails only a warning is logged:
                    // the save stays in effect and the user still sees the success message.
                    try
                    {
                        _freeCellsService.WarmOccupancyCacheFullSync();
                    }
                    catch (Exception cacheEx)
                    {
                        _logger.Warning(cacheEx,
                            "Конфигурация сохранена, но не удалось пересобрать кэш занятости ячеек после смены сетки");
                    }

                    _dialogService.ShowNotification("Успешно", 
                        "Конфигурация успешно сохранена.", 
                        "ОК");

                    _logger.Information("Конфигурация инфракрасных зон выдачи успешно сохранена");
                }
                catch (Exception saveEx)
                {
                    // Reached when Save throws, which also skips the cache rebuild, or when the
                    // success notification fails; the exception message is shown to the user.
                    _logger.Error(saveEx, "Ошибка при сохранении конфигурации");
                    _dialogService.ShowNotification("Ошибка", 
                        $"Не удалось сохранить конфигурацию: {saveEx.Message}", 
                        "ОК");
                }
            });
        }
        catch (Exception ex)
        {
            // Covers failures in the permission check, in reading the configuration or in opening
            // the dialog; the save callback catches its own exceptions, so they do not reach this
            // block.
            _logger.Error(ex, "Ошибка при открытии редактора конфигурации");
            _operationService.AddErrorMessage(ex.Message, "plugin");
        }
    }
}
