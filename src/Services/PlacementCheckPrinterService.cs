/*
 * Builds and prints a placement receipt for an order. After checking the order and its cells, it
 * renders an XML markup document with a header, the order number, the cabinet and cell numbers,
 * and every product or compound item with its modifiers. It then sends the document to the first
 * printer the operation service supplies, trying the receipt, bill and document printers in turn
 * and finally the report printer. A null order, missing cells, a failed document build or no
 * printer make PrintPlacementCheck return false, while an exception from the print call itself is
 * logged and rethrown. IsPrinterAvailable reuses the same printer lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Serilog;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Placement;
using System.Xml.Linq;
namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис для печати чеков размещения для FMS заказов
    /// </summary>
    public class PlacementCheckPrinterService : IPlacementCheckPrinterService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;

        public PlacementCheckPrinterService(ILogger logger, IOperationService operationService)
        {
            _logger = logger;
            _operationService = operationService;
        }

        /// <summary>
        /// Проверяет доступность принтера
        /// </summary>
        /// <returns>True, если принтер доступен, иначе False</returns>
        public bool IsPrinterAvailable()
        {
            try
            {
                // TryGetPrinter moves to the next getter only when the previous one returns null.
                // It catches nothing, so a throwing getter surfaces here as an exception, which is
                // logged and reported as unavailable.
                var printer = TryGetPrinter();
                return printer != null;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Ошибка при проверке доступности принтера");
                return false;
            }
        }

        /// <summary>
        /// Попытка получить принтер
        /// </summary>
        /// <returns>Принтер или null, если принтер недоступен</returns>
        private IPrinterQueueRef TryGetPrinter()
        {
            // Приоритет: чековый принтер -> счетный принтер -> документный принтер -> отчетный принтер
            return _operationService.TryGetReceiptChequePrinter()
                   ?? _operationService.TryGetBillPrinter()
                   ?? _operationService.TryGetDocumentPrinter()
                   ?? _operationService.GetReportPrinter();
        }

        /// <summary>
        /// Создает и печатает чек размещения для FMS заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="placementCells">Данные о размещении заказа</param>
        /// <returns>True, если печать выполнена успешно, иначе False</returns>
        public bool PrintPlacementCheck(IOrder order, List<PlacementCell> placementCells)
        {
            // The description argument is evaluated before the lambda runs and uses order?.Number,
            // so a null order still reaches the guard below instead of throwing here.
            return DebugHelper.MeasureExecution(() =>
            {
                if (order == null)
                {
                    _logger.Warning("Попытка печати чека размещения для null заказа");
                    return false;
                }

                // The cell list must be non-empty because both the document builder and the log
                // line below take the first cell's cabinet with First.
                if (placementCells == null || placementCells.Count == 0)
                {
                    _logger.Warning("Попытка печати чека размещения для заказа {OrderId} без ячеек размещения", order.Id);
                    return false;
                }

                // 1. Создаем документ
                var document = CreatePlacementCheckDocument(order, placementCells);
                // A null document means CreatePlacementCheckDocument caught an exception, and the
                // cause has already been logged there.
                if (document == null)
                {
                    _logger.Warning("Не удалось создать документ для печати чека размещения заказа {OrderId}", order.Id);
                    return false;
                }

                // 2. Получаем принтер
                var printer = TryGetPrinter();
                // Null here means all four printer getters returned null. A getter that throws is
                // not caught in this method.
                if (printer == null)
                {
                    _logger.Warning("Не удалось получить принтер для печати чека размещения заказа {OrderId}", order.Id);
                    return false;
                }

                // 3. Отправляем на печать
                TryPrint(printer, document);

                // Логируем информацию о печати
                var cabinetNum = placementCells.First().CabinetNum;
                // Example: cells 5 and 7 log as "5, 7". Only the first cell's cabinet is logged,
                // even when the cells span several cabinets.
                var cellsString = string.Join(", ", placementCells.Select(c => c.Num));

                _logger.Information(
                    "Чек размещения успешно отправлен на печать для заказа {OrderNumber}. Бокс: {CabinetNum}, Ячейки: {Cells}",
                    order.Number,
                    cabinetNum,
                    cellsString);

                // TryPrint rethrows print errors, so reaching this line means Print returned
                // without throwing. True therefore means the document was handed to the printer
                // queue, not that the printout was confirmed.
                return true;
            }, _logger, description: $"Печать чека размещения для заказа {order?.Number}");
        }

        /// <summary>
        /// Создает документ для печати чека размещения
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="placementCells">Данные о размещении заказа</param>
        /// <returns>Документ для печати или null, если не удалось создать документ</returns>
        private Document CreatePlacementCheckDocument(IOrder order, List<PlacementCell> placementCells)
        {
            try
            {
                // The cabinet number comes from the first cell. The caller has already ensured the
                // list is non-empty.
                var cabinetNum = placementCells.First().CabinetNum;

                // Mixed cabinets only produce a warning and the receipt is still built. Cells in
                // cabinets 3 and 4 print as the first cabinet, 3, followed by every cell number.
                if (placementCells.Any(c => c.CabinetNum != cabinetNum))
                {
                    _logger.Warning(
                        "Ячейки размещения заказа {OrderId} находятся в разных боксах. Это некорректно.",
                        order.Id);
                }

                // Each child element added below becomes one part of the receipt, in the order it
                // is added. The finished element is passed as Document.Markup.
                var document = new XElement("doc");

                // Заголовок чека
                document.Add(new XElement("center",
                    new XElement("f0", "ЧЕК РАЗМЕЩЕНИЯ ЗАКАЗА")));
                document.Add(new XElement("line"));

                // Информация о заказе и ячейках
                document.Add(new XElement("left", new XElement("f2", $"Заказ: #{order.Number}")));
                document.Add(new XElement("left", new XElement("f2", $"Бокс: {cabinetNum}")));

                // One cell prints under the singular label with its number. Several cells are
                // joined with commas under the plural label: 5, 7 and 9 give "Ячейки: 5, 7, 9".
                if (placementCells.Count == 1)
                {
                    document.Add(new XElement("left",
                        new XElement("f2", $"Ячейка: {placementCells.First().Num}")));
                }
                else
                {
                    var cellsString = string.Join(", ", placementCells.Select(c => c.Num));
                    document.Add(new XElement("left",
                        new XElement("f2", $"Ячейки: {cellsString}")));
                }

                document.Add(new XElement("line"));

                // Информация о заказе
                document.Add(new XElement("center",
                    new XElement("f0", "СОСТАВ ЗАКАЗА")));

                document.Add(new XElement("np")); // Добавляем пустую строку перед "Позиции заказа"

                // Добавляем позиции заказа
                AddItemsToXElement(document, order);

                return new Document
                {
                    Markup = document
                };
            }
            catch (Exception ex)
            {
                // Any exception while building the header is logged and null is returned, which
                // PrintPlacementCheck turns into false. Errors while adding items are caught
                // inside AddItemsToXElement and do not reach this handler.
                _logger.Error(ex, "Ошибка при создании документа для печати чека размещения заказа {OrderId}", order.Id);
                return null;
            }
        }

        /// <summary>
        /// Добавляет позиции заказа в документ
        /// </summary>
        /// <param name="root">Корневой элемент документа</param>
        /// <param name="order">Заказ</param>
        private void AddItemsToXElement(XElement root, IOrder order)
        {
            try
            {
                // Each item becomes a pair element with its name in the left attribute and the
                // default string form of its amount in the right attribute. Its modifiers follow
                // as further pairs in the same form. Items that are neither product nor compound
                // items add nothing.
                foreach (var item in order.Items)
                {
                    if (item is IOrderProductItem productItem)
                    {
                        var productName = productItem.Product.Name;
                        var quantity = productItem.Amount;
                        var formattedQuantity = $"{quantity}";

                        root.Add(new XElement("pair",
                            new XAttribute("left", productName),
                            new XAttribute("right", formattedQuantity)));

                        // Добавляем модификаторы, если они есть
                        foreach (var modifier in productItem.AssignedModifiers)
                        {
                            var modifierName = modifier.Product.Name;
                            var modQuantity = modifier.Amount;
                            var formattedModQuantity = $"{modQuantity}";

                            root.Add(new XElement("pair",
                                new XAttribute("left", modifierName),
                                new XAttribute("right", formattedModQuantity)));
                        }
                    }
                    else if (item is IOrderCompoundItem compoundItem)
                    {
                        // A compound item prints its primary component under the compound's own
                        // amount, then the primary's modifiers, then the secondary component and
                        // its modifiers, and finally the common modifiers.
                        var productName = compoundItem.PrimaryComponent.Product.Name;
                        var quantity = compoundItem.Amount;
                        var formattedQuantity = $"{quantity}";

                        root.Add(new XElement("pair",
                            new XAttribute("left", productName),
                            new XAttribute("right", formattedQuantity)));

                        // Добавляем модификаторы первичного элемента, если они есть
                        foreach (var modifier in compoundItem.PrimaryComponent.Modifiers)
                        {
                            var modifierName = modifier.Product.Name;
                            var modQuantity = modifier.Amount;
                            var formattedModQuantity = $"{modQuantity}";

                            root.Add(new XElement("pair",
                                new XAttribute("left", modifierName),
                                new XAttribute("right", formattedModQuantity)));
                        }

                        // Добавляем вторичный элемент, если он есть
                        if (compoundItem.SecondaryComponent != null)
                        {
                            var secondaryProductName = compoundItem.SecondaryComponent.Product.Name;
                            // The secondary component's row also shows the compound item's Amount,
                            // so both components print the same quantity.
                            var secondaryQuantity = compoundItem.Amount;
                            var formattedSecondaryQuantity = $"{secondaryQuantity}";

                            root.Add(new XElement("pair",
                                new XAttribute("left", secondaryProductName),
                                new XAttribute("right", formattedSecondaryQuantity)));

                            // Добавляем модификаторы вторичного элемента, если они есть
                            foreach (var modifier in compoundItem.SecondaryComponent.Modifiers)
                            {
                                var modifierName = modifier.Product.Name;
                                var modQuantity = modifier.Amount;
                                var formattedModQuantity = $"{modQuantity}";

                                root.Add(new XElement("pair",
                                    new XAttribute("left", modifierName),
                                    new XAttribute("right", formattedModQuantity)));
                            }
                        }

                        // Добавляем общие модификаторы составного элемента, если они есть
                        foreach (var modifier in compoundItem.CommonModifiers)
                        {
                            var modifierName = modifier.Product.Name;
                            var modQuantity = modifier.Amount;
                            var formattedModQuantity = $"{modQuantity}";

                            root.Add(new XElement("pair",
                                new XAttribute("left", modifierName),
                                new XAttribute("right", formattedModQuantity)));
                        }
                    }
                }

                // Добавляем разделительную линию
                root.Add(new XElement("line"));
            }
            catch (Exception ex)
            {
                // An exception leaves in the document the pairs already added and skips the
                // closing line. Because it is not rethrown, CreatePlacementCheckDocument still
                // returns a document, and the partial item list is printed.
                _logger.Error(ex, "При сборе позиций заказа для печати произшола ошибка");
            }
        }

        /// <summary>
        /// Отправляет документ на печать
        /// </summary>
        /// <param name="printer">Принтер</param>
        /// <param name="document">Документ</param>
        private void TryPrint(IPrinterQueueRef printer, Document document)
        {
            try
            {
                _operationService.Print(printer, document);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при печати чека размещения");
                // The exception is logged and rethrown, so after a failed print
                // PrintPlacementCheck neither writes its success log nor returns true.
                throw;
            }
        }
    }
}
