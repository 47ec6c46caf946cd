namespace Plugin.App.Modules.EntityCollect.Models;

/// <summary>
/// Представление печатных устройств для JSON-выгрузки
/// <see cref="EntityCollect.Services.PrintersDataExportService"/>.
/// </summary>
public sealed class PrintersDataExport
{
    /// <summary>Принтер чеков (<see cref="Resto.Front.Api.Data.Devices.IPrintersData.ReceiptChequePrinter"/>).</summary>
    public object? ReceiptChequePrinter { get; set; }

    /// <summary>Принтер счётов (<see cref="Resto.Front.Api.Data.Devices.IPrintersData.BillPrinter"/>).</summary>
    public object? BillPrinter { get; set; }

    /// <summary>Принтер документов (<see cref="Resto.Front.Api.Data.Devices.IPrintersData.DocumentPrinter"/>).</summary>
    public object? DocumentPrinter { get; set; }

    /// <summary>Принтер отчётов (<see cref="Resto.Front.Api.Data.Devices.IPrintersData.ReportPrinter"/>).</summary>
    public object? ReportPrinter { get; set; }

    /// <summary>Принтер стикеров (<see cref="Resto.Front.Api.Data.Devices.IPrintersData.StickerPrinter"/>).</summary>
    public object? StickerPrinter { get; set; }
}
