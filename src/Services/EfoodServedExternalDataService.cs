using System;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Services;

/// <summary>
/// Сервис для работы с внешними данными заказа в контексте маркировки "выдан" для Eda+ заказов
/// </summary>
public class EfoodServedExternalDataService : IEfoodServedExternalDataService
{
    // Ключ ExternalData для отслеживания, что заказ Eda+ был выдан через плагин
    private const string ExternalDataKey = "braleria.icity.efood.served";

    /// <summary>
    /// Проверяет, был ли заказ выдан через плагин (найден ключ ExternalData для Eda+ заказов)
    /// </summary>
    public bool IsServed(IOrder order)
    {
        if (order == null)
        {
            return false;
        }

        // The tag counts as served only when its value is "true", in any letter case; any other
        // non-blank value reads as not served.
        var foodPadId = GetExternalDataValue(order, ExternalDataKey);
        if (string.IsNullOrWhiteSpace(foodPadId))
        {
            return false;
        }

        return string.Equals(foodPadId, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Проверяет, есть ли ExternalData (служебный тег) для Eda+ заказа
    /// Возвращает true, если тег найден, независимо от значения
    /// </summary>
    public bool HasServedMarker(IOrder order)
    {
        if (order == null)
        {
            return false;
        }

        var foodPadId = GetExternalDataValue(order, ExternalDataKey);
        // Unlike IsServed, this is true for any non-blank value, including "false", so it tells
        // whether the tag was ever written at all.
        return !string.IsNullOrWhiteSpace(foodPadId);
    }

    /// <summary>
    /// Получает значение из ExternalData заказа по ключу
    /// ExternalData хранит данные для Eda+ заказов (служебный тег)
    /// </summary>
    private string GetExternalDataValue(IOrder order, string key)
    {
        if (order == null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return order.TryGetOrderExternalDataByKey(key);
    }
}
